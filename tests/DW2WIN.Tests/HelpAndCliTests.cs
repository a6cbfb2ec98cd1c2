/*
 * Tests the command line of DW2WIN. The help tests run the built executable through a Stage, while
 * the other tests call CliArgs in-process. Together they cover the forms an option may take, a
 * missing option value, matching a verb under a Turkish culture, and merging the admin's arguments
 * with defaults.
 */
using Xunit;

namespace DW2WIN.Tests
{
    public class HelpAndCliTests
    {
        [Fact]
        public void HelpShowsTheOverviewOneCommandOrTheUnknownCommand()
        {
            using var stage = new Stage();

            // Help with no topic prints the full command list, including each usage line, and
            // exits with 0.
            var overview = stage.Run("help");
            Assert.Equal(0, overview.ExitCode);
            Assert.Contains("Commands:", overview.Output);
            Assert.Contains("DW2WIN status [-k|--check]", overview.Output);

            // A known topic prints only that command's section, so the "Commands:" heading must be
            // absent.
            var init = stage.Run("help", "init");
            Assert.Equal(0, init.ExitCode);
            Assert.Contains("Command: init", init.Output);
            Assert.DoesNotContain("Commands:", init.Output);

            // For an unknown topic only the message is asserted; the exit code is not checked
            // here.
            var bogus = stage.Run("help", "bogus");
            Assert.Contains("Unknown command: bogus", bogus.Output);
        }

        /// <summary>
        /// Each row is one separate argv. The value is given either as the next argument or after
        /// '=', and the long name is matched regardless of case, as "--GROUP=abc" shows.
        /// </summary>
        [Theory]
        [InlineData("-g", "abc")]
        [InlineData("--group", "abc")]
        [InlineData("-g=abc")]
        [InlineData("--GROUP=abc")]
        public void AnOptionIsAcceptedInEveryDocumentedForm(params string[] args)
        {
            ParsedCliArgs parsed = CliArgs.Parse(args);

            // On success Error is the empty string, not null.
            Assert.Equal("", parsed.Error);
            Assert.Equal("abc", parsed.Group);
        }

        [Fact]
        public void AMissingValueIsAnErrorAndDoesNotEatTheNextOption()
        {
            // A trailing "-g" with nothing after it reports the error under both spellings of the
            // option.
            Assert.Equal("-g, --group requires a value", CliArgs.Parse(new[] { "init", "-g" }).Error);

            // "--nopause" right after "-a" is not taken as the archive value, and it is not
            // applied as its own flag either, so Nopause stays false alongside the error.
            ParsedCliArgs parsed = CliArgs.Parse(new[] { "-a", "--nopause" });
            Assert.Equal("-a, --archive requires a value", parsed.Error);
            Assert.False(parsed.Nopause);
        }

        [Fact]
        public void ASetupVerbIsRecognisedInLowerCaseUnderATurkishCulture()
        {
            // Under tr-TR, 'i' upper-cases to a dotted 'İ' and 'I' lower-cases to a dotless 'ı'. A
            // culture-sensitive case change would therefore make "install-task" miss its verb.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try
            {
                Assert.True(CliArgs.IsSetupCommand("install-task"));
            }
            finally
            {
                // Restored in finally so that later tests never run under tr-TR, even if the
                // assertion throws.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MergeWithDefaultsKeepsTheAdminsValueAndAddsWhatIsMissing()
        {
            // The admin's "-S DW2WIN.admin" is kept, and the default "--configurations=..." is
            // dropped as the same setting. The default "--runconfig registry" is added because it
            // is missing. The positional "stray" is not carried over, which gives exactly the
            // asserted four elements.
            string[] merged = CliArgs.MergeWithDefaults(
                new[] { "-S", "DW2WIN.admin" },
                new[] { "--configurations=DW2WIN.image", "--runconfig", "registry", "stray" });

            Assert.Equal(new[] { "-S", "DW2WIN.admin", "--runconfig", "registry" }, merged);
        }
    }
}
