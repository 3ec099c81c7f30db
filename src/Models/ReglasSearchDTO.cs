/*
 * Holds search criteria of three id lists, a date range, a flag for inactive entries, and start,
 * limit, sort and dir values; the lists, dates, start and limit may all be null, and
 * incluirInactivas defaults to false.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class ReglasSearchDTO
    {
        public List<int> EfectorIDs { get; set; }
        public List<int> EspecialidadIDs { get; set; }
        public List<int> SedeIDs { get; set; }
        public DateTime? fechaDesde { get; set; }
        public DateTime? fechaHasta { get; set; }
        public bool incluirInactivas { get; set; }
        public int? start { get; set; }
        public int? limit { get; set; }
        public string sort { get; set; }
        public string dir { get; set; }
        public string mensajeDescrip { get; set; }
    }
}
