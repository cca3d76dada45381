/*
 * Declares AuthorizationExtensions as an empty public class with no members.
 */
namespace RangeDesk.Authorization
{
    public class AuthorizationExtensions
    {
    }
}
