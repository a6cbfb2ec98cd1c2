/*
 * Wraps the credentials lookup so callers never see an exception: each call creates and disposes
 * its own CredentialsApiClient, and any failure is printed to the console and returned as a
 * FasResponse whose RC holds the message.
 */
using System;
using System.Threading.Tasks;

namespace DW2WIN
{
    static class CredentialsHelper
    {
        public static async Task<FasResponse> GetCredentials(string url, string customer, string password)
        {
            var fasResponse = new FasResponse { };
            try
            {
                // An invalid url already throws in the Uri constructor here and is handled by the
                // same catch.
                using (var client = new CredentialsApiClient(url))
                {
                    return await client.GetCredentialsAsync(url, customer, password);
                }
            }
            catch (Exception e)
            {
                fasResponse.RC = "Error , contact taldavan: " + e.Message;
                Console.WriteLine("W=>Generic error getcredentials: {0}", e.Message);
                Console.WriteLine("Could not reach taldavan server, running in trial mode");
                Console.WriteLine("Please contact info@taldavan.example");
                return fasResponse;
            }
        }
    }
}
