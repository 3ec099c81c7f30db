using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Los problemas de salud (CIE) registrados en los actos de los pacientes (tabla ActProblem).</summary>
    public class ProblemServices : RepositoryBase
    {
        public ProblemServices(DBContext dbContext) : base(dbContext) { }

        private const string Select = "SELECT EntityID, ActID, PatientEntRoleID, Code, Text, Active, OnsetDate, CreationDT FROM ActProblem ";

        /// <summary>Los problemas del paciente, del más nuevo al más viejo.</summary>
        public Task<IEnumerable<Problem>> GetAll(int paciente) =>
            Task.FromResult<IEnumerable<Problem>>(Query<Problem>(Select + "WHERE PatientEntRoleID = @paciente ORDER BY CreationDT DESC", new { paciente }));

        public Task<IEnumerable<Problem>> GetByAct(string actID) =>
            Task.FromResult<IEnumerable<Problem>>(Query<Problem>(Select + "WHERE ActID = @actID ORDER BY CreationDT", new { actID }));

        /// <summary>Los problemas del acto pasan a ser los de la lista (sin lista, quedan como estaban); el texto de los que sólo
        /// traen su código sale del catálogo CIE.</summary>
        public async Task InsertActProblemList(IEnumerable<Problem> problems, string actID, int paciente)
        {
            if (problems == null) return;
            var lista = problems.ToList();
            if (lista.Any(p => string.IsNullOrWhiteSpace(p?.Code) && string.IsNullOrWhiteSpace(p?.Text)))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            var catalogo = (await new ProblemCatalogRepository(dbContext).Get(lista.Where(p => string.IsNullOrWhiteSpace(p.Text)).Select(p => p.Code)))
                .ToDictionary(c => c.Clave, c => c.Descripcion, StringComparer.OrdinalIgnoreCase);
            foreach (var p in lista)
            {
                p.EntityID = p.EntityID ?? Guid.NewGuid().ToString();
                p.ActID = actID;
                p.PatientEntRoleID = paciente;
                p.Text = string.IsNullOrWhiteSpace(p.Text) && catalogo.TryGetValue(p.Code, out var texto) ? texto : p.Text;
                p.CreationDT = p.CreationDT ?? DateTime.Now;
            }
            InTransaction(() =>
            {
                Execute("DELETE FROM ActProblem WHERE ActID = @actID", new { actID });
                Execute(@"INSERT INTO ActProblem (EntityID, ActID, PatientEntRoleID, Code, Text, Active, OnsetDate, CreationDT)
 VALUES (@EntityID, @ActID, @PatientEntRoleID, @Code, @Text, @Active, @OnsetDate, @CreationDT)", lista);
            });
        }

        /// <summary>Borra los problemas del acto y los de esos EntityID; devuelve cuántos borró.</summary>
        public int DeleteByAct(string actID, IEnumerable<string> entityIDs)
        {
            var ids = entityIDs?.Where(id => id != null).ToList() ?? new List<string>();
            return Execute("DELETE FROM ActProblem WHERE ActID = @actID" + (ids.Count > 0 ? " OR EntityID IN @ids" : ""), new { actID, ids });
        }
    }

    /// <summary>
    /// Los medicamentos indicados en los actos de los pacientes (en la base principal), con su nombre, principio activo y
    /// presentación tomados del manual farmacéutico cuando tienen código (los genéricos no tienen).
    /// </summary>
    public class MedicamentServices
    {
        private readonly DBContext dbContext;
        private readonly DBContext dbContextManualFarma;

        public MedicamentServices(DBContext dbContext, DBContext dbContextManualFarma)
        {
            this.dbContext = dbContext;
            this.dbContextManualFarma = dbContextManualFarma;
        }

        private MedicamentIO IO => new MedicamentIO(dbContext.Connection, dbContext.Transaction);

        public Task<IEnumerable<Medicament>> GetAllFromPatient(int paciente) => Task.FromResult(DelManual(IO.GetByPatient(paciente)));

        public Task<IEnumerable<Medicament>> GetByAct(string actID, bool useCollate) => Task.FromResult(DelManual(IO.GetByAct(actID, useCollate)));

        /// <summary>Los medicamentos del acto tal como se indicaron (código, motivo), para la receta electrónica.</summary>
        public IEnumerable<Medicament> GetByActForPrescription(string actID) => IO.GetByAct(actID, false);

        /// <summary>Los medicamentos del acto pasan a ser los de la lista (sin lista, quedan como estaban); cada uno con su código
        /// del manual o su nombre.</summary>
        public Task InsertActMedicamentList(IEnumerable<Medicament> medicaments, string actID, int paciente)
        {
            if (medicaments == null) return Task.CompletedTask;
            var lista = medicaments.ToList();
            if (lista.Any(m => new[] { m?.codingAlfabeta, m?.text, m?.GenericName }.All(string.IsNullOrWhiteSpace)))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            IO.ReplaceByAct(actID, paciente, lista);
            return Task.CompletedTask;
        }

        private IEnumerable<Medicament> DelManual(List<Medicament> medicaments)
        {
            var codigos = medicaments.Where(m => !string.IsNullOrWhiteSpace(m.codingAlfabeta)).Select(m => m.codingAlfabeta).Distinct().ToList();
            if (dbContextManualFarma == null || codigos.Count == 0) return medicaments;
            var manual = new MedicamentRepository(dbContext, dbContextManualFarma).Get(codigos).ToDictionary(c => c.Codigo, StringComparer.OrdinalIgnoreCase);
            foreach (var m in medicaments.Where(m => m.codingAlfabeta != null && manual.ContainsKey(m.codingAlfabeta)))
            {
                var c = manual[m.codingAlfabeta];
                m.text = c.Nombre;
                m.GenericName = c.PrincipioActivo ?? m.GenericName;
                m.Presentation = c.Presentacion;
            }
            return medicaments;
        }
    }
}
