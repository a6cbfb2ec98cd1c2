/*
 * Groups the values of one payment in wrapper types. The amount and pay date each have their own
 * wrapper, and every other field is a text wrapper. Every property starts null until it is
 * assigned.
 */
namespace DW2WIN
{
  public class SepaValues
  {
    public SepaDecimal Amount { get; set; }
    public SepaString Currency { get; set; }
    public SepaString Purpose { get; set; }
    public SepaString BIC { get; set; }
    public SepaString IBAN { get; set; }
    public SepaString Debtor { get; set; }
    public SepaString InvoiceID { get; set; }
    public SepaString EndToEnd { get; set; }
    public SepaString Subject { get; set; }
    public SepaString Comments { get; set; }
    /// <summary>
    /// Comments through Comments5 are separate properties, each set and read on its own.
    /// </summary>
    public SepaString Comments2 { get; set; }
    public SepaString Comments3 { get; set; }
    public SepaString Comments4 { get; set; }
    public SepaString Comments5 { get; set; }
    public SepaString AGBIC { get; set; }
    public SepaString AGIBAN { get; set; }
    public SepaDatetime Paydate { get; set; }
  }
}
