using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.Webfeel.Application.Repositories
{
    /// <summary>El catálogo CIE de problemas de salud (tabla ProblemCatalog de la base principal).</summary>
    public class ProblemCatalogRepository : RepositoryBase
    {
        public ProblemCatalogRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Una página de los diagnósticos cuyo código o descripción contiene desc.</summary>
        public Task<PagedList<ProblemCatalog>> GetAll(int start, int limit, string desc) =>
            Task.FromResult(Page<ProblemCatalog>("Clave, Descripcion", "FROM ProblemCatalog" + (string.IsNullOrWhiteSpace(desc) ? "" : " WHERE Clave LIKE @desc OR Descripcion LIKE @desc"),
                "Clave", new { desc = Contiene(desc) }, start, limit));

        public Task<IEnumerable<ProblemCatalog>> Get(IEnumerable<string> claves)
        {
            var lista = claves?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList() ?? new List<string>();
            return Task.FromResult<IEnumerable<ProblemCatalog>>(lista.Count == 0 ? new List<ProblemCatalog>()
                : Query<ProblemCatalog>("SELECT Clave, Descripcion FROM ProblemCatalog WHERE Clave IN @lista ORDER BY Clave", new { lista }));
        }

        internal static string Contiene(string texto) => "%" + texto?.Trim() + "%";
    }

    /// <summary>
    /// Los medicamentos del manual farmacéutico (base ManualFarmaceutico), con su forma y su vía. Como los demás catálogos
    /// del manual, recibe también el DBContext de la base principal, que no usa.
    /// </summary>
    public class MedicamentRepository : RepositoryBase
    {
        public MedicamentRepository(DBContext dbContext, DBContext dbContextManualFarma) : base(dbContextManualFarma) { }

        private const string Columns = "m.Codigo, m.Nombre, m.PrincipioActivo, m.Presentacion, m.Laboratorio, f.Descripcion AS Forma, v.Descripcion AS Via";
        private const string From = "FROM Medicamento m LEFT JOIN Forma f ON f.ID = m.IDForma LEFT JOIN Via v ON v.ID = m.IDVia";

        public List<MedicamentCatalog> Get(IEnumerable<string> codigos) =>
            Query<MedicamentCatalog>("SELECT " + Columns + " " + From + " WHERE m.Codigo IN @codigos", new { codigos = codigos.ToList() });

        public Task<PagedList<MedicamentCatalog>> GetAll(int start, int limit) => Buscar(null, null, start, limit);

        /// <summary>Por nombre comercial.</summary>
        public Task<PagedList<MedicamentCatalog>> Search(int start, int limit, string desc) => Buscar("m.Nombre", desc, start, limit);

        public Task<PagedList<MedicamentCatalog>> SearchPrincipioActivo(int start, int limit, string desc) => Buscar("m.PrincipioActivo", desc, start, limit);

        private Task<PagedList<MedicamentCatalog>> Buscar(string columna, string desc, int start, int limit) =>
            Task.FromResult(Page<MedicamentCatalog>(Columns, From + (string.IsNullOrWhiteSpace(desc) ? "" : " WHERE " + columna + " LIKE @desc"),
                "m.Nombre, m.Presentacion", new { desc = ProblemCatalogRepository.Contiene(desc) }, start, limit));
    }

    /// <summary>Las vías de administración del manual: las del catálogo Alfabeta o, sin él, las propias.</summary>
    public class ViaRepository : RepositoryBase
    {
        public ViaRepository(DBContext dbContext, DBContext dbContextManualFarma) : base(dbContextManualFarma) { }

        public Task<IEnumerable<Via>> GetAll(bool useCatalogMWAlfabeta) =>
            Task.FromResult<IEnumerable<Via>>(Query<Via>("SELECT ID, Descripcion FROM Via WHERE Alfabeta = @useCatalogMWAlfabeta ORDER BY Descripcion", new { useCatalogMWAlfabeta }));
    }

    /// <summary>Las formas farmacéuticas del manual: las del catálogo Alfabeta o, sin él, las propias.</summary>
    public class FormaRepository : RepositoryBase
    {
        public FormaRepository(DBContext dbContext, DBContext dbContextManualFarma) : base(dbContextManualFarma) { }

        public Task<IEnumerable<Forma>> GetAll(bool useCatalogMWAlfabeta) =>
            Task.FromResult<IEnumerable<Forma>>(Query<Forma>("SELECT ID, Descripcion FROM Forma WHERE Alfabeta = @useCatalogMWAlfabeta ORDER BY Descripcion", new { useCatalogMWAlfabeta }));
    }

    /// <summary>Las indicaciones de uso de los medicamentos del manual.</summary>
    public class IndicacionRepository : RepositoryBase
    {
        public IndicacionRepository(DBContext dbContext, DBContext dbContextManualFarma) : base(dbContextManualFarma) { }

        /// <summary>Una página de las indicaciones, del medicamento cod_item y cuya descripción contiene desc, si se dan.</summary>
        public Task<PagedList<Indicacion>> GetAll(int start, int limit, string cod_item, string desc) =>
            Task.FromResult(Page<Indicacion>("ID, CodItem, Descripcion", "FROM Indicacion WHERE 1 = 1" + (string.IsNullOrWhiteSpace(cod_item) ? "" : " AND CodItem = @cod_item")
                + (string.IsNullOrWhiteSpace(desc) ? "" : " AND Descripcion LIKE @desc"), "Descripcion", new { cod_item = cod_item?.Trim(), desc = ProblemCatalogRepository.Contiene(desc) }, start, limit));

        public Task<Indicacion> Insert(Indicacion indicacion)
        {
            if (string.IsNullOrWhiteSpace(indicacion?.Descripcion))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            indicacion.ID = ExecuteScalar<int>("INSERT INTO Indicacion (CodItem, Descripcion) OUTPUT INSERTED.ID VALUES (@CodItem, @Descripcion)", indicacion);
            return Task.FromResult(indicacion);
        }
    }
}
