/*
 * Defines master-data roles (specialty, coverage, plan) that load their properties from the base
 * role's XML through XPaths configured in Definitions. It also defines plain records for
 * practices, holidays, date ranges and acts. ReadXml copies XML values into typed properties,
 * turning bad numbers or flags into null, while WriteXml writes back only descriptions.
 * GenerateRangoFechas normalizes a pair of dates into a whole-day range and rejects an inverted
 * one. Act.NewAct builds an act ready to be filled and saved.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    public class Especialidad : EntityRole
    {
        public Especialidad() { RoleID = (int)Roles.Especialidad; }

        public string Description { get; set; }

        public override void ReadXml() => Description = GetXmlValue(Definitions.Especialidad?.Description);

        public override void WriteXml() => SetXmlValue(Definitions.Especialidad?.Description, Description);
    }

    public class Cobertura : EntityRole
    {
        public Cobertura() { RoleID = (int)Roles.Cobertura; }

        public string Description { get; set; }
        public List<Plan> Planes { get; set; }
        public string RazonSocial { get; set; }
        public string Cuit { get; set; }
        public string Direccion { get; set; }
        public string Provincia { get; set; }
        public string Telefono { get; set; }
        public int? IDCondicionIVA { get; set; }
        public int? IDTipoFacturacion { get; set; }
        public int? CantMaxMedicamentosReceta { get; set; }
        public bool? UsaToken { get; set; }
        public bool? UsaPad { get; set; }
        public bool? EsCopago { get; set; }
        public bool? TieneExcepcion { get; set; }
        /// <summary>La condición de la cobertura frente al IVA, como la pide el financiador en la elegibilidad.</summary>
        public int? EsGravado => IDCondicionIVA;

        public override void ReadXml()
        {
            var def = Definitions.Cobertura;
            // Without a Cobertura definition the method returns at once and every property keeps
            // its current value.
            if (def == null) return;
            Description = GetXmlValue(def.Description);
            RazonSocial = GetXmlValue(def.RazonSocial);
            Cuit = GetXmlValue(def.Cuit);
            Direccion = GetXmlValue(def.Direccion);
            Provincia = GetXmlValue(def.Provincia);
            Telefono = GetXmlValue(def.Telefono);
            // Numeric fields go through Int and flags through Bool, so bad or missing text becomes
            // null instead of throwing.
            IDCondicionIVA = Int(def.IDCondicionIVA);
            IDTipoFacturacion = Int(def.IDTipoFacturacion);
            CantMaxMedicamentosReceta = Int(def.CantMaxMedicamentosReceta);
            UsaToken = Bool(def.UsaToken);
            UsaPad = Bool(def.UsaPad);
            EsCopago = Bool(def.EsCopago);
            TieneExcepcion = Bool(def.TieneExcepcion);
        }

        /// <summary>
        /// Only Description is written back to the XML here.
        /// </summary>
        public override void WriteXml() => SetXmlValue(Definitions.Cobertura?.Description, Description);

        /// <summary>
        /// TryParse gives null for missing text or values like "12a". Text such as " 7 " parses to
        /// 7, since surrounding whitespace is allowed.
        /// </summary>
        private int? Int(string xpath) => int.TryParse(GetXmlValue(xpath), out int value) ? value : (int?)null;

        private bool? Bool(string xpath)
        {
            var value = GetXmlValue(xpath)?.Trim();
            // After trimming, null or "" gives null, while " 1 " and "TRUE" give true. Any other
            // text, such as "0", "yes" or "S", gives false.
            return string.IsNullOrEmpty(value) ? (bool?)null : value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Plan : EntityRole
    {
        public Plan() { RoleID = (int)Roles.Plan; }

        public string Description { get; set; }
        /// <summary>EntityID de la cobertura a la que pertenece el plan.</summary>
        public string Organizacion { get; set; }
        public Cobertura Cobertura { get; set; }

        public override void ReadXml()
        {
            Description = GetXmlValue(Definitions.Plan?.Description);
            // Organizacion holds the coverage's EntityID as text; this method does not fill the
            // Cobertura object.
            Organizacion = GetXmlValue(Definitions.Plan?.Organizacion);
        }
    }

    /// <summary>Una práctica médica (tabla Prestacion).</summary>
    public class Prestacion
    {
        public string EntityID { get; set; }
        public int Code { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Un feriado. El global no tiene sede, especialidad ni agendable; los demás valen sólo para los que informan.</summary>
    public class Feriado
    {
        public int ID { get; set; }
        public DateTime Fecha { get; set; }
        public string Descripcion { get; set; }
        public int? IDSede { get; set; }
        public int? IDEspecialidad { get; set; }
        public int? IDAgendable { get; set; }
    }

    /// <summary>Un período de días, ambos inclusive.</summary>
    public class RangoFechas
    {
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }

        /// <summary>Sin allowDateFromToNull, el desde que falta es hoy y el hasta que falta es el desde; un desde posterior al hasta no es válido.</summary>
        public static RangoFechas GenerateRangoFechas(DateTime? dateFrom, DateTime? dateTo, bool allowDateFromToNull)
        {
            // .Date drops the time of day, so 10:30 on the 5th becomes the 5th at 00:00 and both
            // bounds are whole days.
            var rango = new RangoFechas { Desde = dateFrom?.Date, Hasta = dateTo?.Date };
            if (!allowDateFromToNull)
            {
                rango.Desde = rango.Desde ?? DateTime.Today;
                // Example: dateFrom null and dateTo the 3rd gives Desde today and Hasta the 3rd,
                // which throws below if today is later.
                rango.Hasta = rango.Hasta ?? rango.Desde;
            }
            // When nulls are allowed and either bound is null, the lifted comparison is false, so
            // an open-ended range passes without a check.
            if (rango.Desde > rango.Hasta)
                throw new BusinessException(Textos.FechasIncorrectas);
            return rango;
        }
    }

    /// <summary>Un acto clínico o administrativo; sus datos van en XMLData, escrito según el esquema XSDPath.</summary>
    public class Act
    {
        /// <summary>Los nombres con que se da el modo de un acto.</summary>
        public static class ActMoodType
        {
            /// <summary>
            /// Both names map to the same enum value, EventOccurrence.
            /// </summary>
            public const Webfeel.Models.ActMoodType Evento = Webfeel.Models.ActMoodType.EventOccurrence;
            public const Webfeel.Models.ActMoodType IsEventOccurenceInformation = Webfeel.Models.ActMoodType.EventOccurrence;
        }

        public int ID { get; set; }
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public Webfeel.Models.ActMoodType ActMood { get; set; }
        public DateTime? ActDateFrom { get; set; }
        public DateTime? CreationDT { get; set; }
        public DateTime LastUpdateDT { get; set; }
        public string XSDPath { get; set; }
        public XDocument XMLData { get; set; }
        public List<Participation> Participation { get; set; }
        public ActType ActType { get; set; }

        /// <summary>Un acto nuevo, con su ActID y creado ahora.</summary>
        public static Act NewAct(int actTypeID = 0, Webfeel.Models.ActMoodType actMood = Webfeel.Models.ActMoodType.EventOccurrence)
        {
            // The time is read once so that CreationDT and LastUpdateDT are equal on a new act.
            var now = DateTime.Now;
            // ActDateFrom and XMLData stay null. Participation starts as an empty list so callers
            // can add to it at once.
            return new Act { ActID = Guid.NewGuid().ToString(), ActTypeID = actTypeID, ActMood = actMood, CreationDT = now, LastUpdateDT = now, Participation = new List<Participation>() };
        }
    }
}

namespace Zenmevo.Webfeel.Models.DTO
{
    public class ParticipationDTO
    {
        public int EntRoleID { get; set; }
        public int ParticipationType { get; set; }
    }
}
