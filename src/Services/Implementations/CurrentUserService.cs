/*
 * Declares CurrentUserService as a class with no members at all.
 */
namespace RangeDesk.Services.Implementations;

using System.Security.Claims;
using RangeDesk.Services.Interfaces;

public class CurrentUserService
{
}
