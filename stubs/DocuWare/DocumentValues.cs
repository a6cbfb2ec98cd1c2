// Stand-in for the DocuWare server: how index values, searches and downloads work on the archive folder.
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocuWare.Services.Http;

namespace DocuWare.Platform.ServerClient
{
    internal static class DocumentValues
    {
        private static ItemChoiceType ChoiceOf(FieldData field)
        {
            switch (field.Type)
            {
                case DWFieldType.Numeric: return field.Precision == 0 ? ItemChoiceType.Int : ItemChoiceType.Decimal;
                case DWFieldType.Decimal: return ItemChoiceType.Decimal;
                case DWFieldType.Date: return ItemChoiceType.Date;
                case DWFieldType.DateTime: return ItemChoiceType.DateTime;
                case DWFieldType.Keywords: return ItemChoiceType.Keywords;
                case DWFieldType.Memo: return ItemChoiceType.Memo;
                case DWFieldType.Table: return ItemChoiceType.Table;
                default: return ItemChoiceType.String;
            }
        }

        private static JsonElement? Stored(DocumentData document, string name)
        {
            foreach (var pair in document.Fields)
            {
                if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            }
            return null;
        }

        private static object ItemOf(FieldData field, JsonElement? value)
        {
            if (value == null || value.Value.ValueKind == JsonValueKind.Null)
                return null;
            switch (field.Type)
            {
                case DWFieldType.Keywords:
                    return new DocumentIndexFieldKeywords { Keyword = value.Value.EnumerateArray().Select(k => k.ToString()).ToList() };
                case DWFieldType.Table:
                    return new DocumentIndexFieldTable
                    {
                        Row = value.Value.EnumerateArray().Select(row => new DocumentIndexFieldTableRow
                        {
                            ColumnValue = field.Columns.Select(c => FieldOf(c, row.TryGetProperty(c.Name, out var v) ? v : (JsonElement?)null)).ToList()
                        }).ToList()
                    };
                default:
                    string text = value.Value.ToString();
                    return text.Length == 0 ? null : text;
            }
        }

        private static DocumentIndexField FieldOf(FieldData field, JsonElement? value)
        {
            string name = field.Name.ToUpperInvariant();
            return new DocumentIndexField { FieldName = name, FieldLabel = field.Name, ItemElementName = ChoiceOf(field), Item = ItemOf(field, value) };
        }

        /// <summary>All fields of the cabinet with the document's values, plus the system fields.</summary>
        public static List<DocumentIndexField> Read(CabinetData cabinet, DocumentData document)
        {
            var fields = cabinet.Fields.Select(f => FieldOf(f, Stored(document, f.Name))).ToList();
            fields.Add(new DocumentIndexField { FieldName = "DWDOCID", FieldLabel = "DWDOCID", ItemElementName = ItemChoiceType.Int, Item = document.Id.ToString() });
            string extension = document.Sections.Count == 0 ? null : Path.GetExtension(document.Sections[0].File);
            fields.Add(new DocumentIndexField { FieldName = "DWEXTENSION", FieldLabel = "DWEXTENSION", ItemElementName = ItemChoiceType.String, Item = extension });
            return fields;
        }

        private static object ToStored(object item)
        {
            switch (item)
            {
                case null: return null;
                case DocumentIndexFieldKeywords keywords: return keywords.Keyword;
                case DocumentIndexFieldTable table:
                    return table.Row.Select(r => r.ColumnValue.ToDictionary(c => c.FieldName.ToUpperInvariant(), c => ToStored(c.Item))).ToList();
                case DateTime date: return date.ToString("s", CultureInfo.InvariantCulture);
                default: return Convert.ToString(item, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Stores the given values; the system fields are read-only and left out, an unknown field fails.</summary>
        public static void Write(CabinetData cabinet, DocumentData document, List<DocumentIndexField> fields)
        {
            foreach (var field in fields)
            {
                string name = field.FieldName.ToUpperInvariant();
                if (name == "DWDOCID" || name == "DWEXTENSION")
                    continue;
                if (!cabinet.Fields.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new Exception($"Field '{field.FieldName}' does not exist in file cabinet {cabinet.Name}");
                document.Fields.Remove(document.Fields.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name);
                document.Fields[name] = JsonSerializer.SerializeToElement(ToStored(field.Item), Archive.Json);
            }
        }

        private static List<string> SearchValues(CabinetData cabinet, DocumentData document, string name)
        {
            if (name.Equals("DWDOCID", StringComparison.OrdinalIgnoreCase))
                return new List<string> { document.Id.ToString() };
            var field = cabinet.Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"Field '{name}' does not exist in file cabinet {cabinet.Name}");
            var item = ItemOf(field, Stored(document, name));
            if (item is DocumentIndexFieldKeywords keywords)
                return keywords.Keyword;
            return item is string text ? new List<string> { text } : new List<string>();
        }

        private static bool Like(string value, string pattern)
        {
            string regex = "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static int Compare(string a, string b)
        {
            if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var da) &&
                decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var db))
                return da.CompareTo(db);
            if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ta) &&
                DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out var tb))
                return ta.CompareTo(tb);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One condition of a search: alternatives joined by " OR " (EMPTY(), wildcards, literals), or a range of two values.</summary>
        public static bool Matches(CabinetData cabinet, DocumentData document, DialogExpressionCondition condition)
        {
            var values = SearchValues(cabinet, document, condition.DBName);
            if (condition.Value.Count == 2)
            {
                string from = condition.Value[0], to = condition.Value[1];
                return values.Any(v => (string.IsNullOrEmpty(from) || Compare(v, from) >= 0) && (string.IsNullOrEmpty(to) || Compare(v, to) <= 0));
            }

            var alternatives = Regex.Split(condition.Value[0] ?? "", " OR ", RegexOptions.IgnoreCase);
            return alternatives.Any(a => a.Trim().Equals("EMPTY()", StringComparison.OrdinalIgnoreCase)
                ? values.Count == 0
                : values.Any(v => Like(v, a)));
        }

        public static string ContentTypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".xml": return "application/xml";
                case ".zip": return "application/zip";
                case ".txt": case ".csv": return "text/plain";
                default: return "application/octet-stream";
            }
        }

        private static DeserializedHttpResponse<Stream> Response(Stream content, string contentType, string fileName)
        {
            var httpContent = new StreamContent(content);
            httpContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            httpContent.Headers.ContentLength = content.Length;
            httpContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "\"" + fileName + "\"" };
            return new DeserializedHttpResponse<Stream>(true, content, httpContent.Headers);
        }

        /// <summary>The stored file as it is: there is no renderer here, so a PDF download gets the stored content too.</summary>
        public static DeserializedHttpResponse<Stream> Download(Archive archive, SectionData section)
        {
            var content = new MemoryStream(File.ReadAllBytes(Path.Combine(archive.Folder, section.File)));
            return Response(content, section.ContentType, Path.GetFileName(section.File));
        }

        /// <summary>A document of several sections: a zip of their files.</summary>
        public static DeserializedHttpResponse<Stream> Zip(Archive archive, DocumentData document)
        {
            var content = new MemoryStream();
            using (var zip = new ZipArchive(content, ZipArchiveMode.Create, true))
            {
                foreach (var section in document.Sections)
                {
                    byte[] bytes = File.ReadAllBytes(Path.Combine(archive.Folder, section.File));
                    using var entry = zip.CreateEntry(Path.GetFileName(section.File)).Open();
                    entry.Write(bytes, 0, bytes.Length);
                }
            }
            content.Position = 0;
            return Response(content, "application/zip", "document" + document.Id + ".zip");
        }
    }
}
