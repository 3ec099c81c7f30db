/*
 * Reads and writes ActMedicament rows as Medicament objects through Dapper, always on the
 * constructor's connection and transaction. Because of that, a caller can replace or delete an
 * act's medicaments and commit or roll back with its other writes. All reads share one SELECT and
 * differ only in the WHERE and ORDER BY added after it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    /// <summary>La tabla ActMedicament: los medicamentos indicados en los actos de los pacientes.</summary>
    public class MedicamentIO
    {
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public MedicamentIO(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>
        /// The aliases map columns onto the lower-case Medicament properties. The trailing space
        /// lets Query append its clause directly.
        /// </summary>
        private const string Select = @"SELECT EntityID, ActID, PatientEntRoleID, CodingAlfabeta AS codingAlfabeta, Text AS text, GenericName, DosageInstruction,
 ReasonCodeText AS reasonCodeText, Quantity, ProlongedTreatment, CreationDT FROM ActMedicament ";

        private List<Medicament> Query(string where, object param) => connection.Query<Medicament>(Select + where, param, transaction).ToList();

        /// <summary>
        /// The ids are copied to a list, which Dapper expands into one parameter per element for
        /// IN.
        /// </summary>
        public List<Medicament> GetMany(IEnumerable<string> entityIDs) => Query("WHERE EntityID IN @ids ORDER BY CreationDT", new { ids = entityIDs.ToList() });

        /// <summary>
        /// With useCollate the comparison is case-insensitive, so an actID that differs only in
        /// letter case also matches.
        /// </summary>
        public List<Medicament> GetByAct(string actID, bool useCollate) =>
            Query("WHERE ActID" + (useCollate ? " COLLATE SQL_Latin1_General_CP1_CI_AS" : "") + " = @actID ORDER BY CreationDT", new { actID });

        /// <summary>
        /// Newest first, while the other reads sort oldest first.
        /// </summary>
        public List<Medicament> GetByPatient(int patientEntRoleID) => Query("WHERE PatientEntRoleID = @patientEntRoleID ORDER BY CreationDT DESC", new { patientEntRoleID });

        /// <summary>Los medicamentos del acto pasan a ser los de la lista.</summary>
        public void ReplaceByAct(string actID, int patientEntRoleID, List<Medicament> medicaments)
        {
            // Deleting before inserting makes the list the act's whole set. An empty list leaves
            // the act with no medicaments, because Execute then inserts nothing.
            connection.Execute("DELETE FROM ActMedicament WHERE ActID = @actID", new { actID }, transaction);
            foreach (var m in medicaments)
            {
                // An existing EntityID and CreationDT are kept, so a re-saved medicament keeps its
                // identity and date. Only new ones get a GUID and the current local time.
                m.EntityID = m.EntityID ?? Guid.NewGuid().ToString();
                m.ActID = actID;
                m.PatientEntRoleID = patientEntRoleID;
                m.CreationDT = m.CreationDT ?? DateTime.Now;
            }
            connection.Execute(@"INSERT INTO ActMedicament (EntityID, ActID, PatientEntRoleID, CodingAlfabeta, Text, GenericName, DosageInstruction, ReasonCodeText, Quantity, ProlongedTreatment, CreationDT)
 VALUES (@EntityID, @ActID, @PatientEntRoleID, @codingAlfabeta, @text, @GenericName, @DosageInstruction, @reasonCodeText, @Quantity, @ProlongedTreatment, @CreationDT)", medicaments, transaction);
        }

        /// <summary>Borra los medicamentos del acto y los de esos EntityID; devuelve cuántos borró.</summary>
        public int DeleteByAct(string actID, IEnumerable<string> entityIDs)
        {
            // Null ids are dropped. With none left, the OR clause is omitted and only the act's
            // own rows are deleted.
            var ids = entityIDs?.Where(id => id != null).ToList() ?? new List<string>();
            return connection.Execute("DELETE FROM ActMedicament WHERE ActID = @actID" + (ids.Count > 0 ? " OR EntityID IN @ids" : ""), new { actID, ids }, transaction);
        }
    }
}
