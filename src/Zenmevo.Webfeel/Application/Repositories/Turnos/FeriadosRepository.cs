/*
 * Reads and maintains holidays in the Feriado table. Get filters by id and an inclusive date
 * range; Insert returns the row with its new identity; Update and Delete match on ID.
 */
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Los feriados de la tabla Feriado.</summary>
    public class FeriadosRepository : RepositoryBase
    {
        public FeriadosRepository(DBContext dbContext) : base(dbContext) { }

        private const string Columnas = "Fecha, Descripcion, IDSede, IDEspecialidad, IDAgendable";

        /// <summary>El feriado de ese id y los de los días de desde a hasta, ambos inclusive, según los filtros que se den.</summary>
        public IEnumerable<Feriado> Get(int? id, DateTime? desde, DateTime? hasta)
        {
            var where = new List<string> { "1 = 1" };
            if (id != null) where.Add("ID = @id");
            // The time part of desde is dropped, so holidays from midnight of that day onward
            // match.
            if (desde != null) where.Add("Fecha >= CAST(@desde AS date)");
            // Both sides are cut to the date, so a hasta of D at 10:00 still includes a holiday
            // stored at D 18:00.
            if (hasta != null) where.Add("CAST(Fecha AS date) <= CAST(@hasta AS date)");
            return Query<Feriado>("SELECT ID, " + Columnas + " FROM Feriado WHERE " + string.Join(" AND ", where) + " ORDER BY Fecha", new { id, desde, hasta });
        }

        public Feriado Insert(Feriado feriado)
        {
            // OUTPUT INSERTED.ID writes the new identity back onto the object that is returned.
            feriado.ID = ExecuteScalar<int>("INSERT INTO Feriado (" + Columnas + ") OUTPUT INSERTED.ID VALUES (@Fecha, @Descripcion, @IDSede, @IDEspecialidad, @IDAgendable)", feriado);
            return feriado;
        }

        public Feriado Update(Feriado feriado)
        {
            Execute("UPDATE Feriado SET Fecha = @Fecha, Descripcion = @Descripcion, IDSede = @IDSede, IDEspecialidad = @IDEspecialidad, IDAgendable = @IDAgendable WHERE ID = @ID", feriado);
            return feriado;
        }

        public void Delete(Feriado feriado) => Execute("DELETE FROM Feriado WHERE ID = @ID", new { feriado.ID });
    }
}
