// Stand-in for DocuWare's .NET client library (DocuWare.Platform.ServerClient) and the DocuWare
// server behind it: only the types and members that DW2WIN calls, working on a local archive folder.
using System.Text.Json;

namespace DocuWare.Platform.ServerClient
{
    public enum DWFieldType { Text, Numeric, Decimal, Date, DateTime, Keywords, Memo, Table }

    public enum ItemChoiceType { String, AlphaNumeric, Int, Decimal, Date, DateTime, Keywords, Memo, Table }

    public enum DialogExpressionOperation { And, Or }

    public enum FileDownloadType { Auto, PDF }

    public enum DWProductTypes { PlatformService }

    public enum TokenUsage { Single, Multi }

    public class ServiceConnection
    {
        internal Archive Archive;
        internal string UserName;

        public Organization[] Organizations { get; private set; }

        private ServiceConnection(Archive archive, string userName, string organization)
        {
            var data = archive.Read();
            if (!string.IsNullOrEmpty(organization) && !organization.Equals(data.Organization.Name, StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Organization '{organization}' not found");
            Archive = archive;
            UserName = userName;
            Organizations = new[] { new Organization(this, data.Organization) };
        }

        private static UserData CheckUser(ArchiveData data, string userName, string password)
        {
            var user = data.Users.FirstOrDefault(u => u.Name.Equals(userName, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != password)
                throw new Exception("Invalid user credentials. Please provide a valid user name and password.");
            return user;
        }

        public static ServiceConnection Create(Uri serviceUri, string userName, string password, string organization = null)
        {
            var archive = Archive.Open(serviceUri);
            var user = CheckUser(archive.Read(), userName, password);
            return new ServiceConnection(archive, user.Name, organization);
        }

        public static ServiceConnection Create(Uri serviceUri, string token)
        {
            var archive = Archive.Open(serviceUri);
            if (!archive.Read().Tokens.TryGetValue(token ?? "", out var login) || login.Expires < DateTime.Now)
                throw new Exception("Invalid user credentials. The login token is unknown or expired.");
            return new ServiceConnection(archive, login.User, null);
        }

        public static Task<ServiceConnection> CreateTrustedAsync(Uri serviceUri, string impersonatedUser, string trustedUser, string password, string organization = null)
        {
            return Task.Run(() =>
            {
                var archive = Archive.Open(serviceUri);
                var data = archive.Read();
                if (!CheckUser(data, trustedUser, password).Trusted)
                    throw new Exception($"User '{trustedUser}' is not a trusted user");
                var user = data.Users.FirstOrDefault(u => u.Name.Equals(impersonatedUser, StringComparison.OrdinalIgnoreCase))
                    ?? throw new Exception("Invalid user credentials. Unknown user " + impersonatedUser);
                return new ServiceConnection(archive, user.Name, organization);
            });
        }

        public void Disconnect()
        {
            // In this stub Disconnect only empties Organizations. Objects taken earlier, such as
            // PlatformClient.org, can still read and write the archive, whereas the library ends
            // the server session.
            Organizations = new Organization[0];
        }
    }

    public class TokenDescription
    {
        public List<DWProductTypes> TargetProducts { get; set; }
        public TokenUsage Usage { get; set; }
        public string Lifetime { get; set; }
    }

    public class Organization
    {
        private readonly ServiceConnection connection;

        internal Organization(ServiceConnection connection, OrganizationData data)
        {
            this.connection = connection;
            Name = data.Name;
            Guid = data.Guid;
        }

        public string Name { get; }
        public string Guid { get; }

        public FileCabinets GetFileCabinetsFromFilecabinetsRelation()
        {
            var data = connection.Archive.Read();
            // Every cabinet in the archive is returned, whatever the logged-in user's rights. The
            // DocuWare server lists only the cabinets that user may access.
            return new FileCabinets { FileCabinet = data.FileCabinets.Select(c => new FileCabinet(connection.Archive, c)).ToList() };
        }

        public string PostToLoginTokenRelationForString(TokenDescription description)
        {
            // TargetProducts and Usage are ignored here, so a Single token stays usable any number
            // of times until it expires. The server accepts a single-use token only once.
            string token = System.Guid.NewGuid().ToString("N");
            TimeSpan lifetime = TimeSpan.Parse(description.Lifetime);
            connection.Archive.Change(data => data.Tokens[token] = new TokenData { User = connection.UserName, Expires = DateTime.Now + lifetime });
            return token;
        }
    }

    public class FileCabinets
    {
        public List<FileCabinet> FileCabinet { get; set; }
    }

    public class FileCabinetField
    {
        public string DBFieldName { get; set; }
        public DWFieldType DWFieldType { get; set; }
        public int Precision { get; set; }
        public List<FileCabinetField> TableFieldColumns { get; set; }

        internal FileCabinetField(FieldData data)
        {
            DBFieldName = data.Name.ToUpperInvariant();
            DWFieldType = data.Type;
            Precision = data.Precision;
            TableFieldColumns = data.Columns.Select(c => new FileCabinetField(c)).ToList();
        }
    }

    public class FileCabinet
    {
        private readonly Archive archive;

        internal FileCabinet(Archive archive, CabinetData data)
        {
            this.archive = archive;
            Id = data.Id;
            Name = data.Name;
            IsBasket = data.IsBasket;
            Fields = data.Fields.Select(f => new FileCabinetField(f)).ToList();
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsBasket { get; }
        public List<FileCabinetField> Fields { get; }

        public FileCabinet GetFileCabinetFromSelfRelation()
        {
            return new FileCabinet(archive, archive.Cabinet(archive.Read(), Id));
        }

        public DialogInfos GetDialogInfosFromSearchesRelation()
        {
            return new DialogInfos { Dialog = new List<DialogInfo> { new DialogInfo(new DialogQuery(archive, Id)) } };
        }

        public Stamps GetStampsFromStampsRelation()
        {
            var stamps = archive.Cabinet(archive.Read(), Id).Stamps;
            return new Stamps
            {
                Stamp = stamps.Select(s => new Stamp
                {
                    Id = s.Id,
                    DisplayName = s.Name,
                    FormField = s.FormFields.Select(f => new StampFormField { Label = f }).ToList()
                }).ToList()
            };
        }

        public Document UploadDocument(Document document)
        {
            return UploadDocument(document, null);
        }

        public Document UploadDocument(Document document, FileInfo file)
        {
            int id = archive.Change(data =>
            {
                var cabinet = archive.Cabinet(data, Id);
                var stored = new DocumentData { Id = data.Documents.Select(d => d.Id).DefaultIfEmpty(0).Max() + 1, Cabinet = Id };
                DocumentValues.Write(cabinet, stored, document.Fields ?? new List<DocumentIndexField>());
                if (file != null)
                {
                    string name = Path.Combine("files", stored.Id + "_" + file.Name);
                    Directory.CreateDirectory(Path.Combine(archive.Folder, "files"));
                    File.Copy(file.FullName, Path.Combine(archive.Folder, name));
                    stored.Sections.Add(new SectionData { ContentType = DocumentValues.ContentTypeOf(file.Name), File = name });
                }
                data.Documents.Add(stored);
                return stored.Id;
            });
            return new Document(archive, id);
        }
    }

    public class DialogInfos
    {
        public List<DialogInfo> Dialog { get; set; }
    }

    /// <summary>Every cabinet of the stand-in has one search dialog, its default one.</summary>
    public class DialogInfo
    {
        private readonly DialogQuery query;

        internal DialogInfo(DialogQuery query)
        {
            this.query = query;
        }

        public bool IsDefault => true;

        public Dialog GetDialogFromSelfRelation()
        {
            return new Dialog { Query = query };
        }
    }

    public class Dialog
    {
        public DialogQuery Query { get; internal set; }
    }

    public class DialogQuery
    {
        internal const int PageSize = 100;
        private readonly Archive archive;
        private readonly string cabinetId;

        internal DialogQuery(Archive archive, string cabinetId)
        {
            this.archive = archive;
            this.cabinetId = cabinetId;
        }

        public DocumentsQueryResult PostToDialogExpressionRelationForDocumentsQueryResult(DialogExpression expression)
        {
            var data = archive.Read();
            var cabinet = archive.Cabinet(data, cabinetId);
            var hits = data.Documents
                .Where(d => d.Cabinet == cabinetId)
                .Where(d => expression.Operation == DialogExpressionOperation.Or
                    ? expression.Condition.Any(c => DocumentValues.Matches(cabinet, d, c))
                    : expression.Condition.All(c => DocumentValues.Matches(cabinet, d, c)))
                .OrderBy(d => d.Id)
                .Select(d => d.Id)
                .Take(expression.Count > 0 ? expression.Count : int.MaxValue)
                .ToList();
            return new DocumentsQueryResult(archive, hits, 0);
        }
    }

    public class DocumentsQueryResult
    {
        private readonly Archive archive;
        private readonly List<int> hits;
        private readonly int start;

        internal DocumentsQueryResult(Archive archive, List<int> hits, int start)
        {
            this.archive = archive;
            this.hits = hits;
            this.start = start;
            Items = hits.Skip(start).Take(DialogQuery.PageSize).Select(id => new Document(archive, id)).ToList();
            NextRelationLink = start + DialogQuery.PageSize < hits.Count ? "?start=" + (start + DialogQuery.PageSize) : null;
        }

        public List<Document> Items { get; }
        public string NextRelationLink { get; }

        public DocumentsQueryResult GetDocumentsQueryResultFromNextRelation()
        {
            return new DocumentsQueryResult(archive, hits, start + DialogQuery.PageSize);
        }
    }

    public class DialogExpression
    {
        public DialogExpressionOperation Operation { get; set; }
        public List<DialogExpressionCondition> Condition { get; set; }
        public int Count { get; set; }
    }

    public class DialogExpressionCondition
    {
        public string DBName { get; set; }
        public List<string> Value { get; set; }

        public static DialogExpressionCondition Create(string dbFieldName, string value)
        {
            return new DialogExpressionCondition { DBName = dbFieldName, Value = new List<string> { value } };
        }

        public static DialogExpressionCondition Create(string dbFieldName, string from, string to)
        {
            return new DialogExpressionCondition { DBName = dbFieldName, Value = new List<string> { from, to } };
        }
    }

    public class DocumentIndexFieldKeywords
    {
        public List<string> Keyword { get; set; } = new List<string>();
    }

    public class DocumentIndexFieldTable
    {
        public List<DocumentIndexFieldTableRow> Row { get; set; } = new List<DocumentIndexFieldTableRow>();
    }

    public class DocumentIndexFieldTableRow
    {
        public List<DocumentIndexField> ColumnValue { get; set; } = new List<DocumentIndexField>();
    }

    public class DocumentIndexFieldValue
    {
        public ItemChoiceType ItemElementName { get; set; }
        public object Item { get; set; }
    }

    public class DocumentIndexField
    {
        public string FieldName { get; set; }
        public string FieldLabel { get; set; }
        public ItemChoiceType ItemElementName { get; set; }
        public object Item { get; set; }
        public bool IsNull => Item == null;

        public static DocumentIndexField Create(string fieldName, string value)
        {
            return new DocumentIndexField { FieldName = fieldName, ItemElementName = ItemChoiceType.String, Item = value };
        }

        public static DocumentIndexField Create(string fieldName, DocumentIndexFieldKeywords value)
        {
            return new DocumentIndexField { FieldName = fieldName, ItemElementName = ItemChoiceType.Keywords, Item = value };
        }
    }

    public class DocumentIndexFields
    {
        public List<DocumentIndexField> Field { get; set; }
    }

    public class Sections
    {
        public List<Section> Section { get; set; }
    }

    public class Document
    {
        private readonly Archive archive;

        public Document()
        {
        }

        internal Document(Archive archive, int id)
        {
            this.archive = archive;
            var data = archive.Read();
            var stored = archive.DocumentData(data, id);
            Id = id;
            Fields = DocumentValues.Read(archive.Cabinet(data, stored.Cabinet), stored);
            Sections = stored.Sections.Select((s, i) => new Section(archive, id, i)).ToList();
            TotalPages = stored.Sections.Count;
            FileDownloadRelationLink = "documents/" + id + "/FileDownload";
        }

        public int Id { get; set; }
        public List<DocumentIndexField> Fields { get; set; }
        public List<Section> Sections { get; set; } = new List<Section>();
        public int TotalPages { get; set; }
        public string FileDownloadRelationLink { get; set; }

        private Archive Linked => archive ?? throw new InvalidOperationException("The document has no self relation");

        public Document GetDocumentFromSelfRelation()
        {
            return new Document(Linked, Id);
        }

        public Sections GetSectionsFromSectionsRelation()
        {
            return new Sections { Section = GetDocumentFromSelfRelation().Sections };
        }

        public DocumentIndexFields PutToFieldsRelationForDocumentIndexFields(DocumentIndexFields fields)
        {
            Linked.Change(data =>
            {
                var stored = archive.DocumentData(data, Id);
                DocumentValues.Write(archive.Cabinet(data, stored.Cabinet), stored, fields.Field);
                return stored;
            });
            return new DocumentIndexFields { Field = GetDocumentFromSelfRelation().Fields };
        }

        /// <summary>
        /// The FileDownload argument is ignored. TargetFileType PDF and KeepAnnotations change
        /// nothing: one section comes back as its stored file, and several come back as a zip. The
        /// server converts to PDF when asked.
        /// </summary>
        public Task<global::DocuWare.Services.Http.DeserializedHttpResponse<Stream>> PostToFileDownloadRelationForStreamAsync(FileDownload download)
        {
            var stored = archive.DocumentData(Linked.Read(), Id);
            if (stored.Sections.Count == 1)
                return Task.FromResult(DocumentValues.Download(archive, stored.Sections[0]));
            return Task.FromResult(DocumentValues.Zip(archive, stored));
        }

        public DocumentAnnotations PostToAnnotationRelationForDocumentAnnotations(DocumentAnnotationsPlacement placement)
        {
            Linked.Change(data =>
            {
                var stored = archive.DocumentData(data, Id);
                var cabinet = archive.Cabinet(data, stored.Cabinet);
                foreach (var section in placement.Annotations)
                {
                    if (section.SectionNumber >= stored.Sections.Count)
                        throw new Exception($"Document {Id} has no section {section.SectionNumber}");
                    foreach (var item in section.AnnotationsPlacement.Items)
                    {
                        if (item is StampPlacement stamp && !cabinet.Stamps.Any(s => s.Id == stamp.StampId))
                            throw new Exception("Stamp not found: " + stamp.StampId);
                        stored.Annotations.Add(JsonSerializer.SerializeToElement(new
                        {
                            section = section.SectionNumber,
                            page = section.PageNumber,
                            type = item.GetType().Name,
                            item = JsonSerializer.SerializeToElement(item, item.GetType(), Archive.Json)
                        }, Archive.Json));
                    }
                }
                return stored;
            });
            // Returns an empty DocumentAnnotations. The server answers with the annotations it
            // placed.
            return new DocumentAnnotations();
        }
    }

    public class Section
    {
        private readonly Archive archive;
        private readonly int documentId;
        private readonly int index;

        internal Section(Archive archive, int documentId, int index)
        {
            this.archive = archive;
            this.documentId = documentId;
            this.index = index;
            ContentType = archive.DocumentData(archive.Read(), documentId).Sections[index].ContentType;
            FileDownloadRelationLink = $"documents/{documentId}/sections/{index}/FileDownload";
            Pages = new Pages { Page = new List<Page> { new Page(this) } };
        }

        public string ContentType { get; }
        public string FileDownloadRelationLink { get; }
        public Pages Pages { get; }

        public Section GetSectionFromSelfRelation()
        {
            return new Section(archive, documentId, index);
        }

        public Task<global::DocuWare.Services.Http.DeserializedHttpResponse<Stream>> PostToFileDownloadRelationForStreamAsync(FileDownload download)
        {
            var stored = archive.DocumentData(archive.Read(), documentId);
            return Task.FromResult(DocumentValues.Download(archive, stored.Sections[index]));
        }
    }

    /// <summary>The stand-in keeps each section as one file, so each section has one page.</summary>
    public class Pages
    {
        public List<Page> Page { get; set; }

        /// <summary>
        /// Returns the same block again. In the library this call fetches the next block of pages
        /// from the server.
        /// </summary>
        public Pages GetPagesFromNextBlockRelation()
        {
            return this;
        }
    }

    public class Page
    {
        private readonly Section section;

        internal Page(Section section)
        {
            this.section = section;
        }

        public Page GetPageFromSelfRelation()
        {
            return section.GetSectionFromSelfRelation().Pages.Page[0];
        }
    }

    public class FileDownload
    {
        public FileDownloadType TargetFileType { get; set; }
        public bool KeepAnnotations { get; set; }
        public List<int> Layers { get; set; }
    }

    public class Stamps
    {
        public List<Stamp> Stamp { get; set; }
    }

    public class Stamp
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public List<StampFormField> FormField { get; set; }
    }

    public class StampFormField
    {
        public string Label { get; set; }
    }
}
