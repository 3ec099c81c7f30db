/*
 * Produces sample scheduling objects (agendas, patients, specialties, schedules, breaks, reasons,
 * relations) filled with fixed text and random ids. The builders compose each other: GetAgenda
 * calls GetEspecialidad, GetAgendable and GetEsquema, and GetReceso calls GetMotivo. All random
 * values come from one per-thread generator, and random ids are independent of each other, so they
 * do not reference one another.
 */
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.PrestadoresAPI.Utilities
{
    public class MockUps
    {

        /// <summary>
        /// Random is not thread-safe, so each thread gets its own instance. Seeding each one from a
        /// new Guid's hash keeps threads that start at the same moment from producing identical
        /// sequences.
        /// </summary>
        private static readonly System.Threading.ThreadLocal<Random> randoms = new System.Threading.ThreadLocal<Random>(() => new Random(Guid.NewGuid().GetHashCode()));
        /// <summary>
        /// Resolves to the calling thread's instance on every access.
        /// </summary>
        private static Random random => randoms.Value;


        public static Agenda GetAgenda()
        {

            // Next's upper bound is exclusive, so ID falls in 1..9998 and Sede.EntRoleID in
            // 1..9999998. Each list holds exactly one element from the matching builder.
            var response = new Agenda
            {
                ID = random.Next(1, 9999),
                Sede = new Sede
                {
                    EntRoleID = random.Next(1, 9999999),
                    Description = "Sede",
                    EntityID = Guid.NewGuid().ToString()
                },
                DateFrom = new DateTime(2019, 1, 1),
                Especialidades = new List<Especialidad> { GetEspecialidad() },
                Agendables = new List<Agendable> { GetAgendable() },
                Esquemas = new List<Esquema> { GetEsquema() }
            };

            return response;
        }

        public static Agendable GetAgendable()
        {

            var response = new Agendable
            {
                EntRoleID = random.Next(1, 9999999),
                Description = "Un Agendable"
            };

            return response;
        }

        public static Paciente GetPaciente()
        {

            // DOB is always exactly 30 years before today. The DNI value is a random number in
            // 1..99999998 converted to a string, so it has no fixed number of digits. Coberturas
            // is an empty list rather than null.
            var response = new Paciente(Roles.Paciente)
            {
                EntRoleID = random.Next(1, 9999999),
                EntityID = Guid.NewGuid().ToString(),
                SurNames = "PEREZ",
                Names = "JUAN",
                DOB = DateTime.Today.AddYears(-30),
                Documentos = new List<GenericIdentifier>
                {
                    new GenericIdentifier { Type = "DNI", Value = random.Next(1, 99999999).ToString() }
                },
                Coberturas = new List<CoberturaPaciente> { }
            };

            return response;
        }

        public static Especialidad GetEspecialidad()
        {

            // Both values are constant, so every call returns an equal specialty.
            var response = new Especialidad
            {
                EntRoleID = 1,
                Description = "Una Especialidad"
            };

            return response;
        }

        public static Esquema GetEsquema()
        {

            // All fields except the physical space are constant: DateFrom in 2019, DiaSemana 3,
            // Frecuencia 15, and hours 09:00 to 12:30. The space's ID and Codigo are drawn
            // separately, so they usually differ.
            var response = new Esquema
            {
                ID = 1,
                DiaSemana = 3,
                DateFrom = new DateTime(2019, 1, 1),
                Frecuencia = 15,
                HoraDesde = new TimeSpan(9, 0, 0),
                HoraHasta = new TimeSpan(12, 30, 0),
                EspacioFisico = new EspacioFisico
                {
                    ID = random.Next(1, 9999),
                    Descripcion = "Un Espacio Físico",
                    Codigo = random.Next(1, 9999).ToString()

                }
            };

            return response;
        }

        public static Receso GetReceso()
        {

            // FechaDesde and FechaHasta are the same day, 15 days after today, covering 08:00 to
            // 20:00. The site, professional and specialty ids are drawn independently in
            // 1..999998.
            var response = new Receso
            {
                IDReceso = random.Next(1, 9999),
                FechaDesde = DateTime.Today.AddDays(15),
                FechaHasta = DateTime.Today.AddDays(15),
                IDSede = random.Next(1, 999999),
                IDProfesional = random.Next(1, 999999),
                IDEspecialidad = random.Next(1, 999999),
                Motivo = GetMotivo(),
                HoraDesde = new TimeSpan(8, 0, 0),
                HoraHasta = new TimeSpan(20, 0, 0)
            };

            return response;
        }

        public static Motivo GetMotivo()
        {

            // The id is a random number in 1..9998, stored as a string.
            var response = new Motivo
            {
                Id = random.Next(1, 9999).ToString(),
                Descripcion = "Un Motivo"
            };

            return response;
        }

        public static EntityRelation GetEntityRelation()
        {

            // Both ends are new Guids and both role ids are 10; only IdRelation is random.
            var response = new EntityRelation
            {
                EntityID = Guid.NewGuid().ToString(),
                EntityRelatedID = Guid.NewGuid().ToString(),
                RolID = 10,
                RolRelatedID = 10,
                IdRelation = random.Next(1, 999999)
            };

            return response;
        }
    }
}
