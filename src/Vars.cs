using DocuWare.Platform.ServerClient;
using Quartz;
using System.Diagnostics;

namespace DW2WIN
{
    /// <summary>
    /// Program-wide state: settings read at start, the DocuWare connection and the run's options.
    /// </summary>
    public static class Vars
    {
        // start and configuration
        public static string Imagepath = "";
        public static RunConfig runconfig = new RunConfig();
        public static bool init;
        public static InitArgs initArgs = new InitArgs();
        /// <summary>
        /// Names that differ only in letter case count as one entry, so adding such a duplicate
        /// leaves the set unchanged.
        /// </summary>
        public static HashSet<string> configurations = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        public static string configurationPattern = "";
        public static string DwDocId = "";
        public static bool suppressProcessExit;
        public static string CredentialsUrl = "https://services2.taldavan.example/api/credentials";
        public static string CredentialsUser = "";
        public static string CredentialsPassword = "";

        // licence
        public static List<KeyValuePair<string, string>> Licenses = new List<KeyValuePair<string, string>>();
        public static bool taldavanOK;

        // DocuWare login and connection
        public static string customer = "";
        public static string organizationName = "";
        public static string organizationID = "";
        public static string DocuWareServerUrl = "";
        public static string impersonatedUserName = "";
        public static string Token = "";
        /// <summary>
        /// These references stay null until assigned elsewhere.
        /// </summary>
        public static global::DocuWare.WebIntegration.UserCredentials DWUserCredentials;
        public static DocuWare.PlatformClient platformClient;
        public static FileCabinet fileCabinet;
        public static string cabinetGuid = "";
        public static string passphrase = "";
        /// <summary>
        /// Starts running when the class is first initialised, so its first reading counts from
        /// then, not from any DocuWare call.
        /// </summary>
        public static Stopwatch DWchrono = Stopwatch.StartNew();
        public static int DWThrottleInterval;

        // parameter document
        public static string iefArchive = "IEF";
        public static string iefArchiveEntryfield = "";
        public static string iefArchiveDescriptionfield = "";
        public static string Parameter = "PARAMETER";
        public static string IEFDATEINAME = "";
        public static List<IEFParm> iefParms = new List<IEFParm>();
        public static List<DW2WINConfig> Configs = new List<DW2WINConfig>();

        // scheduling
        public static string exportinterval = "0";
        public static string scheduledExportInterval = "";
        public static IScheduler scheduler;

        // export run
        public static bool noupdate;
        public static bool runonce;
        public static string key = "";
        public static bool stamp;
        public static List<string> stamps = new List<string>();
        public static string stampToUse = "";
        public static string dbLanguage = "de-DE";
        public static string locLanguage = "de-DE";
        public static string donefolder = "";
        public static List<string> UploadFileList = new List<string>();

        // logging
        public static bool trace;
        public static bool tracekey;
        public static bool ErrorWritten;
        public static string logdir = "";
        public static string logFile = "";
        public static string logFileRoot = "";
        public static bool seqActive;
        /// <summary>
        /// Unlike most text fields here, these two start as null rather than empty.
        /// </summary>
        public static string seqServer;
        public static string seqApiKey;

        // e-mail
        public static bool email;
        public static string emailSubject = "DW2WIN";
        public static string emailBody = "";
        public static string emailSender = "";
        public static string emailReceiver = "";
        public static string emailLogo = "";
        public static string smtpHost = "";
        /// <summary>
        /// Defaults to the standard SMTP port 25, with SSL off.
        /// </summary>
        public static int smtpPort = 25;
        public static bool smtpEnableSsl;
        public static string smtpUser = "";
        public static string smtpPassword = "";
    }
}
