/*
 * Identity user extended with two columns the database fills: an identity-generated integer UserID
 * and a computed CreationDate.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Claims;

namespace Zenmevo.TurnosAG2019.Security.Infrastructure
{
    public class ApplicationUser : IdentityUser
    {

        /// <summary>
        /// Entity Framework never writes this value and reads it back after each insert.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int UserID { get; set; }


        /// <summary>
        /// Computed, so Entity Framework skips it on insert and update.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
        public DateTime CreationDate { get; set; }

    }
}
