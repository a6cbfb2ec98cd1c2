using System.Text.Json;
using Xunit;

namespace DW2WIN.Tests
{
    /// <summary>The export behind the licence: the licence server always refuses, so these tests set Vars.Licenses themselves.</summary>
    public class ExportTests
    {
        /// <summary>
        /// A document with several stamp annotations still counts once, so this shows how many
        /// documents were stamped, not how often.
        /// </summary>
        private static int StampedDocuments(Stage stage)
        {
            using var archive = JsonDocument.Parse(File.ReadAllText(Path.Combine(stage.Archive, "archive.json")));
            return archive.RootElement.GetProperty("documents").EnumerateArray()
                .Count(d => d.TryGetProperty("annotations", out var a) && a.EnumerateArray().Any(x => x.GetProperty("type").GetString() == "StampPlacement"));
        }

        /// <summary>
        /// A document without a STATUSFELD value gives "", which is how an unmarked document looks
        /// here.
        /// </summary>
        private static string Status(Stage stage, int id)
        {
            using var archive = JsonDocument.Parse(File.ReadAllText(Path.Combine(stage.Archive, "archive.json")));
            return archive.RootElement.GetProperty("documents").EnumerateArray().Single(d => d.GetProperty("id").GetInt32() == id)
                .GetProperty("fields").TryGetProperty("STATUSFELD", out var status) ? status.ToString() : "";
        }

        [Fact]
        public void ExportWritesEachMatchingDocumentIntoItsFolderMarksAndStampsItOnce()
        {
            using var stage = new Stage();
            var log = new LogCapture();
            Program.LogIn(stage);
            Program.License("DW2WIN", "Stamps");
            Program.Configure(stage, ("mandant", "MANDANT"), ("exportFilterFileTransfer", "DATEIART,*"), ("stamp", "Exportiert=DATEIART,MANDANT"));

            Program.Export();

            // Each file name gets the document id before its extension: sepa-2026-11.pdf of
            // document 1 becomes sepa-2026-11.1.pdf.
            Assert.Equal(new[] { "M01/SEPADateien/sepa-2026-11.1.pdf", "M01/Sonstiges/rechnung-4711.3.pdf", "M02/CSVDateien/buchungen-2026-11.2.csv" }, Program.Exported(stage));
            Assert.Equal(File.ReadAllText(Path.Combine(stage.Archive, "files", "sepa-2026-11.pdf")), File.ReadAllText(Path.Combine(stage.Export, "M01", "SEPADateien", "sepa-2026-11.1.pdf")));
            Assert.Equal(3, StampedDocuments(stage));

            // Deleting the export folder shows that the second run skips the documents because
            // they are marked in the archive, not because their files still exist.
            Directory.Delete(stage.Export, true);
            Program.Export();

            Assert.Empty(Program.Exported(stage));
            // Found 0, not found 3 and written 0: the marked documents already drop out of the
            // search.
            Assert.True(log.Has("Docs found in Buchhaltung: 0, written: 0"));
        }

        /// <summary>Also: a mapping line picks a folder by its own field's value only, not by another line's type names.</summary>
        [Fact]
        public void DwDocIdExportsJustThatDocumentIntoTheFolderOfItsOwnMappingLine()
        {
            using var stage = new Stage();
            Program.LogIn(stage);
            Program.License("DW2WIN");
            Program.Configure(stage, ("fileTransferMappings", "MANDANT,dw2csv,Mandant"));
            // Only document 2 may be exported, although the other documents match the same search.
            Vars.DwDocId = "2";

            Program.Export();

            Assert.Equal(new[] { "CSVDateien/buchungen-2026-11.2.csv" }, Program.Exported(stage));
        }

        /// <summary>statusUpdate as name plus value; a copy that fails (a full disk) leaves the document unmarked, so the next run exports it.</summary>
        [Fact]
        public void AFailedCopyLeavesTheDocumentUnmarkedAndTheStatusValueIsWrittenToItsField()
        {
            using var stage = new Stage();
            Program.LogIn(stage);
            Program.License("DW2WIN");
            Program.Configure(stage, ("statusUpdate", "STATUSFELD,exportiert"));
            string full = Path.Combine(stage.Export, "SEPADateien", "sepa-2026-11.1.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // A symbolic link to /dev/full makes writing document 1's file fail as on a full disk.
            // This needs ln and /dev/full on the machine running the tests.
            System.Diagnostics.Process.Start("ln", $"-s /dev/full \"{full}\"").WaitForExit();

            Program.Export();

            Assert.Equal("", Status(stage, 1));
            // Once the link is removed, the next run can write document 1.
            File.Delete(full);
            Program.Export();

            Assert.Equal(new[] { "CSVDateien/buchungen-2026-11.2.csv", "SEPADateien/sepa-2026-11.1.pdf" }, Program.Exported(stage));
            Assert.Equal("exportiert", Status(stage, 1));
        }

        [Fact]
        public void TrialModeStopsAfterOneDocumentAndNoStampWithoutItsLicence()
        {
            using var stage = new Stage();
            var log = new LogCapture();
            Program.LogIn(stage);
            Program.License("DW2WIN");
            Program.Configure(stage, ("stamp", "Exportiert=DATEIART"));
            // With Vars.taldavanOK false the run is in trial mode and must stop after the first
            // document.
            Vars.taldavanOK = false;

            Program.Export();

            Assert.Equal(new[] { "SEPADateien/sepa-2026-11.1.pdf" }, Program.Exported(stage));
            Assert.True(log.Has("Trial mode - stopping after 1 document"));
            // A stamp is configured, but only DW2WIN is licensed, not Stamps, so nothing may be
            // stamped.
            Assert.Equal(0, StampedDocuments(stage));
        }

        [Fact]
        public void SelectionPicksConfigsAndAConfigWithoutExportFolderIsInvalid()
        {
            using var stage = new Stage();
            var log = new LogCapture();
            Program.LogIn(stage);
            Program.Configure(stage);
            // The second group is created through the init path. Init is then switched off before
            // the runtime parameters are loaded.
            Vars.init = true;
            Vars.initArgs = new InitArgs { Group = "DW2WIN.other", Archive = "Buchhaltung" };
            IEFSuite.RunInit();
            Vars.init = false;
            IEFSuite.LoadRuntimeFromParameterTable();

            // Sets the list of configuration names and the pattern, then returns the groups that
            // pass the selection filter.
            string[] Selected(string list, string pattern)
            {
                Vars.configurations.Clear();
                foreach (string name in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    Vars.configurations.Add(name);
                Vars.configurationPattern = pattern;
                return IEFSuite.ApplyConfigurationSelectionFilter(Vars.Configs).Select(c => c.Group).ToArray();
            }

            // An empty list and an empty pattern select every configuration.
            Assert.Equal(new[] { "DW2WIN.DEMO", "DW2WIN.OTHER" }, Selected("", ""));
            // The names are matched without regard to case: "dw2win.other" selects DW2WIN.OTHER.
            Assert.Equal(new[] { "DW2WIN.OTHER" }, Selected("dw2win.other", ""));
            // "*" and "?" are wildcards. A pattern starting with "re:" is taken as a regular
            // expression.
            Assert.Equal(new[] { "DW2WIN.DEMO" }, Selected("", "*.d?mo"));
            Assert.Equal(new[] { "DW2WIN.OTHER" }, Selected("", "re:^dw2win\\.o"));
            // The list and the pattern both apply: DW2WIN.demo is listed but does not match
            // *other, so nothing is selected.
            Assert.Empty(Selected("DW2WIN.demo", "*other"));

            var other = Vars.Configs.Single(c => c.Group == "DW2WIN.OTHER");
            Assert.False(other.IsValid);
            Assert.Contains("Missing parm 'exportBasisFolder'", other.ValidationErrors);
            Assert.True(Vars.Configs.Single(c => c.Group == "DW2WIN.DEMO").IsValid);
        }
    }
}
