/*
 * Describes a logged-in person in one role; DOB is a non-nullable DateTime, so it is
 * DateTime.MinValue when unset, and the explicit constructor does nothing.
 */
using System;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class LoggedPersonRole
    {
        public LoggedPersonRole()
        {
        }

        public string EntityID { get; set; }

        public int EntRoleID { get; set; }

        public int RoleID { get; set; }

        public string FullName { get; set; }

        public DateTime DOB { get; set; }

        public string Sexo { get; set; }
    }
}
