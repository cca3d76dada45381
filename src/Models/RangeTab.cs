/*
 * Lists the tabs of a range view, numbered 0 to 7 in declaration order.
 */
namespace RangeDesk.Models
{
    public enum RangeTab
    {
        Overview = 0,
        Weapons,
        Lanes,
        Employees,
        VisitsCurrent,
        VisitsHistory,
        Reservations,
        Subscription
    }
}
