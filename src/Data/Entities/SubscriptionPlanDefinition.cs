using System;

namespace RangeDesk.Data.Entities
{
    /// Definice jednoho plánu (Basic/Pro/Custom) – z téhle tabulky budeme číst ceny.
    public class SubscriptionPlanDefinition
    {
        public int Id { get; set; }

        public SubscriptionPlan Plan { get; set; }

        public string Name { get; set; } = null!;

        public long MonthlyPrice { get; set; } // v haléřích/centech
        
        public string Currency { get; set; } = "CZK";
        
        /// <summary>
        /// A percentage, not a fraction: 10 means 10 % off the yearly price.
        /// </summary>
        public decimal YearlyDiscountPercent { get; set; } = 10m;
    }

    /// <summary>
    /// GetPrice returns the price in the same minor units as MonthlyPrice.
    /// </summary>
    public static class SubscriptionPlanExtensions
    {
        // Cena za období; roční cena je dvanáctinásobek měsíční ponížený o roční slevu
        public static long GetPrice(this SubscriptionPlanDefinition plan, BillingPeriod period)
        {
            // Any period other than Monthly takes the yearly calculation.
            if (period == BillingPeriod.Monthly)
                return plan.MonthlyPrice;

            // MonthlyPrice is converted to decimal before multiplying, so the product does not
            // overflow a long.
            decimal yearlyFull = plan.MonthlyPrice * 12m;
            // Example: MonthlyPrice 49900 gives 598800 × 90 / 100 = 538920.
            decimal yearlyDiscounted = yearlyFull * (100m - plan.YearlyDiscountPercent) / 100m;
            // Midpoints round away from zero: a monthly price of 1 with 12.5 % off gives 10.5,
            // which becomes 11.
            return (long)Math.Round(yearlyDiscounted, MidpointRounding.AwayFromZero);
        }
    }
}
