namespace Zenmevo.PrestadoresAPI.Services
{
    /// <summary>
    /// Lugar provisorio del tipo anidado de ImagesServices que UserServices ya usa (GetInfoCompletaMedicoByEntRoleId),
    /// mientras ImagesServices.cs no está unido al proyecto: quien lo una borra este archivo.
    /// </summary>
    public class ImagesServices
    {
        public class MedicoInfoCompleta
        {
            public int EntRoleID { get; set; }
            public string EntityID { get; set; }
            public string Nombre { get; set; }
            public string Apellido { get; set; }
            public string DNI { get; set; }
            public string MN { get; set; }
            public string MP { get; set; }
            public string CodSisa { get; set; }
            public string CodEges { get; set; }
            public string Email { get; set; }
        }
    }
}
