/*
 * Declares RangeOwnerHandler as a public class with no fields, properties or methods.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using RangeDesk.Data.Entities;
using RangeDesk.Services.Interfaces;

namespace RangeDesk.Authorization.Handlers
{
    public class RangeOwnerHandler
    {
    }
}
