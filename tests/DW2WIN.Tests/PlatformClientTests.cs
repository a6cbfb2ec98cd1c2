/*
 * Tests DW2WIN's PlatformClient in-process against the archive copied into a Stage. The tests
 * cover a failed login, finding a cabinet by name, and dialog queries with OR, EMPTY(), '?'
 * wildcards and field names in any case. They also cover index changes that a second client,
 * logged in with a multi-use token, can see.
 */
using DocuWare.Platform.ServerClient;
using DW2WIN.DocuWare;
using Xunit;

namespace DW2WIN.Tests
{
    public class PlatformClientTests
    {
        /// <summary>
        /// Builds an AND of a single condition, capped at 100 results, in the cabinet named
        /// "buchhaltung" in lower case. It returns the document ids in the order the query gives
        /// them.
        /// </summary>
        private static List<int> Find(PlatformClient client, string field, string value)
        {
            var query = new DialogExpression
            {
                Operation = DialogExpressionOperation.And,
                Condition = new List<DialogExpressionCondition> { DialogExpressionCondition.Create(field, value) },
                Count = 100
            };
            return client.GetAllDocumentsByQuery("buchhaltung", false, query).Select(d => d.Id).ToList();
        }

        [Fact]
        public void AWrongPasswordFailsWithInvalidUserCredentials()
        {
            using var stage = new Stage();

            // ThrowsAny is used because only the message is checked, not the exception type.
            var error = Assert.ThrowsAny<Exception>(() => new PlatformClient(stage.Url, "Demo Org", "dwadmin", "wrong"));

            Assert.Contains("Invalid user credentials", error.Message);
        }

        [Fact]
        public void GetFileCabinetFindsACabinetInAnyCaseAndNullForAnUnknownOne()
        {
            using var stage = new Stage();
            var client = new PlatformClient(stage.Url, "Demo Org", "dwadmin", "dw-secret");

            // The lookup ignores case but returns the cabinet under its stored spelling. An
            // unknown name yields null rather than an exception.
            Assert.Equal("Buchhaltung", client.GetFileCabinet("BUCHHALTUNG").Name);
            Assert.Null(client.GetFileCabinet("Rechnungen"));
        }

        [Fact]
        public void GetAllDocumentsByQueryReturnsExactlyTheMatchingDocuments()
        {
            using var stage = new Stage();
            var client = new PlatformClient(stage.Url, "Demo Org", "dwadmin", "dw-secret");
            // Fetches document 2 by DWDOCID and marks it "exported", so that the status queries
            // below return different sets. With Count 1, indexing [0] throws if nothing matches.
            var second = client.GetAllDocumentsByQuery("Buchhaltung", false, new DialogExpression
            {
                Condition = new List<DialogExpressionCondition> { DialogExpressionCondition.Create("DWDOCID", "2") },
                Count = 1
            })[0];
            client.ChangeIndexValues(second, new List<DocumentIndexField> { DocumentIndexField.Create("statusfeld", "exported") });

            // Two wildcard patterns joined by OR and written in different cases match documents 1
            // and 2.
            Assert.Equal(new[] { 1, 2 }, Find(client, "DATEIART", "DW2SEPA* OR dw2csv*"));
            // Document 2 now holds "exported", so EMPTY() OR "nothing" leaves documents 1 and 3.
            Assert.Equal(new[] { 1, 3 }, Find(client, "STATUSFELD", "EMPTY() OR nothing"));
            // "EXPORTED" matches the stored "exported", so together with the empty ones all three
            // documents are returned.
            Assert.Equal(new[] { 1, 2, 3 }, Find(client, "statusfeld", "EMPTY() OR EXPORTED"));
            // '?' stands for exactly one character.
            Assert.Equal(new[] { 1 }, Find(client, "SCHLAGWORTE", "nov?mber"));
        }

        [Fact]
        public void ChangedIndexValuesAreSeenByAClientLoggedInWithTheToken()
        {
            using var stage = new Stage();
            var client = new PlatformClient(stage.Url, "Demo Org", "dwadmin", "dw-secret");
            // The token is taken before the connection is closed, so the later client can log in
            // without a password.
            string token = client.GetMultiusageToken(TimeSpan.FromMinutes(5));
            Document document = Tools.FindWithKey(client, client.GetFileCabinet("Buchhaltung"), "DWDOCID", "3")[0].GetDocumentFromSelfRelation();

            client.ChangeIndexValues(document, new List<DocumentIndexField>
            {
                DocumentIndexField.Create("MANDANT", "M09"),
                DocumentIndexField.Create("SCHLAGWORTE", new DocumentIndexFieldKeywords { Keyword = new List<string> { "a", "b" } })
            });
            // Closing the first client first proves the changes were stored in the archive, not
            // merely held by that client.
            client.CloseConnection();

            var later = new PlatformClient(stage.Url, token);
            Document seen = Tools.FindWithKey(later, later.GetFileCabinet("Buchhaltung"), "MANDANT", "M09").Single().GetDocumentFromSelfRelation();
            Assert.Equal(3, seen.Id);
            Assert.Equal(new[] { "a", "b" }, ((DocumentIndexFieldKeywords)seen.Fields.First(f => f.FieldName == "SCHLAGWORTE").Item).Keyword);
            // Both clients end up in the same organization.
            Assert.Equal(later.org.Guid, client.org.Guid);
        }
    }
}
