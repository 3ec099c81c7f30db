/*
 * An input model checked by DataAnnotations attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class UserModel
    {
        [Required]
        [Display(Name = "User name")]
        public string UserName { get; set; }

        /// <summary>
        /// The length must be 6 to 100 characters; a 3-character value gives "The Password must be
        /// at least 6 characters long.", because {0} takes the display name and {2} the minimum.
        /// </summary>
        [Required]
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; }
    }
}
