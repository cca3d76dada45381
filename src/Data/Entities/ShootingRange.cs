/*
 * Holds a shooting range and everything tied to it. That covers contact and location data, an
 * approval status with the creating and approving users, and collections of users, roles,
 * employees, weapons and lanes. The subscription fields hold status, validity end, plan, an
 * optional custom monthly price, renewal preferences and cancellation. They also hold a pending
 * plan or period change, terms acceptance, invoices and an optional license. HasActiveSubscription
 * and IsCustomPlan are computed from those fields and marked NotMapped, so they are never stored
 * as columns.
 */
using System;
using System.Collections.Generic;
using RangeDesk.Models;

namespace RangeDesk.Data.Entities
{
    public class ShootingRange
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = null!;
        public string? Description { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Address { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string? PlaceId { get; set; }

        /// <summary>
        /// New ranges start as Pending; this approval status is separate from SubscriptionStatus.
        /// </summary>
        public ShootingRangeStatus Status { get; set; } = ShootingRangeStatus.Pending;

        public string CreatedByUserId { get; set; } = null!;
        public ApplicationUser CreatedByUser { get; set; } = null!;
        public DateTime CreatedAtUtc { get; set; }

        public string? ApprovedByUserId { get; set; }
        public ApplicationUser? ApprovedByUser { get; set; }
        public DateTime? ApprovedAtUtc { get; set; }

        public ICollection<ShootingRangeUser> ShootingRangeUsers { get; set; } = new List<ShootingRangeUser>();
        public ICollection<ShootingRangeRole> ShootingRangeRoles { get; set; } = new List<ShootingRangeRole>();
        public ICollection<ShootingRangeEmployee> ShootingRangeEmployees { get; set; } = new List<ShootingRangeEmployee>();
        public ICollection<RangeWeapon> RangeWeapons { get; set; } = new List<RangeWeapon>();
        public ICollection<RangeLane> Lanes { get; set; } = new List<RangeLane>();

        /// <summary>
        /// Starts as None, which the enum describes as neither in trial nor holding an active
        /// license.
        /// </summary>
        public SubscriptionStatus SubscriptionStatus { get; set; } = SubscriptionStatus.None;
        
        public DateTime? SubscriptionValidToUtc { get; set; }
        
        public DateTime? TrialStartedAtUtc { get; set; }
        
        /// <summary>
        /// True only for Trial or Active status with a validity end later than the current UTC
        /// time. For example, Active with SubscriptionValidToUtc null, or set one second in the
        /// past, gives false.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool HasActiveSubscription =>
            (SubscriptionStatus == SubscriptionStatus.Trial ||
             SubscriptionStatus == SubscriptionStatus.Active) &&
            SubscriptionValidToUtc.HasValue &&
            SubscriptionValidToUtc.Value > DateTime.UtcNow;

        public SubscriptionPlan SubscriptionPlan { get; set; } = SubscriptionPlan.None;
        public decimal? CustomMonthlyPrice { get; set; }
        public string? CustomNotes { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsCustomPlan => SubscriptionPlan == SubscriptionPlan.Custom;

        public string? BillingVariableSymbol { get; set; }

        public ICollection<Invoice> Invoices { get; set; } = new List<Invoice>();

        public RangeLicense? License { get; set; }

        /// <summary>
        /// Both preferences default to null and AutoRenewSubscription defaults to false, so a new
        /// range carries no billing choice until one is set.
        /// </summary>
        public SubscriptionPlan? SubscriptionPlanPreference { get; set; } = null;
        public BillingPeriod? BillingPeriodPreference { get; set; } = null;
        public bool AutoRenewSubscription { get; set; } = false;

        /// <summary>
        /// Cancellation and deletion are flags on the row that default to false;
        /// SubscriptionCancelledAtUtc stays null unless set.
        /// </summary>
        public bool SubscriptionCancelled { get; set; } = false;
        public DateTime? SubscriptionCancelledAtUtc { get; set; }
        public bool IsDeleted { get; set; } = false;

        // Datum, kdy bude vystavena další proforma faktura
        public DateTime? SubscriptionNextBillingDateUtc { get; set; }

        // Čekající změna předplatného (plán / období) na konci období
        public SubscriptionPlan? SubscriptionPendingPlan { get; set; }
        /// <summary>
        /// Together with SubscriptionPendingPlan and SubscriptionPendingFromUtc, this holds a
        /// change queued for a later date; all three are nullable.
        /// </summary>
        public BillingPeriod? SubscriptionPendingPeriod { get; set; }
        public DateTime? SubscriptionPendingFromUtc { get; set; }
        public bool SubscriptionTermsAccepted { get; set; }
        public DateTime? SubscriptionTermsAcceptedAtUtc { get; set; }
    }
}
