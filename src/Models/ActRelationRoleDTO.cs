/*
 * Carries an act type ID with its optional renderer type, a label and a path held as JSON text.
 */
using Zenmevo.Webfeel.Models;
using System;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class ActRelationRoleDTO
    {
        public int ActTypeID { get; set; }
        public Int32? RendererType { get; set; }
        public string Label { get; set; }
        public string ActTypePathJson { get; set; }
    }
}
