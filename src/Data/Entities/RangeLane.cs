/*
 * Holds a firing lane of one shooting range: its length, optional direction and time-restriction
 * text, and whether it is covered. The weapons allowed on it are linked through join rows, and an
 * optional month-based season window is checked by IsInSeason.
 */
using System;
using System.Collections.Generic;

namespace RangeDesk.Data.Entities
{
    public class RangeLane
    {
        public Guid Id { get; set; }

        public Guid ShootingRangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        public string Name { get; set; } = null!;
        public int LengthMeters { get; set; }
        public string? Direction { get; set; }
        public string? TimeRestriction { get; set; }
        public bool IsCovered { get; set; }

        public ICollection<RangeLaneAllowedWeapon> AllowedWeapons { get; set; } = new List<RangeLaneAllowedWeapon>();

        public bool HasSeasonRestriction { get; set; }
        public int? SeasonStartMonth { get; set; }
        public int? SeasonEndMonth { get; set; }

        public bool IsInSeason(DateTime date)
        {
            // Without the flag or without either month, the lane counts as in season all year.
            if (!HasSeasonRestriction || SeasonStartMonth == null || SeasonEndMonth == null)
                return true;

            int m = date.Month;

            // A start month not after the end month is a plain window, so 4 to 9 accepts April
            // through September. Otherwise the window wraps the year end, so 11 to 2 accepts
            // November, December, January and February.
            if (SeasonStartMonth <= SeasonEndMonth)
                return m >= SeasonStartMonth && m <= SeasonEndMonth;
            else
                return m >= SeasonStartMonth || m <= SeasonEndMonth;
        }
    }
}
