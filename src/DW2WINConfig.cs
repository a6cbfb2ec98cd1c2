using DocuWare.Platform.ServerClient;

namespace DW2WIN
{
    /// <summary>One row (PARAM_GROUP, PARAM_PARM, PARAM_VALUE) of the parameter table.</summary>
    public class IEFParm
    {
        public string Group { get; set; } = "";
        public string Parm { get; set; } = "";
        public string Value { get; set; } = "";
        public Document Document { get; set; }
    }

    /// <summary>One export configuration: the parameters of a group DW2WIN.&lt;id&gt;.</summary>
    public class DW2WINConfig
    {
        public string Group { get; set; } = "";
        public string ArchiveFileCabinetName { get; set; } = "";
        /// <summary>
        /// Null when archive is blank or names no reachable cabinet; ValidateConfig then marks the
        /// config invalid.
        /// </summary>
        public FileCabinet FileCabinet { get; set; }
        public string Mandant { get; set; } = "";
        public string ExportBasisFolder { get; set; } = "";
        public string UpdateField { get; set; } = "";
        public List<string> FiletransferMappings { get; set; } = new List<string>();
        public List<string> ExportFilterFiletransfer { get; set; } = new List<string>();
        public List<string> StatusUpdateForExport { get; set; } = new List<string>();
        public List<string> Stamps { get; set; } = new List<string>();
        /// <summary>
        /// True only when the stamp parameter contains '='; StampToUse is then the text before the
        /// first '='.
        /// </summary>
        public bool Stamp { get; set; }
        public string StampToUse { get; set; } = "";
        public string FileType { get; set; } = "";
        public bool KeepAnnotations { get; set; }
        public string EInvoiceField { get; set; } = "";
        public bool ForcePDF { get; set; }
        public BelegtransferSettings BelegtransferSettings { get; set; } = new BelegtransferSettings();
        /// <summary>
        /// Set by ValidateConfig; the run-once loop skips configs that are invalid or lack a
        /// FileCabinet.
        /// </summary>
        public bool IsValid { get; set; }
        public List<string> ValidationErrors { get; set; } = new List<string>();
    }

    /// <summary>What a download transfers.</summary>
    public class BelegtransferSettings
    {
        public string DwDocId { get; set; } = "";
        /// <summary>
        /// When the parameter is blank: true for DW2WIN groups, false for the legacy IEF2WIN group.
        /// </summary>
        public bool FirstSectionOnly { get; set; }
        public bool belegtransferKeepAnnotations { get; set; }

        /// <summary>The "layers" parameter, e.g. "1,3".</summary>
        public string belegtransferLayers { get; set; } = "";

        /// <summary>The layers as the list that FileDownload.Layers takes.</summary>
        public List<int> belegtransferLayerList =>
            (belegtransferLayers ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => int.Parse(l.Trim())).ToList();
    }
}
