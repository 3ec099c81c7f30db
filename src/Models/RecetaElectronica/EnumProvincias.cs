/*
 * Lists provinces with fixed numeric values and maps each to a one-letter code; the enum and the
 * map are kept in step, so adding a member needs a matching dictionary entry.
 */
using System.Collections.Generic;

namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class EnumProvincias
    {
        /// <summary>
        /// Values are explicit and run from 1 to 24 with no gaps, so a stored integer casts back to
        /// the same member; 0 is not a member, so default(Provincias) has no name and no letter.
        /// </summary>
        public enum Provincias
        {
            SALTA=1,
            BUENOS_AIRES=2,
            CAPITAL_FEDERAL=3,
            SAN_LUIS=4,
            ENTRE_RIOS=5,
            LA_RIOJA=6,
            SANTIAGO_DEL_ESTERO=7,
            CHACO=8,
            SAN_JUAN=9,
            CATAMARCA=10,
            LA_PAMPA=11,
            MENDOZA=12,
            MISIONES=13,
            FORMOSA=14,
            NEUQUEN=15,
            RIO_NEGRO=16,
            SANTA_FE=17,
            TUCUMAN=18,
            CHUBUT=19,
            TIERRA_DEL_FUEGO=20,
            CORRIENTES=21,
            CORDOBA=22,
            JUJUY=23,
            SANTA_CRUZ=24
        }

        public static readonly Dictionary<Provincias, string> LetraProvincia =
            new Dictionary<Provincias, string>()
            {
                {Provincias.SALTA,"A"},
                {Provincias.BUENOS_AIRES,"B"},
                {Provincias.CAPITAL_FEDERAL,"C"},
                {Provincias.SAN_LUIS,"D"},
                {Provincias.ENTRE_RIOS,"E"},
                {Provincias.LA_RIOJA,"F"},
                {Provincias.SANTIAGO_DEL_ESTERO,"G"},
                {Provincias.CHACO,"H"},
                {Provincias.SAN_JUAN,"J"},
                {Provincias.CATAMARCA,"K"},
                {Provincias.LA_PAMPA,"L"},
                {Provincias.MENDOZA,"M"},
                {Provincias.MISIONES,"N"},
                {Provincias.FORMOSA,"P"},
                {Provincias.NEUQUEN,"Q"},
                {Provincias.RIO_NEGRO,"R"},
                {Provincias.SANTA_FE,"S"},
                {Provincias.TUCUMAN,"T"},
                {Provincias.CHUBUT,"U"},
                {Provincias.TIERRA_DEL_FUEGO,"V"},
                {Provincias.CORRIENTES,"W"},
                {Provincias.CORDOBA,"X"},
                {Provincias.JUJUY,"Y"},
                {Provincias.SANTA_CRUZ,"Z"}
            };
    }
}
