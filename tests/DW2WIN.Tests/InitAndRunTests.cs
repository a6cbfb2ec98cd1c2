/*
 * End-to-end tests of init and of a normal run. Each test drives DW2WIN.exe through a Stage with a
 * Taldavan server and then reads the parameter table back in-process through Program.LogIn and
 * Tools.GetIEFParms. They check that init first creates the rows and afterwards only adds missing
 * ones, that the group and archive rules are enforced, and that --force asks for confirmation.
 * They also check that each way of logging in reaches the licence check and exports nothing
 * without a licence.
 */
using Xunit;

namespace DW2WIN.Tests
{
    public class InitAndRunTests
    {
        /// <summary>
        /// Logs in afresh on every call and reloads Vars.iefParms, so the rows returned are what
        /// the child process last wrote to the archive, not values cached from an earlier read.
        /// </summary>
        private static List<IEFParm> Parameters(Stage stage)
        {
            Program.LogIn(stage);
            Tools.GetIEFParms();
            return Vars.iefParms;
        }

        /// <summary>
        /// The group "demo" is stored as "DW2WIN.DEMO" and parameter names are stored upper-cased,
        /// so "statusUpdate" is looked up as "STATUSUPDATE". Single throws if the row is missing or
        /// appears twice.
        /// </summary>
        private static string Value(Stage stage, string parm) => Parameters(stage).Single(p => p.Group == "DW2WIN.DEMO" && p.Parm == parm.ToUpperInvariant()).Value;

        [Fact]
        public void InitCreatesTheParameterDocumentAndAppendsOnlyWhatIsMissing()
        {
            using var stage = new Stage();
            using var taldavan = new Taldavan(stage);
            stage.RegisterLogin();

            // The first init creates the parameter document. It fills GLOBAL EXPORTINTERVAL with
            // "0" and the archive and status field for the group, and writes five
            // FILETRANSFERMAPPINGS rows.
            var first = stage.Run("init", "-g", "demo", "-a", "Buchhaltung", "--nopause");
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("IEF PARAMETER angelegt", first.Output);
            var rows = Parameters(stage);
            Assert.Equal("0", rows.Single(p => p.Group == "GLOBAL" && p.Parm == "EXPORTINTERVAL").Value);
            Assert.Equal("Buchhaltung", Value(stage, "archive"));
            Assert.Equal("statusfeld", Value(stage, "statusUpdate"));
            Assert.Equal(5, rows.Count(p => p.Parm == "FILETRANSFERMAPPINGS"));

            // A second init without a group finds every row already present, so the row count
            // stays the same.
            var again = stage.Run("init", "--nopause");
            Assert.Equal(0, again.ExitCode);
            Assert.Equal(rows.Count, Parameters(stage).Count);

            // --archive needs --group, so this run fails with exit code 1 and writes nothing.
            var archiveWithoutGroup = stage.Run("init", "-a", "Buchhaltung", "--nopause");
            Assert.Equal(1, archiveWithoutGroup.ExitCode);
            Assert.Contains("init: --archive/--force require --group=<group>", archiveWithoutGroup.Output);

            // Legacy group names are refused even when they are given on their own.
            var legacyGroup = stage.Run("init", "-g", "DW2WIN", "--nopause");
            Assert.Equal(1, legacyGroup.ExitCode);
            Assert.Contains("--group must not be DW2WIN / DW2WIN2 / IEF2WIN: DW2WIN", legacyGroup.Output);
        }

        [Fact]
        public void InitForceRewritesTheGroupOnlyWhenConfirmed()
        {
            using var stage = new Stage();
            using var taldavan = new Taldavan(stage);
            stage.RegisterLogin();
            stage.Run("init", "-g", "demo", "-a", "Buchhaltung", "--nopause");
            int count = Parameters(stage).Count;
            // The value is changed first so the test can tell whether --force overwrites it.
            Program.SetParameters(("DW2WIN.DEMO", "exportBasisFolder", "/changed"));

            // Answering "n" to the (y/N) prompt cancels the run and leaves the changed value in
            // place.
            var no = stage.RunWithInput("n\n", "init", "-g", "demo", "-f", "--nopause");
            Assert.Contains("(y/N)", no.Output);
            Assert.Contains("init --force cancelled", no.Output);
            Assert.Equal("/changed", Value(stage, "exportBasisFolder"));

            // "y" resets the group's values to empty. This includes archive, because this run
            // passes no -a. The number of rows stays the same.
            var yes = stage.RunWithInput("y\n", "init", "-g", "demo", "-f", "--nopause");
            Assert.Equal(0, yes.ExitCode);
            Assert.Equal("", Value(stage, "exportBasisFolder"));
            Assert.Equal("", Value(stage, "archive"));
            Assert.Equal(count, Parameters(stage).Count);
        }

        [Fact]
        public void EachCredentialModeLogsInChecksTheLicenceAndExportsNothingWithoutIt()
        {
            using var stage = new Stage();
            using var taldavan = new Taldavan(stage);
            stage.RegisterLogin();
            // This overlay replaces the one Taldavan wrote, so LicenseUrl and CredentialsUrl are
            // repeated here. It also adds the "demo" customer entry that the --runconfig mode logs
            // in with.
            stage.Settings("{ \"LicenseUrl\": \"" + taldavan.Url + "\", \"CredentialsUrl\": \"" + taldavan.Url + "/api/credentials\", " +
                           "\"Customer\": { \"demo\": { \"user\": \"dwadmin\", \"password\": \"dw-secret\", \"url\": \"" + stage.Url + "\", \"org\": \"Demo Org\" } } }");
            stage.Run("init", "-g", "demo", "-a", "Buchhaltung", "--nopause");
            Program.LogIn(stage);
            // Points the export at the stage's folder, so that any file written would show up in
            // Program.Exported.
            Program.SetParameters(("DW2WIN.DEMO", "exportBasisFolder", stage.Export));

            // Three ways to log in: the registry values, the runconfig customer from settings, and
            // customer plus password resolved through the credentials server. Each of them exits
            // with 0 but stops at the missing licence.
            foreach (var args in new[] { new[] { "--nopause" }, new[] { "--runconfig=test", "-c", "demo", "--nopause" }, new[] { "-c", "demo", "-p", "demo-secret", "--nopause" } })
            {
                var run = stage.Run(args);
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("License check at taldavan.example: DW2WIN: not licensed, Stamps: not licensed for customer demo", run.Output);
                Assert.Contains("*** No license for dw2win ***", run.Output);
            }
            Assert.Empty(Program.Exported(stage));

            // A wrong customer password ends the run with exit code 1 before the IEF cabinet is
            // opened.
            var wrongPassword = stage.Run("-c", "demo", "-p", "guess", "--nopause");
            Assert.Equal(1, wrongPassword.ExitCode);
            Assert.DoesNotContain("Accessing : IEF", wrongPassword.Output);

            // Deletes the Mono registry folder of the product key, whose path is lower-cased, so
            // the registry login finds no values.
            Directory.Delete(Path.Combine(stage.Registry, "LocalMachine", "software", "taldavan", "dw2win"), true);
            var withoutProductKey = stage.Run("--nopause");
            Assert.Equal(1, withoutProductKey.ExitCode);
            Assert.Contains("Registry entries not found", withoutProductKey.Output);
        }
    }
}
