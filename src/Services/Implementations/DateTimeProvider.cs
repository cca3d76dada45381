/*
 * Declares DateTimeProvider as a class with no members at all.
 */
namespace RangeDesk.Services.Implementations;

using RangeDesk.Services.Interfaces;

public class DateTimeProvider
{
}
