/*
 * Calls LicenseCheck and CredentialsHelper directly, either against the Taldavan Python server or
 * against an HttpListener whose answer the test writes itself. The tests cover a refused licence,
 * an unreachable server, and how a module's licence follows from its index in the licence string
 * and from the expiry date. They also cover credential lookup with a right and a wrong password,
 * with the server stopped, and with the basic-auth account taken from the settings.
 */
using System.Net;
using System.Text;
using Xunit;

namespace DW2WIN.Tests
{
    public class LicenseAndCredentialsTests
    {
        /// <summary>
        /// The modules GetLicenseMessage reports on, in the order they appear in the message.
        /// </summary>
        private static readonly string[] Required = { "DW2WIN", "Stamps" };

        [Fact]
        public async Task TheLicenceServerRefusesAndAClosedPortIsUnreachable()
        {
            using var stage = new Stage();
            using var taldavan = new Taldavan(stage);

            // The server licenses nothing for "demo", so every entry in the result is false.
            var licenses = await LicenseCheck.Check(taldavan.Url, "demo", "Demo Org", "DW2WIN", "1.0.0");

            Assert.DoesNotContain(licenses, l => l.Value);
            Assert.Equal("DW2WIN: not licensed, Stamps: not licensed", LicenseCheck.GetLicenseMessage(licenses, Required));
            // A freshly freed port has no listener, so the refused connection surfaces as
            // LicenseServerUnreachableException rather than as an all-false result.
            await Assert.ThrowsAsync<LicenseServerUnreachableException>(() =>
                LicenseCheck.Check("http://127.0.0.1:" + Taldavan.FreePort(), "demo", "Demo Org", "DW2WIN", "1.0.0"));
        }

        /// <summary>The licence rule on an answer of the test's own: '1' at the module's index, expiry date not passed.</summary>
        [Fact]
        public async Task AModuleIsLicensedByItsIndexInTheLicenceStringUntilExpiry()
        {
            // The test's own listener lets it choose the exact licence answer.
            int port = Taldavan.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            // The check is started before the context is awaited, because the request only arrives
            // once Check runs. With licence string "01", Stamps at index 0 reads '0' and is not
            // licensed. DW2WIN at index 1 reads '1' and is licensed. Other at index 2 lies past
            // the string's end and is false.
            async Task<Dictionary<string, bool>> CheckWith(string expiry)
            {
                var check = LicenseCheck.Check($"http://127.0.0.1:{port}", "demo", "Demo Org", "DW2WIN", "1.0.0");
                var context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes("{\"client\": {\"customer\": \"demo\", \"expirydate\": \"" + expiry + "\", \"licensestring\": \"01\"}, " +
                                                     "\"modules\": [{\"index\": 0, \"name\": \"Stamps\"}, {\"index\": 1, \"name\": \"DW2WIN\"}, {\"index\": 2, \"name\": \"Other\"}]}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                return await check;
            }

            // An expiry of tomorrow keeps the '1' at DW2WIN's index valid.
            var valid = await CheckWith(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
            Assert.Equal("DW2WIN: licensed, Stamps: not licensed", LicenseCheck.GetLicenseMessage(valid, Required));
            Assert.False(valid["Other"]);

            // An expiry of yesterday turns every module false, including DW2WIN at index 1.
            var expired = await CheckWith(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
            Assert.DoesNotContain(expired, l => l.Value);
        }

        [Fact]
        public async Task CredentialsComeFromTheServerForTheRightPasswordOnly()
        {
            using var stage = new Stage();
            string url;
            // The server is disposed at the end of this block, so the last call meets a closed
            // port.
            using (var taldavan = new Taldavan(stage))
            {
                url = taldavan.Url + "/api/credentials";

                FasResponse right = await CredentialsHelper.GetCredentials(url, "demo", "demo-secret");
                Assert.Equal("OK", right.RC);
                Assert.Equal("dwadmin", right.User);
                Assert.Equal(stage.Url, right.Url);
                Assert.Equal("Demo Org", right.Org);

                FasResponse wrong = await CredentialsHelper.GetCredentials(url, "demo", "guess");
                // A wrong password comes back as an RC message with an empty Password instead of
                // an exception.
                Assert.Equal("Wrong password for customer demo", wrong.RC);
                Assert.Equal("", wrong.Password);
            }

            FasResponse down = await CredentialsHelper.GetCredentials(url, "demo", "demo-secret");
            // An unreachable server also yields an RC text rather than an exception.
            Assert.Contains("contact taldavan", down.RC);
        }

        [Fact]
        public async Task TheCredentialsServerIsAskedWithTheAccountFromTheSettings()
        {
            using var stage = new Stage();
            int port = Taldavan.FreePort();
            // Requiring Basic makes the listener parse the Authorization header into an
            // HttpListenerBasicIdentity.
            using var listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            stage.Settings("{ \"CredentialsUrl\": \"http://127.0.0.1:" + port + "/api/credentials\", \"CredentialsUser\": \"svc\", \"CredentialsPassword\": \"svc-secret\" }");

            // Runs on the thread pool because Stage.Run blocks until the process ends, and the
            // process waits for this listener's reply.
            var run = Task.Run(() => stage.Run("-c", "demo", "-p", "demo-secret", "--nopause"));
            var context = await listener.GetContextAsync();
            var identity = (HttpListenerBasicIdentity)context.User.Identity;
            // The wrong-password reply makes the run end with exit code 1 without logging in
            // anywhere.
            byte[] body = Encoding.UTF8.GetBytes("{\"RC\": \"Wrong password for customer demo\"}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();

            Assert.Equal(1, (await run).ExitCode);
            Assert.Equal(("svc", "svc-secret"), (identity.Name, identity.Password));
        }
    }
}
