/*
 * Holds a SEPA value as a decimal, a string or a date, each paired with a DocuWare field name and
 * a name, together with a credit or debit mark.
 */
namespace DW2WIN
{
    public enum TaldavanDebitCreditMark
    {
        /// <summary>
        /// As enum defaults, Credit is 0 and Debit is 1.
        /// </summary>
        Credit,
        Debit
    }

    /// <summary>A SEPA value and the DocuWare field it maps to.</summary>
    public class SepaDecimal
    {
        public decimal SepaValue { get; set; }
        public string DwName { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class SepaString
    {
        public string SepaValue { get; set; } = "";
        public string DwName { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class SepaDatetime
    {
        public DateTime SepaValue { get; set; }
        public string DwName { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
