using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace DW2WIN
{
    /// <summary>
    /// Asks taldavan's licence server which modules the customer may use.
    /// </summary>
    static class LicenseCheck
    {
        /// <summary>The licence server's answer: the client's card and the modules its licence string covers.</summary>
        private class LicenseAnswer
        {
            public Client Client { get; set; }
            public List<Module> Modules { get; set; }
        }

        /// <summary>
        /// Module name → licensed. A module is licensed when the licence string has '1' at the
        /// module's index and the expiry date has not passed. A refusing answer licenses nothing;
        /// no answer at all throws <see cref="LicenseServerUnreachableException"/>.
        /// </summary>
        public static async Task<Dictionary<string, bool>> Check(string url, string customer, string organization, string product, string version)
        {
            var licenses = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

            using (var client = new RestClient(new Uri(url)))
            {
                var request = new RestRequest("api/license", Method.Post);
                request.AddHeader("Accept", "application/json");
                request.AddJsonBody(new { customer, organization, product, version });

                var response = await client.ExecuteAsync<LicenseAnswer>(request);
                if (response.StatusCode == 0)
                {
                    throw new LicenseServerUnreachableException(response.ErrorException ?? new Exception(response.ErrorMessage ?? response.ResponseStatus.ToString()));
                }

                Client card = response.Data?.Client;
                if (!response.IsSuccessful || card == null)
                {
                    Tools.WriteLog($"W=>License server refused: {(int)response.StatusCode} {response.StatusDescription}", "W");
                    return licenses;
                }

                bool notExpired = DateTime.TryParse(card.Expirydate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiry)
                                  && expiry.Date >= DateTime.Today;
                string licensestring = card.Licensestring ?? "";
                foreach (Module module in response.Data.Modules ?? new List<Module>())
                {
                    licenses[module.Name] = notExpired && module.Index >= 0 && module.Index < licensestring.Length && licensestring[module.Index] == '1';
                }
            }

            return licenses;
        }

        /// <summary>One line that names each required module as licensed or not.</summary>
        public static string GetLicenseMessage(Dictionary<string, bool> licenses, string[] requiredModules)
        {
            return string.Join(", ", requiredModules.Select(m =>
                m + ": " + (licenses.TryGetValue(m, out bool ok) && ok ? "licensed" : "not licensed")));
        }
    }
}
