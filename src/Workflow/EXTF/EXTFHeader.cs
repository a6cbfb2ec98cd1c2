/*
 * Holds the values of one export header as text, one property per field. Most properties start
 * null, and a few get fixed defaults when an instance is built. The fiscal year start is worked
 * out once, at construction, from the clock.
 */
using System;
using System.Globalization;

namespace DW2WIN
{
  public class EXTFHeader
  {
    public string Header { get; set; } = "EXTF";
    public string DatevVersion { get; set; }
    public string DatevFormatversion { get; set; }
    public string ErzeugtAm { get; set; }
    public string Importiert { get; set; }
    public string Herkunft { get; set; }
    public string ExportiertVon { get; set; }
    public string ImportiertVon { get; set; }
    public string Berater { get; set; }
    public string Mandant { get; set; }
    /// <summary>
    /// Evaluated once per instance, at construction, from local time. The year is written with
    /// invariant culture and 0101 is kept as literal digits, so an instance made during year Y
    /// holds Y followed by 0101 whatever the thread culture.
    /// </summary>
    public string WJBeginn { get; set; } = DateTime.Now.ToString("yyyy0101", CultureInfo.InvariantCulture);
    public string Sachkontenlaenge { get; set; }
    public string DatumVon { get; set; }
    public string DatumBis { get; set; }
    public string Bezeichnung { get; set; } = "DWExport";
    public string Diktatkuerzel { get; set; }
    public string Buchungstyp { get; set; } = "1";
    public string Rechnungslegungszweck { get; set; } = "0";
    public string Festschreibungskennzeichen { get; set; } = "0";
    public string Waehrung { get; set; } = "EUR";
    public string Reserviert23 { get; set; }
    public string Derivatskennzeichen { get; set; }
    public string Reserviert25 { get; set; }
    public string Reserviert26 { get; set; }
    public string Anwendungsinformation { get; set; } = "DW2WIN";
    public string SKR { get; set; }
    public string BranchenloesungsId { get; set; }
    public string Reserviert29 { get; set; }
    public string Reserviert30 { get; set; }
    public string Datenkategorie { get; set; } = "21";
    public string Formatname { get; set; } = "Buchungsstapel";
  }
}
