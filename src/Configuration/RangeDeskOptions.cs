/*
 * Declares RangeDeskOptions as a public configuration class with no settings defined.
 */
namespace RangeDesk.Configuration
{
    public class RangeDeskOptions
    {
    }
}
