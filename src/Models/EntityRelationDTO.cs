/*
 * Links EntityID in role RolID to EntityRelatedID in role RolRelatedID; either date bound may be
 * null, and XMLData is raw text, not a parsed document.
 */
using Zenmevo.Webfeel.Models.DTO;
using System;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class EntityRelationDTO
    {
        public int IdRelation { get; set; }
        public string EntityID { get; set; }
        public int RolID { get; set; }
        public string EntityRelatedID { get; set; }
        public int RolRelatedID { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string ExternalID { get; set; }
        public string XMLData { get; set; }
    }
}
