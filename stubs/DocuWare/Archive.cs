// Stand-in for the DocuWare server: one local archive folder, named by a file: URL, that holds
// archive.json (organization, users, file cabinets, documents, login tokens) and the content files.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DocuWare.Platform.ServerClient
{
    internal class ArchiveData
    {
        public OrganizationData Organization { get; set; } = new OrganizationData();
        public List<UserData> Users { get; set; } = new List<UserData>();
        public List<CabinetData> FileCabinets { get; set; } = new List<CabinetData>();
        public List<DocumentData> Documents { get; set; } = new List<DocumentData>();
        public Dictionary<string, TokenData> Tokens { get; set; } = new Dictionary<string, TokenData>();
    }

    internal class OrganizationData
    {
        public string Name { get; set; } = "";
        public string Guid { get; set; } = "";
    }

    internal class UserData
    {
        public string Name { get; set; } = "";
        public string Password { get; set; } = "";
        public bool Trusted { get; set; }
    }

    internal class TokenData
    {
        public string User { get; set; } = "";
        public DateTime Expires { get; set; }
    }

    internal class CabinetData
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsBasket { get; set; }
        public List<FieldData> Fields { get; set; } = new List<FieldData>();
        public List<StampData> Stamps { get; set; } = new List<StampData>();
    }

    internal class FieldData
    {
        public string Name { get; set; } = "";
        public DWFieldType Type { get; set; } = DWFieldType.Text;
        public int Precision { get; set; }
        public List<FieldData> Columns { get; set; } = new List<FieldData>();
    }

    internal class StampData
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> FormFields { get; set; } = new List<string>();
    }

    internal class DocumentData
    {
        public int Id { get; set; }
        public string Cabinet { get; set; } = "";
        public Dictionary<string, JsonElement> Fields { get; set; } = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        public List<SectionData> Sections { get; set; } = new List<SectionData>();
        public List<JsonElement> Annotations { get; set; } = new List<JsonElement>();
    }

    internal class SectionData
    {
        public string ContentType { get; set; } = "";
        public string File { get; set; } = "";
    }

    /// <summary>The archive folder behind a service URL; every call reads it anew and writes its changes back.</summary>
    internal class Archive
    {
        private static readonly object FileLock = new object();
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public string Folder { get; }

        private Archive(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// In this stub only a file: URL of a folder holding archive.json connects. DocuWare's
        /// client library reaches a Platform server over HTTP instead.
        /// </summary>
        public static Archive Open(Uri serviceUri)
        {
            if (!serviceUri.IsFile)
                throw new Exception($"Cannot reach {serviceUri}: only file: URLs of an archive folder are served here");
            string folder = serviceUri.LocalPath.TrimEnd('/', '\\');
            const string platform = "/DocuWare/Platform";
            if (folder.EndsWith(platform, StringComparison.OrdinalIgnoreCase))
                folder = folder.Substring(0, folder.Length - platform.Length);
            if (!File.Exists(Path.Combine(folder, "archive.json")))
                throw new Exception($"Cannot reach {serviceUri}: no archive.json in {folder}");
            return new Archive(folder);
        }

        public ArchiveData Read()
        {
            lock (FileLock)
            {
                return JsonSerializer.Deserialize<ArchiveData>(File.ReadAllText(Path.Combine(Folder, "archive.json")), Json);
            }
        }

        /// <summary>Reads the archive, applies <paramref name="change"/> and writes it back.</summary>
        public T Change<T>(Func<ArchiveData, T> change)
        {
            lock (FileLock)
            {
                var data = Read();
                T result = change(data);
                File.WriteAllText(Path.Combine(Folder, "archive.json"), JsonSerializer.Serialize(data, Json));
                return result;
            }
        }

        public CabinetData Cabinet(ArchiveData data, string id)
        {
            return data.FileCabinets.FirstOrDefault(c => c.Id == id) ?? throw new Exception("File cabinet not found: " + id);
        }

        public DocumentData DocumentData(ArchiveData data, int id)
        {
            return data.Documents.FirstOrDefault(d => d.Id == id) ?? throw new Exception("Document not found: " + id);
        }
    }
}
