/*
 * Produces the next proforma or final invoice number for the current calendar year. It finds the
 * highest existing number of that type with the year's prefix in the database and adds one to its
 * numeric tail, so the sequence restarts when the year changes.
 */
using System;
using System.Linq;
using RangeDesk.Data;
using RangeDesk.Data.Entities;

namespace RangeDesk.Services.Billing
{
    public class InvoiceNumberGenerator : IInvoiceNumberGenerator
    {
        private readonly ApplicationDbContext _db;

        public InvoiceNumberGenerator(ApplicationDbContext db)
        {
            _db = db;
        }

        public string NextProformaNumber()
        {
            var year = DateTime.Today.Year;
            var prefix = $"PF-{year}-";

            // String ordering picks the highest number, and the four-digit zero padding keeps
            // four-digit sequences in numeric order, e.g. 0009 before 0010.
            var last = _db.Invoices
                .Where(i => i.Type == InvoiceType.Proforma && i.Number.StartsWith(prefix))
                .OrderByDescending(i => i.Number)
                .FirstOrDefault();

            var next = 1;
            if (last != null)
            {
                // PF-{year}-0041 splits into three parts, 41 parses, and the result ends -0042.
                // With no matching row or an unparsable tail, numbering starts at 0001.
                var parts = last.Number.Split('-');
                if (parts.Length == 3 && int.TryParse(parts[2], out var seq))
                    next = seq + 1;
            }

            return $"{prefix}{next:D4}";
        }

        public string NextFinalNumber()
        {
            var year = DateTime.Today.Year;
            var prefix = $"{year}-";

            var last = _db.Invoices
                .Where(i => i.Type == InvoiceType.Final && i.Number.StartsWith(prefix))
                .OrderByDescending(i => i.Number)
                .FirstOrDefault();

            var next = 1;
            if (last != null)
            {
                // Final numbers have no PF part, so {year}-0007 splits into two parts and yields
                // {year}-0008.
                var parts = last.Number.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[1], out var seq))
                    next = seq + 1;
            }

            return $"{prefix}{next:D4}";
        }

    }
}
