/*
 * Plain data shapes for a lookup response: a wrapper whose Result list holds people, each with an
 * internal identifier, national and provincial registration numbers, and names.
 */
using System.Collections.Generic;

namespace Zenmevo.PrestadoresAPI.Clients {
    public class EgesResponseMatriculas {

        public List<EgesResponse> Result { get; set; }
    }

    public class EgesResponse {
        public int IdEges { get; set; }
        public string MatriculaNacional { get; set; }
        public string NumeroProvincial { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
    }

}
