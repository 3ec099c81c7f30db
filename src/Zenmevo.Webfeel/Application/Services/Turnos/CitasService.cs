using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>Dar, confirmar, transferir, cancelar y cambiar de estado las citas.</summary>
    public partial class CitasService : TurnosRepositoryBase
    {
        public CitasService(DBContext dbContext) : base(dbContext) { }

        private CitasRepository Repositorio => new CitasRepository(dbContext);

        /// <summary>
        /// Da la cita en el horario que pide (del Slot elegido o de su agenda, fecha y hora), con su estado, paciente, prácticas y cobertura.
        /// Un turno normal debe ser un horario libre de la grilla (de los esquemas de turnos acordados, si es acordado), fuera de recesos y feriados
        /// y por venir; un sobreturno, caer en el horario de un esquema. Una regla que lo impide corta con ReglaBusinessException, salvo con código
        /// de excepción; las reglas que aplican vuelven como avisos y dejan la cita fuera de rango.
        /// </summary>
        public Resultado TomarTurno(Cita cita, string usuario = null, string codigoExcepcion = null) => EnTransaccion(() =>
        {
            SlotsService.Ubicar(cita, cita);
            cita.PacienteID = cita.PacienteID ?? cita.Pacientes?.FirstOrDefault()?.EntRoleID;
            cita.Prestaciones = cita.Prestaciones ?? cita.Slot?.Prestaciones;
            cita.Usuario = usuario ?? cita.Usuario;
            // Only a reserved cita ("R") may be given without a patient.
            if (cita.Estado != "R" && cita.PacienteID == null) throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            var agenda = GetAgenda(cita.AgendaID);
            var slots = new SlotsService(dbContext, false);
            // A sobreturno takes the first scheme of the agenda covering that date and time. A
            // scheme for agreed turns only serves an agreed cita.
            if (cita.Sobreturno)
                cita.EsquemaID = (Esquemas("e.AgendaID = @ID", new { agenda.ID }).FirstOrDefault(e => e.Incluye(cita.Fecha, cita.Hora) && (cita.TurnoAcordado || !e.TurnoAcordado))
                    ?? throw new BusinessException("El horario no es de la agenda.")).ID;
            else
            {
                // Only the exact hour of a real scheme (Esquema.ID not 0) counts. Sobreturno slots
                // are never free normal turns.
                var slot = slots.Slots(agenda, cita.Fecha, cita.TurnoAcordado, true).FirstOrDefault(s => s.Hora == cita.Hora && s.Esquema.ID != 0 && !s.Sobreturno)
                    ?? throw new BusinessException("El horario no es un turno de la agenda.");
                var feriado = slots.Feriados(agenda, cita.Fecha).FirstOrDefault();
                // A slot with an ID already holds a cita.
                if (slot.ID != 0) throw new BusinessException("El turno ya está dado.");
                if (slot.EnReceso) throw new BusinessException("El horario está en un receso de la agenda.");
                if (feriado != null) throw new BusinessException("El día es feriado: " + feriado.Descripcion);
                if (cita.FechaHora < DateTime.Now) throw new BusinessException("El horario ya pasó.");
                cita.EsquemaID = slot.Esquema.ID;
            }
            // Rule checks run only after every placement check has passed. Any warning left over
            // marks the cita as out of range.
            var avisos = new ReglasCheckCita(dbContext).Check(agenda, cita.Fecha, codigoExcepcion);
            // A blank code is stored as null.
            cita.CodigoExcepcion = string.IsNullOrWhiteSpace(codigoExcepcion) ? null : codigoExcepcion;
            cita.FueraRango = avisos.Count > 0;
            // GuardarCobertura reads the agenda's agendables and sede.
            cita.Agenda = agenda;
            // GuardarCobertura and Transferir both read cita.ID after this, so the insert must
            // come first.
            Repositorio.Insert(cita);
            GuardarCobertura(cita);
            if (avisos.Count == 0) return Ok();
            var resultado = new Resultado();
            resultado.setOKConListaDeAvisos(avisos.Select(a => a.Mensaje).ToList());
            return resultado;
        });

        /// <summary>Confirma la cita reservada o dada, con el paciente, prácticas y cobertura que trae (la cobertura es obligatoria si así se configura).</summary>
        public Resultado ConfirmarCita(Cita cita, string usuario) => Operar(() =>
        {
            // A null cita is looked up as ID 0.
            var actual = Repositorio.Get(cita?.ID ?? 0);
            // A null state counts as given.
            if (actual.Estado != null && actual.Estado != "R") throw new BusinessException("Sólo se confirman las citas reservadas o dadas.");
            cita.PacienteID = cita.PacienteID ?? cita.Pacientes?.FirstOrDefault()?.EntRoleID ?? actual.PacienteID;
            if (cita.PacienteID == null) throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            // When required, the coverage can come from the cita or from a DWCitas row that
            // already has a client.
            if (AppConfig.Instance.WebfeelSettings.ValidarCoberturaObligatoria && Cobertura(cita).cobertura == null
                && ExecuteScalar<int>("SELECT COUNT(*) FROM DWCitas WHERE IDCita = @ID AND IDClient IS NOT NULL", new { cita.ID }) == 0)
                throw new BusinessException("La cobertura del paciente es obligatoria.");
            // Agenda, date and time always come from the stored cita, never from the caller.
            cita.AgendaID = actual.AgendaID;
            cita.Agenda = GetAgenda(actual.AgendaID);
            cita.Fecha = actual.Fecha;
            cita.Hora = actual.Hora;
            Execute("UPDATE Cita SET PacienteID = @PacienteID WHERE ID = @ID", new { cita.PacienteID, cita.ID });
            NuevoEstado(cita.ID, "C", usuario, cita.Observacion);
            // An empty or null list keeps the stored practices.
            if (cita.Prestaciones?.Count > 0) Repositorio.GuardarPrestaciones(cita.ID, cita.Prestaciones);
            GuardarCobertura(cita);
        });

        /// <summary>Mueve la cita a otro horario: la vieja queda movida (M) y se da la nueva; con copiarDatos, con el estado, paciente, prácticas y cobertura de la vieja que no traiga.</summary>
        public Resultado Transferir(int idCitaVieja, Cita cita, string observacion, string usuario, bool copiarDatos, string codigoExcepcion) => EnTransaccion(() =>
        {
            var vieja = Repositorio.Get(idCitaVieja);
            if (vieja.Estado == "O" || !Cancelable(vieja)) throw new BusinessException("La cita no se puede transferir.");
            // The old cita is marked moved before the new one is taken, inside the same
            // EnTransaccion call. A failing TomarTurno therefore aborts the whole move.
            NuevoEstado(idCitaVieja, "M", usuario, observacion);
            if (copiarDatos)
            {
                cita.PacienteID = cita.PacienteID ?? cita.Pacientes?.FirstOrDefault()?.EntRoleID ?? vieja.PacienteID;
                cita.Estado = cita.Estado ?? vieja.Estado;
                var prestaciones = Repositorio.GetPrestacionesByCitaId(idCitaVieja).Prestaciones;
                // No old practices gives null, so TomarTurno falls back to the slot's.
                cita.Prestaciones = cita.Prestaciones ?? (prestaciones.Count > 0 ? prestaciones : null);
            }
            var resultado = TomarTurno(cita, usuario, codigoExcepcion);
            // NOT EXISTS keeps any coverage the new cita brought; the old coverage is copied only
            // when the new cita has none.
            if (copiarDatos)
                Execute(@"INSERT INTO DWCitas (IDCita, IDClient, IDPlan, NroAfiliado, ProviderID) SELECT @nueva, IDClient, IDPlan, NroAfiliado, ProviderID FROM DWCitas
 WHERE IDCita = @idCitaVieja AND NOT EXISTS (SELECT 1 FROM DWCitas WHERE IDCita = @nueva)", new { nueva = cita.ID, idCitaVieja });
            return resultado;
        });

        /// <summary>Suspende (S) la cita, que libera su horario, con el motivo (de tipo Cita) y la observación.</summary>
        public Resultado CancelarCita(int idCita, string usuario, string motivo, string observacion = null, bool collate = false) => Operar(() =>
        {
            if (!Cancelable(Repositorio.Get(idCita))) throw new BusinessException("La cita ya fue atendida, cancelada o movida.");
            // An empty motivo skips the check and is stored as null.
            if (!string.IsNullOrEmpty(motivo) && ExecuteScalar<int>("SELECT COUNT(*) FROM Motivo WHERE Tipo = 'Cita' AND Id" + Collate(collate) + " = @motivo", new { motivo }) == 0)
                throw new BusinessException("El motivo no existe.");
            NuevoEstado(idCita, CitaEstados.Suspendido, usuario, observacion, string.IsNullOrEmpty(motivo) ? null : motivo);
        });

        /// <summary>Cancela cada cita; las que no se pueden cancelar quedan como avisos (o como error, si no se canceló ninguna).</summary>
        public Resultado CancelarMasivo(List<Cita> citas, string usuario, string motivo, string observacion = null, bool collate = false)
        {
            if (citas == null) return Error(Textos.ParametrosIncorrectos);
            // Each cancellation runs on its own, and a failure does not stop the rest. An empty
            // list gives Ok with cantidad 0.
            var errores = citas.Select(c => (c.ID, resultado: CancelarCita(c.ID, usuario, motivo, observacion, collate)))
                .Where(c => !c.resultado.success).Select(c => $"Cita {c.ID}: {c.resultado.mensaje}").ToList();
            // All fail: an error joining the messages. Some fail: OK, with the failures as
            // warnings.
            var res = errores.Count == 0 ? Ok() : errores.Count == citas.Count ? Error(string.Join(Environment.NewLine, errores)) : new Resultado();
            if (errores.Count > 0 && errores.Count < citas.Count) res.setOKConListaDeAvisos(errores);
            // For example, 5 citas with 2 failures gives cantidad 3.
            res.cantidad = citas.Count - errores.Count;
            return res;
        }

        public void CambiarEstado(int idCita, string estado, string observacion, string usuario)
        {
            // An empty state is saved as null, which clears it. Any other state is upper-cased
            // before validation.
            estado = string.IsNullOrEmpty(estado) ? null : estado.ToUpperInvariant();
            if (estado != null && !Cita.Estados.Contains(estado)) throw new BusinessException("El estado no es válido.");
            Repositorio.Get(idCita);
            NuevoEstado(idCita, estado, usuario, observacion);
        }

        private static bool Cancelable(Cita cita) => cita.Estado != CitaEstados.Atendido && !Cita.EstadosLiberados.Contains(cita.Estado);

        /// <summary>
        /// A null observation or motivo keeps the stored value. State, user and time are always
        /// overwritten.
        /// </summary>
        private void NuevoEstado(int idCita, string estado, string usuario, string observacion, string motivo = null) =>
            Execute(@"UPDATE Cita SET Estado = @estado, FechaHora_Estado = @ahora, Usuario = @usuario, Observacion = COALESCE(@observacion, Observacion), MotivoID = COALESCE(@motivo, MotivoID)
 WHERE ID = @idCita", new { idCita, estado, ahora = DateTime.Now, usuario, observacion, motivo });

        /// <summary>La cobertura que trae la cita: la del paciente o, si no, la de su primera práctica.</summary>
        private static (int? cobertura, int? plan, string afiliado) Cobertura(Cita cita)
        {
            var c = cita.Pacientes?.FirstOrDefault()?.Coberturas?.FirstOrDefault();
            var p = cita.Prestaciones?.FirstOrDefault();
            // Each field falls back on its own, from the patient's first coverage to the first
            // practice. The values can therefore mix sources.
            return (c?.Financiador?.EntRoleID ?? c?.FinanciadorID ?? p?.Cobertura?.EntRoleID, c?.Plan?.EntRoleID ?? c?.PlanID ?? p?.Plan?.EntRoleID, c?.NroAfiliado ?? p?.NroAfiliado);
        }

        /// <summary>Registra en DWCitas la cobertura que trae la cita (por EntityID), con el prestador que la factura.</summary>
        private void GuardarCobertura(Cita cita)
        {
            var (cobertura, plan, afiliado) = Cobertura(cita);
            // Without coverage nothing is written, and any existing row stays as is.
            if (cobertura == null) return;
            // A missing plan or agendable is passed as 0. Only the first agendable of the agenda
            // is used.
            var prestador = new PrestadorServices(dbContext).GetPrestadorCita(cobertura.Value, plan ?? 0, cita.Agenda.Agendables.FirstOrDefault()?.EntRoleID ?? 0, null, cita.Agenda.Sede.EntRoleID);
            // Creates the row if needed, then overwrites all four columns. A null plan clears
            // IDPlan. Role ids are stored as their EntityID.
            Execute(@"INSERT INTO DWCitas (IDCita) SELECT @ID WHERE NOT EXISTS (SELECT 1 FROM DWCitas WHERE IDCita = @ID);
UPDATE DWCitas SET IDClient = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @cobertura), IDPlan = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @plan),
 NroAfiliado = @afiliado, ProviderID = @prestador WHERE IDCita = @ID", new { cita.ID, cobertura, plan, afiliado, prestador = prestador?.EntRoleID });
        }
    }
}
