namespace RangeDesk.Services.Billing
{
    /// <summary>
    /// Proforma and final invoices use separate number sequences. Each call returns a new number.
    /// </summary>
    public interface IInvoiceNumberGenerator
    {
        /// <summary>
        /// Další číslo proforma faktury.
        /// </summary>
        string NextProformaNumber();

        /// <summary>
        /// Další číslo konečné faktury.
        /// </summary>
        string NextFinalNumber();
    }
}
