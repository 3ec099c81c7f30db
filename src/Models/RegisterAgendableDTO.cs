/*
 * Groups a Usuario, an Agendable and a Sedes sequence, which may be null, into one object.
 */
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class RegisterAgendableDTO
    {

        public Usuario Usuario { get; set; }
        public Agendable Agendable { get; set; }
        public IEnumerable<Sede> Sedes { get; set; }

    }
}
