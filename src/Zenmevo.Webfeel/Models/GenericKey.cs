namespace Zenmevo.Webfeel.Models
{
    /// <summary>Una clave de búsqueda (p. ej. KeyField "Documento.DNI", KeyValue el número) que apunta a una entidad, un rol o un acto.</summary>
    public class GenericKey
    {
        public enum GenericKeyTargetType { Entity = 0, PersonRole = 1, Act = 2 }

        public int GenericKeyID { get; set; }
        public string KeyField { get; set; }
        public string KeyValue { get; set; }
        public GenericKeyTargetType TargetType { get; set; }
        /// <summary>EntityID, EntRoleID o ActID, según TargetType.</summary>
        public string TargetId { get; set; }
    }
}
