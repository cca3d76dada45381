/*
 * Holds Identity role names as string constants; RangePermissionService checks Admin to bypass
 * every range check.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace RangeDesk.Services.Security
{
    /// <summary>
    /// Název role
    /// </summary>
    public class RoleNames
    {
        public const string Admin = "Administrátor";
        public const string User = "Uživatel";

    }
}
