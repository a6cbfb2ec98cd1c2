/*
 * Wraps one DocuWare ServiceConnection. Each constructor logs in by token, by user and password,
 * or as a trusted user acting for another user, and keeps the connection's first organization in
 * org. Every other call goes through org. Callers list or find file cabinets, run a cabinet's
 * default search across result pages, change index values and create multi-use login tokens, and
 * they call CloseConnection when done. DownloadResponseExtensions picks a file name for a
 * downloaded stream.
 */
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;

namespace DW2WIN.DocuWare
{
    /// <summary>
    /// DW2WIN's access to DocuWare: one logged-in connection to the organization and the calls the program makes through it.
    /// </summary>
    public class PlatformClient
    {
        /// <summary>
        /// Kept only so that CloseConnection can disconnect it; all queries go through org.
        /// </summary>
        private readonly ServiceConnection connection;

        /// <summary>The organization logged in to.</summary>
        public Organization org;

        public PlatformClient(string serverUrl, string token)
        {
            connection = ServiceConnection.Create(ServiceUri(serverUrl), token);
            // Only the first organization is used; a connection with none throws here.
            org = connection.Organizations[0];
        }

        public PlatformClient(string serverUrl, string organizationName, string userName, string password)
        {
            connection = ServiceConnection.Create(ServiceUri(serverUrl), userName, password, organizationName);
            org = connection.Organizations[0];
        }

        /// <summary>Trusted-user login: <paramref name="userName"/> logs in and acts as <paramref name="impersonatedUserName"/>.</summary>
        public PlatformClient(string serverUrl, string organizationName, string userName, string password, string impersonatedUserName)
        {
            // The asynchronous trusted login is waited on synchronously so the constructor can
            // assign the fields. GetResult rethrows the original exception rather than an
            // AggregateException.
            connection = ServiceConnection.CreateTrustedAsync(ServiceUri(serverUrl), impersonatedUserName, userName, password, organizationName).GetAwaiter().GetResult();
            org = connection.Organizations[0];
        }

        private static Uri ServiceUri(string serverUrl)
        {
            // Trailing slashes are trimmed first, so "server/" and "server" both become
            // "server/DocuWare/Platform".
            return new Uri(serverUrl.TrimEnd('/') + "/DocuWare/Platform");
        }

        public string GetMultiusageToken(TimeSpan lifetime)
        {
            // The lifetime is sent in TimeSpan's default format; one hour becomes "01:00:00" and
            // two days "2.00:00:00".
            return org.PostToLoginTokenRelationForString(new TokenDescription
            {
                TargetProducts = new List<DWProductTypes> { DWProductTypes.PlatformService },
                Usage = TokenUsage.Multi,
                Lifetime = lifetime.ToString()
            });
        }

        public void CloseConnection()
        {
            connection.Disconnect();
        }

        public List<FileCabinet> GetAllFileCabinetsUserHasAccessTo()
        {
            // Document trays (IsBasket) are left out.
            return org.GetFileCabinetsFromFilecabinetsRelation().FileCabinet.Where(fc => !fc.IsBasket).ToList();
        }

        /// <summary>The file cabinet of that name in any case, or null.</summary>
        public FileCabinet GetFileCabinet(string name)
        {
            // When several cabinets share the name, the first one listed wins.
            return GetAllFileCabinetsUserHasAccessTo().FirstOrDefault(fc => fc.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The hits of the default search dialog of a file cabinet or document tray, all result pages, at most query.Count.</summary>
        public List<Document> GetAllDocumentsByQuery(string fileCabinetName, bool isDocumentTray, DialogExpression query)
        {
            // IsBasket must equal isDocumentTray, so a tray and a cabinet with the same name are
            // told apart.
            FileCabinet fileCabinet = org.GetFileCabinetsFromFilecabinetsRelation().FileCabinet
                .FirstOrDefault(fc => fc.IsBasket == isDocumentTray && fc.Name.Equals(fileCabinetName, StringComparison.OrdinalIgnoreCase));
            DialogInfo dialogInfo = fileCabinet.GetDialogInfosFromSearchesRelation().Dialog.FirstOrDefault(d => d.IsDefault);
            Dialog dialog = dialogInfo.GetDialogFromSelfRelation();

            DocumentsQueryResult result = dialog.Query.PostToDialogExpressionRelationForDocumentsQueryResult(query);
            var documents = new List<Document>(result.Items);
            // Pages are fetched until the server gives no next link or query.Count hits are
            // collected. With Count 250 and pages of 100, three pages are read and Take trims the
            // 300 hits to 250. A Count of 0 or less skips the loop, and Take then returns an empty
            // list.
            while (result.NextRelationLink != null && documents.Count < query.Count)
            {
                result = result.GetDocumentsQueryResultFromNextRelation();
                documents.AddRange(result.Items);
            }

            return documents.Take(query.Count).ToList();
        }

        public DocumentIndexFields ChangeIndexValues(Document document, List<DocumentIndexField> indexValues)
        {
            // Sends the given fields as one PUT and returns the fields from the answer.
            return document.PutToFieldsRelationForDocumentIndexFields(new DocumentIndexFields { Field = indexValues });
        }
    }

    public static class DownloadResponseExtensions
    {
        /// <summary>The file name from Content-Disposition (FileNameStar, else FileName, without quotes), else a fallback.</summary>
        public static string GetFileNameSafe(this DeserializedHttpResponse<Stream> response)
        {
            // A response without content headers or a Content-Disposition header leaves
            // disposition null and falls through to the fallback.
            var disposition = response.ContentHeaders?.ContentDisposition;
            string name = disposition?.FileNameStar;
            if (string.IsNullOrWhiteSpace(name))
                name = disposition?.FileName;
            // Whitespace is trimmed before the quotes, so " \"a.pdf\" " becomes a.pdf.
            name = (name ?? "").Trim().Trim('"');
            return string.IsNullOrWhiteSpace(name) ? "download" : name;
        }
    }
}
