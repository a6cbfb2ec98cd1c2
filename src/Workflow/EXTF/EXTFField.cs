namespace DW2WIN
{
    /// <summary>One column of a DATEV EXTF booking line.</summary>
    public class EXTFField
    {
        /// <summary>
        /// Text members start empty rather than null, and the position starts at 0.
        /// </summary>
        public string DatevName { get; set; } = "";
        public int EXTFPos { get; set; }
        public string EXTFValue { get; set; } = "";
    }
}
