/*
 * Pairs a Key and Token string with an Expires DateTime.
 */
using System;

namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class TokenDTO
    {
        public string Key { get; set; }
        public string Token { get; set; }
        public DateTime Expires { get; set; }
    }
}
