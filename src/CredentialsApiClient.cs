/*
 * Fetches a credentials record from a remote HTTP service with RestSharp. The constructor fixes
 * the client's base to the scheme, host and port of a URL. GetCredentialsAsync posts to that URL's
 * path with basic authentication from Vars and a JSON body of customer, password and url. Any
 * failure comes back as a FasResponse holding only an RC text.
 */
using RestSharp;
using System;
using System.Threading.Tasks;

namespace DW2WIN
{
    class CredentialsApiClient : IDisposable
    {
        private readonly RestClient _client;
        private static string Username => Vars.CredentialsUser;
        private static string Password => Vars.CredentialsPassword;

        public CredentialsApiClient(string requestUrl)
        {
            var baseUrl = new Uri(requestUrl);
            _client = new RestClient(baseUrl.GetLeftPart(UriPartial.Authority));
        }

        public async Task<FasResponse> GetCredentialsAsync(string url, string customer, string password)
        {
            var uri = new Uri(url);
            // The leading slash is trimmed so the path is appended to the base; a query string in
            // url is not carried over.
            var request = new RestRequest(uri.AbsolutePath.TrimStart('/'), Method.Post);

            request.AddHeader("Accept", "application/json");
            request.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(Username, Password);

            request.AddJsonBody(new
            {
                customer,
                password,
                url
            });

            var response = await _client.ExecutePostAsync<FasResponse>(request);

            // A success status whose body does not deserialize still takes the error branch.
            if (response.IsSuccessful && response.Data != null)
            {
                return response.Data;
            }

            return new FasResponse
            {
                RC = "Call not successfull, contact taldavan" + response.StatusDescription
            };
        }

        public void Dispose()
        {
            _client?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
