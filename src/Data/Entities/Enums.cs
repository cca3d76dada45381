namespace RangeDesk.Data.Entities
{
    /// <summary>
    /// These enums carry explicit numbers, and EF Core stores enums as numbers by default. Existing
    /// values must keep their numbers.
    /// </summary>
    public enum ShootingRangeStatus
    {
        Pending = 0,
        Approved = 1,
        Rejected = 2
    }

    public enum ShootingRangeUserRoles
    {
        Owner = 0,
        Manager = 1
    }

    /// <summary>
    /// None = 0 is the default plan for a new range.
    /// </summary>
    public enum SubscriptionPlan
    {
        None = 0,
        Basic = 1,
        Pro = 2,
        Custom = 3
    }

    public enum SubscriptionStatus
    {
        None = 0,   // is not in trial and don't have active license
        Trial = 1,
        Active = 2,
        Expired = 3
    }

    public enum LicenseStatus
    {
        Trial = 0,
        Active = 1,
        Grace = 2,
        Expired = 3
    }

    public enum InvoiceType
    {
        Proforma = 0,
        Final = 1
    }

    public enum InvoiceStatus
    {
        Draft = 0,
        Sent = 1,
        Paid = 2,
        Canceled = 3,
        Expired = 4
    }

    /// <summary>
    /// No member is 0, so default(BillingPeriod) is not a named period.
    /// </summary>
    public enum BillingPeriod
    {
        Monthly = 1,
        Yearly = 2
    }

    public enum VisitIssueType
    {
        OperationalRulesViolation = 1,
        LawViolation = 2,
        RangeWeaponMalfunction = 3,
        Other = 99
    }

    public enum VisitIdentityDocumentType
    {
        Unknown = 0,
        NationalId = 1,
        Passport = 2,
        GunLicense = 3,
        Other = 99
    }

    /// <summary>
    /// Each permission is a distinct power of two so they combine in one int. All eight together
    /// make 255, and the next member must be 256.
    /// </summary>
    [System.Flags]
    public enum ShootingRangePermission
    {
        None = 0,
        Weapons_Manage = 1,       // správa zbraní na střelnici
        Employees_Manage = 2,     // správa zaměstnanců
        Reservations_View = 4,    // zobrazování přehledu rezervací
        Reservations_Manage = 8,  // správa / odbavení rezervací
        Reservations_Instructor = 16, // indikace, že daný zaměstnanec je instruktor v čase rezervace
        Visits_Record = 32,       // vedení návštěv a incidentů
        Lane_Manage = 64,          // správa střeleckých stání (drah)
        Subscription_Manage = 128  // správa předplatného a fakturace
    }
}
