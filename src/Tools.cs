using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using DocuWare.WebIntegration;
using Serilog;
using Serilog.Context;
using System.Collections;
using System.Text.Json;
using DW2WIN.DocuWare;

namespace DW2WIN
{
    /// <summary>
    /// Every method here is static, so callers use the class name directly and share the few static
    /// regex fields and the Vars state.
    /// </summary>
    internal class Tools
    {
        /// <summary>
        /// Number of extra attempts ReadDW makes after a throttling failure: with 2, a query is
        /// tried at most three times before the 429 exception reaches the caller.
        /// </summary>
        private const int MaxDocuWareThrottleRetries = 2;

        /// <summary>
        /// Cleans DWDOCID values.
        /// </summary>
        public static class CleanDWDOCID
        {
            /// <summary>
            /// The clean up regex
            /// </summary>
            private static readonly Regex CleanUpRegex = new("[^0-9]");
            /// <summary>
            /// Cleans the DWDOCID.
            /// </summary>
            /// <param name="str">The string.</param>
            /// <returns></returns>
            public static string CleanDwdocid(string str)
            {
                // Null and empty input come back unchanged. Otherwise CleanDocid first cuts the
                // value at the first space or special character, then the nested class regex
                // strips every non-digit; for example 'AB-123 x' becomes 'AB-123' and then '123',
                // while ' 123' yields an empty string because the leading space makes the first
                // token empty.
                if (string.IsNullOrEmpty(str))
                {
                    return str;
                }

                try
                {
                    str = CleanDocid(str);
                    // The nested class regex removes every character outside 0 to 9, so the
                    // returned id consists of digits only, possibly none at all.
                    return CleanUpRegex.Replace(str, string.Empty)
                        .Replace(",", string.Empty)
                        .Replace(".", string.Empty);
                }
                catch (Exception e)
                {
                    // Any exception is logged and the value is returned as far as it got: the raw
                    // input if CleanDocid failed, its output if the regex step failed.
                    Log.Error("Error cleaning dwdocid : {0}", e.Message);
                    return str;
                }
            }
        }

        /// <summary>
        /// Result of a document download.
        /// </summary>
        public class FileDownloadResult
        {
            /// <summary>
            /// Media type taken from the response content headers when the download succeeded.
            /// </summary>
            public string ContentType { get; set; }

            /// <summary>
            /// Name reported by the response through GetFileNameSafe; GetIEFFiles falls back to it
            /// when a document has no DATEINAME value.
            /// </summary>
            public string FileName { get; set; }

            /// <summary>
            /// Null when the response carries no content headers or no length.
            /// </summary>
            public long? ContentLength { get; set; }

            /// <summary>
            /// Open response stream; the receiver owns it and must dispose it, as CreateFile and
            /// GetIEFFiles do after copying.
            /// </summary>
            public Stream Stream { get; set; }
        }

        /// <summary>
        /// The clean up regex
        /// </summary>
        private static readonly Regex CleanUpRegex = new("[^a-zA-Z0-9$\\&%\\*\\+-\\/]");

        /// <summary>
        /// BIC shape used by BIC_OK: six letters, one character from 2-9 or A-Z, one from 0-9 or
        /// A-Z without O, then optionally XXX or a three-character branch code whose first
        /// character is not X. The anchors require the whole string to match, and only upper-case
        /// letters are accepted.
        /// </summary>
        private static readonly string BICRegexpattern = "^[A-Z]{6}[2-9A-Z][0-9A-NP-Z](XXX|[0-9A-WYZ][0-9A-Z]{2})?$";

        /// <summary>
        /// Built once from the pattern above and shared by every call to BIC_OK.
        /// </summary>
        private static readonly Regex BICRegex = new(BICRegexpattern);

        /// <summary>
        /// Converts the given date value to a formatted string representation of the date.
        /// If the date value cannot be parsed, returns the original value.
        /// </summary>
        /// <param name="dateValue">The value to convert.</param>
        /// <param name="pattern">Date pattern</param>
        /// <returns>
        /// The formatted date string representation of the given date value.
        /// If the date value cannot be parsed, returns the original value.
        /// </returns>
        public static string CheckDate(string dateValue, string pattern = @"yyyy-MM-dd")
        {

            // Try to convert dateValue to date
            if (DateTime.TryParseExact(dateValue, pattern, null, DateTimeStyles.None, out var dDate))
            {
                // TryParseExact with a null provider uses the current culture, and the text must
                // match the whole pattern, so with 'yyyy-MM-dd' a value that also carries a time
                // part fails. A successful parse is rendered with DateTime.ToString(), the current
                // culture's general date-and-time text, not in pattern.
                return dDate.ToString();
            }

            // If the value cannot be converted back to a date, 
            // write a warning and return the original value
            Log.Warning("Unable to convert '{0}' to a date and time.", dateValue);

            // A failed parse is not treated as an error: the caller gets its input back unchanged
            // and only a warning is written, so a caller that needs to know must compare the
            // result with its input.
            return dateValue;
        }
		
		/// <summary>
        /// Check BM Format like yyyy.MM
        /// </summary>
        /// <param name="dateValue">The value to convert.</param>
        /// <param name="pattern">Date pattern</param>
        /// <returns>
        /// The formatted string representation of the given BM value.
        /// If the date value cannot be parsed, returns the original value.
        /// </returns>
        public static string CheckBM(string dateValue, string pattern = @"yyyy.MM")
        {
            // Try to convert dateValue to date
            if (DateTime.TryParseExact(dateValue, pattern, null, DateTimeStyles.None, out var dDate))
            {
                // Same rules as CheckDate with a year.month pattern; a match gives the first day
                // of that month at midnight, written in the current culture's general
                // date-and-time text.
                return dDate.ToString();
            }

            // If the value cannot be converted back to a date, 
            // write a warning and return the original value
            Log.Warning("Unable to convert '{0}' to a date and time.", dateValue);

            // Unparsable input, including null, is returned as it was after a warning.
            return dateValue;
        }

        /// <summary>
        /// Returns the ItemChoiceType of a table field.
        /// </summary>
        /// <param name="fileCabinet">FileCabinet containing the table</param>
        /// <param name="tableDBName">Database name of the field table</param>
        /// <param name="fieldNameUpper">Database named upper of the field to check</param>
        /// <returns>Field type as ItemChoiceType</returns>
        public static ItemChoiceType GetTableFieldType(FileCabinet fileCabinet, string tableDBName, string fieldNameUpper)
        {
            // Fetches the cabinet again through its self relation and reads the table field's
            // TableFieldColumns from that copy; both names are compared exactly, so callers pass
            // upper-case database names.
            ItemChoiceType returnItemChoice;
            // Use try block to check for exceptions
            try
            {
                // get the table field
                var tableField = fileCabinet.GetFileCabinetFromSelfRelation().Fields.First(f => f.DBFieldName == tableDBName);
                // Get the primitive field type with the given field name
                var itemField = tableField.TableFieldColumns.Find(f => f.DBFieldName == fieldNameUpper);
                // First throws when no field has tableDBName, and Find returns null for a missing
                // column so reading DWFieldType throws; both cases land in the catch below.
                var type = itemField.DWFieldType;
                // return the type of the document index field
                returnItemChoice = ReturnType(type);
            }
            catch
            {
                // something went wrong - assume string
                returnItemChoice = ItemChoiceType.AlphaNumeric;
            }

            // Every failure, including a missing table or column or a server error, yields
            // AlphaNumeric rather than an exception, whereas GetItemTypeOfFieldInFileCabinet uses
            // String for its own missing-field case.
            return returnItemChoice;
        }

        /// <summary>
        /// Gets the item type of a field in the file cabinet.
        /// </summary>
        /// <param name="fileCabinet">The file cabinet.</param>
        /// <param name="fieldNameUpper">The field name upper.</param>
        /// <returns></returns>
        public static ItemChoiceType GetItemTypeOfFieldInFileCabinet(FileCabinet fileCabinet, string fieldNameUpper)
        {
            // Get the primitive field type with the given field name
            var fileCabinetField = fileCabinet.Fields.Find(f => f.DBFieldName == fieldNameUpper);

            // Only the cabinet object passed in is searched, by exact DBFieldName; nothing is
            // fetched from the server, and an absent field is typed String.
            if (fileCabinetField == null)
            {
                return ItemChoiceType.String;
            }

            var type = fileCabinetField.DWFieldType;

            // Numeric fields with zero precision are reported as Int before ReturnType is
            // consulted; ReturnType also maps every Numeric to Int, so both paths give Int for
            // Numeric fields.
            if (fileCabinetField.DWFieldType == DWFieldType.Numeric && fileCabinetField.Precision == 0)
            {
                return ItemChoiceType.Int;
            }

            // return the type of the document index field
            return ReturnType(type);
        }

        /// <summary>
        /// Returns the given DWFieldType.
        /// </summary>
        /// <param name="type">DWFieldType</param>
        public static ItemChoiceType ReturnType(DWFieldType type)
        {
            // Fixed mapping from DWFieldType to ItemChoiceType: Numeric becomes Int whatever its
            // precision, and any type not listed falls back to String.
            return type switch
            {
                DWFieldType.Numeric => ItemChoiceType.Int,
                DWFieldType.Memo => ItemChoiceType.Memo,
                DWFieldType.Date => ItemChoiceType.Date,
                DWFieldType.Keywords => ItemChoiceType.Keywords,
                DWFieldType.Decimal => ItemChoiceType.Decimal,
                DWFieldType.DateTime => ItemChoiceType.DateTime,
                DWFieldType.Table => ItemChoiceType.Table,
                _ => ItemChoiceType.String,
            };
        }

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="csvFile">containing the csv-file to send with the email.</param>
        /// <param name="htmlbody">containing the html-body that should be sent within emails.</param>
        /// <param name="sender">containing the email-sender.</param>
        /// <param name="receiver">containing the email-receiver.</param>
        /// <param name="subject">containing the email-subject.</param>
        public static void Email(string csvFile, string htmlbody, string sender, string receiver, string subject, string qualifier = "")
        {

            // The receiver argument is always replaced: first by MAILTO/MAILCC read by
            // GetIEFParmsMailTo from Vars.iefParms, otherwise by Vars.emailReceiver. GetIEFParms
            // must have filled Vars.iefParms beforehand for the archive values to be seen.
            string mailTo = GetIEFParmsMailTo();
            if (!string.IsNullOrEmpty(mailTo))
            {
                receiver = mailTo;
            }
            else
            {
                receiver = Vars.emailReceiver;
            }

            // No configured receiver means no mail and no log entry; the method just returns.
            if (string.IsNullOrEmpty(receiver))
            {
                return;
            }

            WriteLog($"I=>Sending E-Mail from {Vars.emailSender} to {receiver}", "I");

            // htmlbody may be literal HTML or a path: when a file with that name exists, its text
            // becomes the body.
            var emailBody = htmlbody;
            if (File.Exists(emailBody))
            {
                emailBody = File.ReadAllText(emailBody);
            }

            try
            {
                // Both objects are disposed at the end of the try block, and disposing the
                // MailMessage also disposes the attachments added below, releasing their file
                // handles.
                using var mail = new MailMessage();
                using var smtp = new SmtpClient();

                mail.From = new MailAddress(sender);

                // A comma-separated receiver list puts the first address in To and every further
                // one in CC; a MAILTO value 'x' with MAILCC 'y' combines to 'x,y', which sends to
                // x with y in CC.
                if (receiver.IndexOf(",") != -1)
                {
                    var emailReceiver = receiver.Split(',');
                    mail.To.Add(new MailAddress(emailReceiver[0]));

                    for (int i = 1; i < emailReceiver.Length; i++)
                    {
                        mail.CC.Add(new MailAddress(emailReceiver[i]));
                    }
                }
                else
                {
                    mail.To.Add(new MailAddress(receiver));
                }

                mail.Subject = subject;
                mail.IsBodyHtml = true;
                mail.Body = emailBody;

                // csvFile may name one file, which is attached directly, or a directory whose
                // files matching the search pattern qualifier are all attached.
                if (File.Exists(csvFile))
                {
                    var attachment = new Attachment(csvFile);
                    mail.Attachments.Add(attachment);
                }
                else
                {
                    if (!String.IsNullOrEmpty(csvFile))
                    {
                        try
                        {
                            // Directory.GetFiles throws for a path that is neither a file nor an
                            // existing directory; that case is only logged as a warning and the
                            // mail still goes out without attachments.
                            string[] fileuploadlist = Directory.GetFiles(csvFile, qualifier);
                            foreach (string file in fileuploadlist)
                            {
                                var attachment = new Attachment(file);
                                mail.Attachments.Add(attachment);
                            }
                        }
                        catch
                        {
                            Log.Warning("W=> CsvFile on Sendmail: '{0}'", csvFile);
                        }
                    }
                }

                // get logo
                try
                {
                    // Adds an HTML alternate view that embeds Vars.emailLogo as a linked resource;
                    // if the logo cannot be loaded the exception is swallowed and the mail is sent
                    // with the plain HTML body only.
                    var avHtml = AlternateView.CreateAlternateViewFromString(mail.Body, null, System.Net.Mime.MediaTypeNames.Text.Html);

                    var logo = new LinkedResource(Vars.emailLogo);
                    avHtml.LinkedResources.Add(logo);
                    mail.AlternateViews.Add(avHtml);
                }
                catch
                {
                }

                // Server, port, SSL and credentials come only from Vars; the From address, by
                // contrast, is the sender parameter.
                smtp.Port = Vars.smtpPort;
                smtp.Host = Vars.smtpHost;
                smtp.EnableSsl = Vars.smtpEnableSsl;
                smtp.Credentials = new NetworkCredential(Vars.smtpUser, Vars.smtpPassword);
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;

                // Send blocks until the server accepts the message; any failure, such as rejected
                // credentials or a malformed address, is caught and logged together with csvFile,
                // not rethrown.
                smtp.Send(mail);
            }
            catch (Exception e)
            {
                Log.Error("Error, check yor smtp parms! On sending {0}: {1}", csvFile, e.Message);
            }
        }

        /// <summary>
        /// Writes the log.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="logIdent">The log ident.</param>
        /// <param name="noencoding">if set to <c>true</c> [noencoding].</param>
        public static void WriteLog(string line, string logIdent = "", bool noencoding = false)
        {
            // Org and Severity are pushed onto the Serilog LogContext only for this call; the
            // using declarations pop them when the method returns, so they enrich just the single
            // event written below.
            using var orgProperty = LogContext.PushProperty("Org", Vars.organizationName);
            using var severityProperty = LogContext.PushProperty("Severity", logIdent);

            // logIdent chooses the level: T is Debug, E Error, W Warning, I Information, empty is
            // Verbose with an extra 'V' severity, and any other non-empty ident falls back to
            // Information. Each event carries Vars.customer and Vars.emailSubject as customer and
            // module.
            switch (logIdent)
            {
                case "T":
                    Log.Debug("{@Customer} - {@Module} - {@Message}", Vars.customer, Vars.emailSubject, line);
                    break;
                case "E":
                    Log.Error("{@Customer} - {@Module} - {@Message}", Vars.customer, Vars.emailSubject, line);
                    break;
                case "W":
                    Log.Warning("{@Customer} - {@Module} - {@Message}", Vars.customer, Vars.emailSubject, line);
                    break;
                case "I":
                    Log.Information("{@Customer} - {@Module} - {@Message}", Vars.customer, Vars.emailSubject, line);
                    break;
                default:
                    if (string.IsNullOrEmpty(logIdent))
                    {
                        Log.Verbose("{@Customer} - {@Module} - {@Severity} - {@Message}", Vars.customer, Vars.emailSubject, "V", line);
                    }
                    else
                    {
                        Log.Information("{@Customer} - {@Module} - {@Message}", Vars.customer, Vars.emailSubject, line);
                    }
                    break;
            }

            // Only an 'E' ident marks the run as having errors; the direct Log.Error calls
            // elsewhere in this class do not set the flag.
            if (logIdent == "E")
            {
                Vars.ErrorWritten = true;
            }
        }

        /// <summary>
        /// Retrieves the URL.
        /// </summary>
        /// <param name="DocId">The document ID.</param>
        /// <returns>The URL of the datev belege.</returns>
        public static string GetURL(string DocId, Boolean withLogin = false)
        {
            // Builds a DocuWare web client View link for the document in cabinet Vars.cabinetGuid,
            // with the culture fixed to en-US regardless of the language settings in Vars.
            try
            {
                var organizationId = Vars.organizationID;
                // Vars.DocuWareServerUrl may end with a slash or not; TrimEnd keeps a single slash
                // before the fixed WebClient path.
                var platformUrl = Vars.DocuWareServerUrl.TrimEnd('/') + "/DocuWare/Platform/WebClient";
                var integrationInfo = new DWIntegrationInfo(platformUrl, organizationId, false);
                var kind = IntegrationType.View;

                // With withLogin and a non-empty Vars.passphrase the link embeds
                // Vars.DWUserCredentials and is encrypted with the passphrase; in every other case
                // a plain link without credentials is built.
                if (withLogin && !string.IsNullOrEmpty(Vars.passphrase))
                {
                    var urlParameters = new DWIntegrationUrlParameters(kind)
                    {
                        FileCabinetGuid = Guid.Parse(Vars.cabinetGuid),
                        DocId = DocId,
                        Culture = new CultureInfo("en-US"),
                        UserCredentials = Vars.DWUserCredentials
                    };

                    var urlEncrypted = new DWIntegrationUrlEncrypted(integrationInfo, urlParameters, Vars.passphrase);

                    return urlEncrypted.Url;
                }

                var url = new DWIntegrationUrlParameters(kind)
                {
                    FileCabinetGuid = Guid.Parse(Vars.cabinetGuid),
                    DocId = DocId,
                    Culture = new CultureInfo("en-US"),
                };

                var urlEncrypted1 = new DWIntegrationUrl(integrationInfo, url);

                return urlEncrypted1.Url;
            }
            catch (Exception e)
            {
                // An unparsable Vars.cabinetGuid, where Guid.Parse throws, or any other failure
                // gives an empty string, which the error messages elsewhere embed as is.
                Log.Error("Error on GetURL: {0}", e.Message);
                return "";
            }
        }
        /// <summary>
        /// The class-level CleanUpRegex keeps letters, digits, $, &amp;, %, * and the range from +
        /// to /, which covers + , - . /; everything else is dropped. Commas and dots are then
        /// removed and leading zeros trimmed, so '0012.345,6' gives '00123456' and then '123456',
        /// while 'A/00 1' becomes 'A/001'. A value made only of zeros, such as '000', ends up
        /// empty.
        /// </summary>
        public static string CleanDATEV(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            try
            {
                string result = CleanUpRegex.Replace(str, string.Empty);
                result = result.Replace(",", string.Empty);
                result = result.Replace(".", string.Empty);
                
                // remove leading zeros
                if (result.StartsWith("0"))
                {
                    result = result.TrimStart('0');  
                }

                return result;
            }
            catch (Exception e)
            {
                // On an exception the raw input is returned, not the partly cleaned value.
                Log.Error("Error cleaning DATEV : {0}", e.Message);
                return str;
            }
        }

        /// <summary>
        /// Updates a field in a table.
        /// </summary>
        /// <param name="fileCabinet"></param>
        /// <param name="checkDoc"></param>
        /// <param name="tableName"></param>
        /// <param name="searchKeyfieldName"></param>
        /// <param name="searchKey"></param>
        /// <param name="updatefieldName"></param>
        /// <param name="updateValue"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        public static bool UpdateTableField(FileCabinet fileCabinet, Document checkDoc, string tableName, string searchKeyfieldName, string searchKey, string updatefieldName, string updateValue, string language)
        {

            // Set return value in case field not found
            bool returnbool = true;

            // first get the whole document Index with table fields
            Document document = checkDoc.GetDocumentFromSelfRelation();

            // Works on a freshly fetched copy of the document, finds the row whose
            // searchKeyfieldName column equals searchKey and compares that row's updatefieldName
            // cell with updateValue. True means the cell already held the value and nothing was
            // written. False is returned when the table, rows, row or column is missing, and also
            // whenever the value differed, including after a successful write. Names are
            // upper-cased here and compared exactly below.
            tableName = tableName.ToUpper();
            searchKeyfieldName = searchKeyfieldName.ToUpper();
            updatefieldName = updatefieldName.ToUpper();

            // Find the "LOCK" table
            var table = document.Fields.FirstOrDefault(f => f.FieldName == tableName && f.ItemElementName == ItemChoiceType.Table);

            // Check if table exists and has rows
            if (table is { IsNull: false })
            {
                // Item is null when the field does not hold a DocumentIndexFieldTable; the
                // null-conditional count then compares null with 0, which is false, so the method
                // returns false.
                var tableValue = table.Item as DocumentIndexFieldTable;

                if (tableValue?.Row.Count > 0)
                {
                    // Find the row with keyfield set to search key
                    var searchRow = tableValue.Row.FirstOrDefault(r =>
                    r.ColumnValue.Exists(c => c.FieldName == searchKeyfieldName && (string)c.Item == searchKey));

                    // check if row found
                    var rowField = searchRow?.ColumnValue.FirstOrDefault(c => c.FieldName == updatefieldName);

                    // searchRow is the first row whose key column, cast to string, equals
                    // searchKey exactly; the cast throws if that column holds a non-string value,
                    // and the exception is not caught in this method. rowField is null when no row
                    // matched or the row lacks the update column, and both cases return false.
                    if (rowField != null)
                    {
                        // The comparison type comes from the cell itself when it has a value, and
                        // otherwise from the cabinet's table definition through GetTableFieldType,
                        // which falls back to AlphaNumeric.
                        ItemChoiceType ict = ItemChoiceType.String;
                        string compareValue = updateValue;
                        decimal convertDecimal = 0;

                        // check if empty column
                        if (rowField.IsNull)
                        {
                            ict = GetTableFieldType(fileCabinet, tableName, updatefieldName);
                        }
                        else
                        {
                            ict = rowField.ItemElementName;
                        }

                        // check if changed value (WITHOUT changing anything)
                        if (ict == ItemChoiceType.Decimal)
                        {
                            // AllowDecimalPoint alone permits neither signs nor thousands
                            // separators. The value is tried as de-DE first, so '12,5' becomes
                            // 12.5; '12.5' fails there and succeeds as en-US. The parsed decimal
                            // is written back with the current culture and compared with the
                            // cell's Item.ToString(), so both sides must render the same way for
                            // an unchanged value to be recognised. A value such as '-3' fails both
                            // cultures and only has its dots removed.
                            var styles = NumberStyles.AllowDecimalPoint;
                            try
                            {
                                // try de first
                                var provider = CultureInfo.CreateSpecificCulture("de-DE");

                                if (decimal.TryParse(compareValue, styles, provider, out convertDecimal))
                                {
                                    compareValue = convertDecimal.ToString();
                                }
                                else
                                {
                                    // parse with en-US
                                    provider = CultureInfo.CreateSpecificCulture("en-US");

                                    if (decimal.TryParse(compareValue, styles, provider, out convertDecimal))
                                    {
                                        compareValue = convertDecimal.ToString();
                                    }
                                    else
                                    {
                                        compareValue = compareValue.Replace(".", "");
                                    }
                                }

                                if (rowField.IsNull)
                                {
                                    returnbool = false;
                                }
                                else
                                {
                                    if (compareValue != rowField.Item.ToString())
                                    {
                                        returnbool = false;
                                    }
                                }

                            }
                            catch
                            {
                                // Reaching this catch leaves returnbool true, since it is set
                                // false only as the last step of the comparison, so the cell is
                                // then not written.
                                compareValue = compareValue.Replace(".", "");
                            }
                        }
                        else if (ict is ItemChoiceType.Date or ItemChoiceType.DateTime)
                        {
                            // Date cells are compared after reformatting updateValue:
                            // Convert.ToDateTime reads it with the current culture, en-US writes
                            // yyyy-MM-dd, de-DE writes dd-MM-yyyy, and any other language keeps
                            // the text unchanged. The cell's Item.ToString() must give exactly
                            // that text for the value to count as unchanged. Only the comparison
                            // uses convDate; the write below stores the original updateValue.
                            var convDate = updateValue;

                            if (language == "en-US")
                            {
                                convDate = Convert.ToDateTime(convDate).ToString("yyyy-MM-dd");
                            }

                            if (language == "de-DE")
                            {
                                convDate = Convert.ToDateTime(convDate).ToString("dd-MM-yyyy");
                            }


                            if (Vars.trace)
                            {
                                Tools.WriteLog($"I=>Converted {rowField.FieldName} from '{compareValue}' to '{convDate}' (language={language})", "T");
                            }

                            if (rowField.IsNull)
                            {
                                returnbool = false;
                            }
                            else
                            {
                                if (convDate != rowField.Item.ToString())
                                {
                                    returnbool = false;
                                }
                            }


                        }
                        else
                        {
                            // assume string
                            if (rowField.IsNull)
                            {
                                returnbool = false;
                            }
                            else
                            {
                                // For strings and every other type the raw updateValue is compared
                                // with Item.ToString(), so a difference in case or surrounding
                                // whitespace counts as a change.
                                if (compareValue != rowField.Item.ToString())
                                {
                                    returnbool = false;
                                }
                            }
                        }

                        // check changes, update field and return false for update failure or true for successful update
                        if (!returnbool)
                        {
                            // A null Item here means the cell had no value; such a cell is not
                            // written, an error asks for the setup to be corrected, and false is
                            // returned.
                            if (rowField.Item == null)
                            {
                                WriteLog("E=>Error updating table field " + updatefieldName + ", cannot be empty - correct your setup", "E");
                                return returnbool;
                            }


                            // The new value is stored as a plain string whatever the column type,
                            // and the whole field list of the fetched document, not just this
                            // table, is sent back through
                            // PutToFieldsRelationForDocumentIndexFields.
                            rowField.Item = updateValue;

                            DocumentIndexFields returnFields = new()
                            {
                                Field = document.Fields
                            };

                            try
                            {
                                document.PutToFieldsRelationForDocumentIndexFields(returnFields);
                            }
                            catch (Exception e)
                            {
                                // A failed write is only logged; returnbool is already false, so
                                // the caller sees the same result as after a successful write.
                                WriteLog("E=>Error updating table field " + updatefieldName + ", error: " + e.Message, "E");
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // Reached when a matching cell was found: true if its value was unchanged, false if a
            // write was attempted.
            return returnbool;
        }

        /// <summary>
        /// Decimal2s the string.
        /// </summary>
        /// <param name="number">The number.</param>
        /// <param name="language">The language.</param>
        /// <param name="DP">if set to <c>true</c> [dp].</param>
        /// <returns></returns>
        public static string Decimal2String(decimal? number, string language, bool DP = false)
        {
            // convert nullable zu decimal
            var convertedNumber = Convert.ToDecimal(number);

            // Convert.ToDecimal turns a null number into 0, so null is formatted as zero with two
            // decimals. The CultureInfo is created before the try block, so an unknown language
            // name throws to the caller instead of being logged.
            string Ergebnis;

            // convert the decimal to a string 
            // with decimal point for "en-us" culture.
            CultureInfo customCulture = new CultureInfo(language);

            try
            {
                // With DP the group separator is included: 1234.5 gives '1.234,50' for de-DE and
                // '1,234.50' for en-US; without it the same value gives '1234,50' or '1234.50'.
                // Both patterns always show two decimals and round any further digits.
                if (DP)
                {
                    Ergebnis = convertedNumber.ToString("#,##0.00", customCulture);
                }
                else
                {
                    Ergebnis = convertedNumber.ToString("#0.00", customCulture);
                }
            }
            catch (Exception e)
            {
                WriteLog($"E=>Error on {number} in Decimal2String: {e.Message}", "E");
                // On a formatting failure the result is an empty string after an error entry.
                Ergebnis = "";
            }

            return Ergebnis;
        }

        /// <summary>
        /// converts a string to a dezimal value
        /// </summary>
        /// <param name="numberValue">The current string value to be converted</param>
        /// <param name="language">Optional parameter culture</param>
        /// <returns>Returns a string containing the converted value with decimal point</returns>
        public static string String2Decimal(string sValue, string oneTimelang = "")
        {
            // Check zuerst Vars.dbLanguage

            var language = Vars.dbLanguage;

            // Wenn Parameter dann hiernach ...
            if (!string.IsNullOrEmpty(oneTimelang))
            {
                // The output culture is Vars.dbLanguage unless oneTimelang is given; the input,
                // however, is always parsed as de-DE, with a decimal comma and neither thousands
                // separators nor a sign.
                language = oneTimelang;
            }

            var styles = NumberStyles.AllowDecimalPoint;
            // Parses a currency value with the Current culture's format.
            // Excepts comma as thousands separator and point or comma for for decimal part.

            CultureInfo providerDe = CultureInfo.CreateSpecificCulture("de-DE");
            // CreateSpecificCulture throws for an unknown culture name before the try block, so a
            // bad language setting reaches the caller.
            CultureInfo providerLan = CultureInfo.CreateSpecificCulture(language);

            decimal result;
            result = 0.0m;

            try
            {
                // Success path: '1234,56' parses to 1234.56 and is written in the output culture,
                // '1234.56' for en-US or '1234,56' for de-DE. Anything de-DE cannot read this way,
                // for example '1.234,56' or '-6,00', goes to the else branch, which turns commas
                // into dots and removes minus signs, giving '1.234.56' or '6.00' whatever the
                // output culture.
                if (decimal.TryParse(sValue, styles, providerDe, out result))
                {
                    // ensure positive value
                    if (result < decimal.Zero)
                    {
                        result *= -1.0m;
                    }

                    // Output in gewünschter Sprache
                    sValue = result.ToString(providerLan);
                }
                else
                {
                    // try point
                    sValue = sValue.Replace(",", ".");
                    // ensure positive value
                    sValue = sValue.Replace("-", string.Empty);
                }
            }
            catch
            {
                // Fallback when an exception occurs: here dots are removed and minus signs
                // stripped, instead of commas being turned into dots as in the else branch.
                sValue = sValue.Replace(".", "");
                sValue = sValue.Replace("-", String.Empty);
            }

            // The result is always text; FindDocsUsingDict, for one, hands it straight to
            // IsNumeric.
            return sValue;
        }

        /// <summary>
        /// converts a string to a datestring dd-mm-yyyy
        /// </summary>
        /// <param name="numberValue">The current string value to be converted</param>
        /// <param name="language">Optional parameter culture</param>
        /// <returns>Returns a string containing the converted value with decimal point</returns>
        public static string String2Date(string sValue, string dbLanguage = "")
        {
            // Input is parsed with de-DE conventions, so in dotted dates the day comes before the
            // month; input that DateTime.Parse rejects, and null, yield an empty string because
            // the catch swallows the exception.
            CultureInfo provider = CultureInfo.CreateSpecificCulture("de-DE");
            string Ergebnis = "";

            try
            {
                DateTime convValue = DateTime.Parse(sValue, provider, DateTimeStyles.None);

                // An explicit dbLanguage picks the format case-insensitively: en-US gives
                // yyyy-MM-dd, de-DE dd.MM.yyyy and anything else dd-MM-yyyy. Without it
                // Vars.dbLanguage is compared exactly and only en-US differs, so de-DE then yields
                // dd-MM-yyyy with dashes, not dots.
                if (!string.IsNullOrEmpty(dbLanguage))
                {
                    if (dbLanguage.Equals("en-US", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Ergebnis = convValue.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        if (dbLanguage.Equals("de-DE", StringComparison.CurrentCultureIgnoreCase))
                        {
                            Ergebnis = convValue.ToString("dd.MM.yyyy");
                        }
                        else
                        {
                            Ergebnis = convValue.ToString("dd-MM-yyyy");
                        }
                    }
                }
                else
                {
                    if (Vars.dbLanguage == "en-US")
                    {
                        Ergebnis = convValue.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        Ergebnis = convValue.ToString("dd-MM-yyyy");
                    }
                }
            }
            catch
            {
                // nothing
            }

            return Ergebnis;
        }

        /// <summary>
        /// Sets the prefix.
        /// </summary>
        /// <param name="Field">The field.</param>
        /// <returns></returns>
        public static string SetPrefix(DocumentIndexField Field, List<string> exportprefixes)
        {
            // exportprefixes lines have the form fieldname,"prefix": the first non-comment line
            // whose first column matches the field name case-insensitively wins, and every double
            // quote is removed from its second column. A null or empty field value gets no prefix,
            // and a matching line without a comma throws IndexOutOfRangeException to the caller.
            var Prefix = "";

            // check type of field
            if (Field.IsNull)
            {
                return Prefix;
            }

            // Nothing to do ...
            if (string.IsNullOrEmpty(Field.Item.ToString()))
            {
                return Prefix;
            }

            foreach (string tempPrefix in exportprefixes)
            {
                // next line if comment line
                if (tempPrefix.StartsWith("["))
                {
                    continue;
                }

                string[] Entry = tempPrefix.Split(',');

                if (Entry[0].ToLower() == Field.FieldName.ToLower())
                {
                    var Invoiceprefix = Entry[1].Replace("\"", string.Empty);

                    Prefix = Invoiceprefix;
                    break;
                }
            }

            return Prefix;
        }

        /// <summary>
        /// Places annotations on a document.
        /// </summary>
        /// <param name="doc">The document</param>
        /// <param name="layer">The annotation layer</param>
        /// <returns></returns>
        public static DocumentAnnotations PlaceAnnotationsOnDocument(Document doc, int layer)
        {
            // Posts the fixed annotation set built by GetAnnotations for the given layer to page 0
            // of section 0, through a freshly fetched copy of the document.
            var annotatableDoc = doc.GetDocumentFromSelfRelation();

            var totalPages = doc.TotalPages;

            var queryResult = new DocumentAnnotationsPlacement
            {
                Annotations = new List<SectionAnnotationsPlacement>
                {
                    new()
                    {
                        PageNumber = 0,
                        SectionNumber = 0,
                        AnnotationsPlacement = new AnnotationsPlacement()
                        {
                            Items = new List<object> { GetAnnotations(layer) }
                        }
                    }
                }
            };

            // Post query to annotations document
            DocumentAnnotations result = annotatableDoc.PostToAnnotationRelationForDocumentAnnotations(queryResult);

            // Returns the server's annotation response; errors are not caught here and reach the
            // caller.
            return result;


        }

        /// <summary>
        /// Makes annotations.
        /// </summary>
        /// <param name="layer"></param>
        /// <returns></returns>
        private static Annotation GetAnnotations(int layer)
        {
            // Builds one layer holding a text entry with the fixed text 'test' in font size 200
            // and an unfilled rectangle, both occupying the same box with left and top 1000 and
            // width and height 2000.
            return new Annotation
            {
                Layer = new List<Layer>
                {
                    new Layer()
                    {
                        Id = layer,
                        Items = new List<EntryBase>
                        {
                            new TextEntry()
                            {
                                Location = new AnnotationRectangle
                                {
                                    Left = 1000,
                                    Top = 1000,
                                    Width = 2000,
                                    Height = 2000,
                                },
                                Value = "test",
                                Font = new Font
                                {
                                    FontSize = 200,
                                    FontName = "Arial"
                                }
                            },
                            new RectEntry()
                            {
                                Location = new AnnotationRectangle
                                {
                                    Left = 1000,
                                    Top = 1000,
                                    Width = 2000,
                                    Height = 2000
                                },
                                Filled = false,
                                Ellipse = false
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Places a stamp on a document.
        /// </summary>
        /// <param name="fileCabinet">The filecabinet</param>
        /// <param name="doc">The document</param>
        /// <param name="sectionNumber">The section</param>
        /// <param name="page">The page</param>
        /// <param name="layer">The annotation layer</param>
        /// <param name="stamps">The configured stamps</param>
        /// <returns></returns>
        public static DocumentAnnotations PlaceStampOnDocument(FileCabinet fileCabinet, Document doc, int sectionNumber, int page, int layer, List<string> stamps)
        {
            // stamps holds configuration lines of the form StampName=field1,field2, with comment
            // lines starting with '['. The first line whose name equals Vars.stampToUse
            // case-insensitively decides the outcome: without a usable Stamps license the method
            // returns null, otherwise the listed index fields are placed through PlaceSingleStamp.
            // Errors are logged only when Vars.trace is set, and every failure path here returns
            // null.
            try
            {
                // Find configured stamp
                string stampName = "";

                foreach (string tempStamp in stamps)
                {
                    // check for comment
                    if (tempStamp.StartsWith("["))
                    {
                        continue;
                    }


                    // Remove fields from stamp name
                    string[] stampEntries = tempStamp.Split('=');

                    // stampName is the text before the first '='; the field list is the text
                    // between the first and any second '='.
                    stampName = stampEntries[0];

                    // Try find entry
                    if (stampName.ToUpper() == Vars.stampToUse.ToUpper())
                    {
                        // check license
                        if (string.IsNullOrEmpty(Vars.Licenses.Find(x => x.Key.Equals("Stamps", StringComparison.CurrentCultureIgnoreCase)).Value))
                        {
                            // Licenses is searched for the key 'Stamps' in any case; a missing
                            // entry or one with an empty value counts as unlicensed, and the
                            // warning about it appears only with tracing on.
                            if (Vars.trace)
                            {
                                WriteLog($"W=>No stamp license for stamp {stampName}", "W");
                            }

                            return null;
                        }


                        if (Vars.trace)
                        {
                            WriteLog($"T=>Using stamp {stampName}", "T");
                        }

                        // prep stamp fields
                        var stampfields = new List<string>();


                        // Get stamp fields to use
                        if (stampEntries.Length > 1)
                        {
                            // add fields to use
                            stampfields = stampEntries[1].Split(',').ToList();
                        }



                        // Place stamp if found
                        var stampAnnotations = PlaceSingleStamp(fileCabinet, doc, sectionNumber, page, layer, stampName, stampfields);

                        // PlaceSingleStamp's result is returned as is, so null here also means the
                        // stamp was not found in DocuWare or could not be posted.
                        return stampAnnotations;

                    }
                }

                // stamp not found
                WriteLog("E=>Chosen Stamp " + Vars.stampToUse + " not found, available:", "E");

                // Reached when no configured line names Vars.stampToUse; the stamps defined in the
                // cabinet are listed as warnings and null is returned.
                var Stamps = fileCabinet.GetStampsFromStampsRelation().Stamp;

                WriteLog("W=>Stamps in DocuWare:", "W");
                foreach (var TempStamp in Stamps)
                {
                    WriteLog("W=> " + TempStamp.DisplayName, "W");
                }

                return null;


            }
            catch (Exception e)
            {
                // Exceptions, including one from listing the cabinet stamps, are swallowed and
                // logged only when Vars.trace is set.
                if (Vars.trace)
                {
                    WriteLog("E=>Error on placestamp: " + e.Message, "E");
                }
            }

            return null;
        }

        /// <summary>
        /// Places a single stamp on a document.
        /// </summary>
        /// <param name="fileCabinet">The filecabinet</param>
        /// <param name="doc">The document</param>
        /// <param name="sectionNumber">The section</param>
        /// <param name="page">The page</param>
        /// <param name="layer">The annotation layer</param>
        /// <param name="stampName">The stamp name</param>
        /// <returns></returns>
        private static DocumentAnnotations PlaceSingleStamp(FileCabinet fileCabinet, Document doc, int sectionNumber, int page, int layer, string stampName, List<string> stampfields)
        {
            // Looks the stamp up among the cabinet's stamps by DisplayName, ignoring case, so the
            // configured name must match the displayed name, not the stamp id.
            try
            {
                // find stamp
                var stamp = fileCabinet.GetStampsFromStampsRelation().Stamp.Find(x => x.DisplayName.Equals(stampName, StringComparison.CurrentCultureIgnoreCase));

                if (stamp == null)
                {
                    WriteLog("W=>Stamp not found: " + stampName, "W");
                    return null;
                }


                var id = stamp.Id;


                var annotatableDoc = doc.GetDocumentFromSelfRelation();

                // A document without sections cannot carry a stamp; that case is logged at
                // information level and returns null.
                if (annotatableDoc.Sections.Count == 0)
                {
                    WriteLog($"I=>No stampable document with DWDOCID {annotatableDoc.Id}", "I");
                    return null;
                }

                // get Section
                var Section = annotatableDoc.Sections[0].GetSectionFromSelfRelation();
                // These calls need the first section to have at least one page; otherwise indexing
                // Page[0] throws and the catch turns it into null.
                var pagesRelation = Section.Pages.GetPagesFromNextBlockRelation();
                var pages = pagesRelation.Page[0].GetPageFromSelfRelation();

                DWPoint location = null;

                var batchPlacement = new DocumentAnnotationsPlacement
                {
                    Annotations = new List<SectionAnnotationsPlacement>
                    {
                         new SectionAnnotationsPlacement()
                        {
                            // page and sectionNumber are passed through from the caller; the
                            // section read above is always the first one, whichever section is
                            // targeted here.
                            PageNumber = page,
                            SectionNumber = sectionNumber,
                            AnnotationsPlacement = new AnnotationsPlacement()
                            {
                                Items = new List<object> { GetStampPlacement(doc, layer, location, id, stampfields, ref stamp) }
                            }
                        }
                    }
                };

                // Posts the placement to the fetched copy of the document and hands the server's
                // annotation response back to PlaceStampOnDocument.
                DocumentAnnotations result = annotatableDoc.PostToAnnotationRelationForDocumentAnnotations(batchPlacement);

                return result;
            }
            catch (Exception e)
            {
                // Any failure, including a server rejection of the placement, is logged as an
                // error regardless of Vars.trace and turns into null.
                WriteLog("E=>Error " + e.Message + " on PlaceSingleStamp", "E");
            }

            return null;
        }

        /// <summary>
        /// Returns whether DateTime.Parse accepts the text in the current culture; unlike the
        /// public CheckDate overload it uses no fixed pattern and returns a flag. Null input makes
        /// Parse throw and yields false.
        /// </summary>
        private protected static bool CheckDate(string date)
        {
            try
            {
                //parse date string  
                DateTime.Parse(date);
                //successfully parsed and return true  
                return true;
            }
            catch //catch error
            {
                //return false not parsed
                return false;
            }
        }

        /// <summary>
        /// Gets a stamp placement
        /// </summary>
        /// <param name="document">The document</param>
        /// <param name="layer">The annotation layer</param>
        /// <param name="stampId">The stamp id</param>
        /// <returns></returns>
        public static StampPlacement GetStampPlacement(Document document, int layer, DWPoint location, string stampId, List<string> stampfields, ref Stamp docStamp)
        {
            // Fills the stamp's form fields, which are addressed by position as <#1>, <#2> and so
            // on, with one line of text per configured stamp field in configuration order. Only
            // the number of FormField entries the stamp defines limits how many slots are written.
            var pl = new StampPlacement
            {
                StampId = stampId,
                Layer = layer,
                Field = new List<FormFieldValue>()
            };

            // Slot numbers start at 1 and grow by one for every configured field handled,
            // including fields that yield only a label or a bare name.
            var stampfieldCount = 1;

            // The number of form fields the stamp defines, which is both the highest slot number
            // and the limit for both loops.
            var DocStampFields = docStamp.FormField.Count;

            // Get the sections text

            var indexedDoc = document.GetDocumentFromSelfRelation();

            foreach (string stampfield in stampfields)
            {
                FormFieldValue tempForm;
                // End if stamp array has fewer slots than asked for stamp fields
                if (stampfieldCount > DocStampFields)
                {
                    // More configured fields than slots: for a stamp with 3 form fields and 4
                    // configured names, <#1> to <#3> are filled and the method returns here,
                    // before the empty fill.
                    return pl;
                }

                StampFormField DocStampFormField;

                // Is formfield in the document?
                try
                {
                    // If any stamp form field has a null label, Equals throws here and the
                    // placement built so far is returned early, without the empty fill.
                    DocStampFormField = docStamp.FormField.Find(x => x.Label.Equals(stampfield));
                }
                catch
                {
                    DocStampFormField = null;
                    return pl;
                }

                // get document index
                var documentIndexFieldTemp = indexedDoc.Fields.Find(x => x.FieldName.Equals(stampfield.ToUpper()));

                // The document field is looked up by the upper-cased configured name with an exact
                // match. Three shapes result: an unknown name is written as the name itself, a
                // field without value as 'Label:', and a field with value as 'Label:value', each
                // followed by a newline.
                var newField = "";

                if (documentIndexFieldTemp == null)
                {
                    // could be we need the filed name only
                    newField = stampfield + "\n";
                }
                else
                {
                    if (documentIndexFieldTemp.Item == null)
                    {
                        newField = documentIndexFieldTemp.FieldLabel + ":\n";
                    }
                    else
                    {
                        // build line with label
                        var temp = documentIndexFieldTemp.Item.ToString();


                        // Any value DateTime.Parse accepts in the current culture is rewritten as
                        // dd.MM.yyyy, which drops a time part.
                        if (CheckDate(temp))
                        {
                            temp = DateTime.Parse(temp).ToString("dd.MM.yyyy");
                        }

                        try
                        {
                            // The decimal check asks the shared Vars.fileCabinet, not the stamp's
                            // cabinet, and formats with Vars.locLanguage and group separators, so
                            // 1234.5 becomes '1.234,50' under de-DE.
                            var ict = GetItemTypeOfFieldInFileCabinet(Vars.fileCabinet, documentIndexFieldTemp.FieldName);

                            // check if temp is decimal
                            if (ict == ItemChoiceType.Decimal && !string.IsNullOrEmpty(temp))
                            {
                                temp = Decimal2String(Convert.ToDecimal(temp), Vars.locLanguage, true);
                            }
                        }
                        catch (Exception e)
                        {
                            // A conversion failure keeps the unconverted text in the line and only
                            // logs an error.
                            WriteLog("E=>Error converting " + temp + " in stamp: " + e.Message, "E");
                        }

                        newField = documentIndexFieldTemp.FieldLabel + ":" + temp + "\n";
                    }


                }

                // Every slot is sent as a String-typed value whatever the index field type, since
                // the line including its label is plain text.
                tempForm = new FormFieldValue
                {
                    Name = "<#" + stampfieldCount++ + ">",
                    TypedValue = new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.String,
                        Item = newField
                    }
                };

                pl.Field.Add(tempForm);


            }

            // Now fill unused entries with empty fields
            for (int i = stampfieldCount; i <= DocStampFields; i++)
            {
                // Remaining slots up to the stamp's field count get empty strings, so with 3 slots
                // and one configured field <#2> and <#3> are sent empty rather than left out.
                var newField = "";

                var tempForm = new FormFieldValue
                {
                    Name = "<#" + i + ">",
                    TypedValue = new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.String,
                        Item = newField
                    }
                };

                pl.Field.Add(tempForm);

            }

            // Holds one entry per slot unless a null label ended the loop early.
            return pl;
        }

        /// <summary>
        /// Maps the field.
        /// </summary>
        /// <param name="fieldname">The fieldname.</param>
        /// <param name="mappings">The mappings.</param>
        /// <returns></returns>
        public static string MapField(string fieldname, List<string> mappings)
        {
            // set default to original name
            var target = "";

            // mappings lines have the form source,target. Every line is checked, so when a name
            // appears twice the last line wins; the target is upper-cased, an unknown name gives
            // an empty string rather than the original name, and a matching line without a comma
            // throws IndexOutOfRangeException.
            foreach (string tempMapping in mappings)
            {
                // check for comment
                if (tempMapping.StartsWith("["))
                {
                    continue;
                }

                var vMapping = tempMapping.Split(',');

                // Both sides are trimmed and lower-cased, so ' Amount' matches 'amount'.
                if (vMapping[0].Trim().ToLower() == fieldname.Trim().ToLower())
                {
                    target = vMapping[1].ToUpper();
                }
            }

            return target;
        }

        /// <summary>
        /// Looks up in the opposite direction: the second column is matched and the upper-cased
        /// first column returned. Lines with only one column are skipped instead of throwing, and
        /// again the last matching line wins.
        /// </summary>
        public static string MapFieldReverse(string fieldname, List<string> mappings)
        {
            // set default to original name
            var target = "";

            foreach (string tempMapping in mappings)
            {
                // check for comment
                if (tempMapping.StartsWith("["))
                {
                    continue;
                }

                var vMapping = tempMapping.Split(',');

                if (vMapping.Length > 1)
                {
                    if (vMapping[1].Trim().ToLower() == fieldname.Trim().ToLower())
                    {
                        target = vMapping[0].ToUpper();
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// Maps table fields.
        /// </summary>
        /// <param name="label"></param>
        /// <param name="mappings"></param>
        /// <returns></returns>
        public static string MapTableField(string label, List<string> mappings)
        {
            // set default to original name
            var target = "";

            // Same lookup as MapField for table column names, except that a matching line without
            // a second column is logged as a format error instead of throwing. The last matching
            // line wins, and no match yields an empty string, which FillTable treats as a column
            // that is not exported.
            foreach (string tempMapping in mappings)
            {
                // check for comment
                if (tempMapping.StartsWith("["))
                {
                    continue;
                }

                string[] vMapping = tempMapping.Split(',');

                if (vMapping[0].Trim().ToLower() == label.Trim().ToLower())
                {
                    if (vMapping.Length > 1)
                    {
                        target = vMapping[1].ToUpper();
                    }
                    else
                    {
                        WriteLog($"E=>MapTable format error (check for 2nd parm in {tempMapping})", "E");
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// Fills the table.
        /// </summary>
        /// <param name="Doc">The document</param>
        /// <param name="TableMappings">The table mappings</param>
        /// <param name="zeilen">This is empty table to fill rows</param>
        /// <param name="spalten">THis is an empty table to fill columns of rows</param>
        /// <returns>Table name</returns>
        public static string FillTable(Document Doc, List<string> TableMappings, ref List<IList<IList<string>>> zeilen, ref List<IList<string>> spalten)
        {
            // first get the whole document first       
            var document = Doc.GetDocumentFromSelfRelation();

            // Fetches the full document, then reads the table name from the second line of
            // TableMappings (index 1), whose second column is the table's field name; the first
            // line plays no part in this. Each row becomes a list of [target name, value text,
            // label] entries for the columns MapTableField maps. Returns the table name, or an
            // empty string when TableMappings has fewer than two lines, the second line lacks a
            // comma, or the table is not in the document.
            var tablename = "";

            try
            {
                // Find the table in the document
                DocumentIndexField? table = null;

                if (TableMappings.Count > 1)
                {
                    var tempStr = TableMappings[1].Split(',');

                    if (tempStr.Length < 2)
                    {
                        WriteLog($"E=>Tablemappings format error (check for = or ','...: {tempStr[0]}", "E");
                        return "";
                    }

                    tablename = tempStr[1].ToUpper();
                    // Exact, case-sensitive FieldName match on the upper-cased name.
                    table = document.Fields.Find(x => x.FieldName.Equals(tablename));

                    if (table == null)
                    {
                        WriteLog($"I=>{tablename} not found", "I");
                        // Logs the document's table fields, as known to Vars.fileCabinet, before
                        // returning an empty name.
                        Tools.GetTables(document);
                        return "";
                    }
                }
                else
                {
                    return "";
                }

                // If the field holds no table object, fieldTable is null and the row loop throws,
                // which the catch wraps into an ArgumentNullException.
                var fieldTable = table?.Item as DocumentIndexFieldTable;

                // go thru the table rows
                zeilen = new List<IList<IList<string>>>();

                // zeilen is replaced rather than appended to, so the caller's earlier list is
                // dropped; each row gets a fresh spalten, and after the loop spalten refers to the
                // last row's list or, with no rows, stays as the caller passed it.
                foreach (var row in fieldTable.Row)
                {

                    if (Vars.tracekey)
                    {
                        Console.WriteLine("---");
                    }

                    spalten = new List<IList<string>>();

                    // go thru columns
                    foreach (var col in row.ColumnValue)
                    {
                        var tempMap = Tools.MapTableField(col.FieldName, TableMappings);

                        // Check if the field should be part of the export
                        if (!string.IsNullOrEmpty(tempMap))
                        {
                            // get the content, if any
                            var tempItem = "";
                            var tempItemLabel = "";

                            // A null cell still produces an entry, with empty value and label, so
                            // every mapped column is present in every row; the label is filled
                            // only for cells that have a value.
                            if (col.Item != null)
                            {
                                tempItem = col.Item.ToString();
                                tempItemLabel = col.FieldLabel;
                            }

                            spalten.Add(new List<string> { tempMap, tempItem, tempItemLabel });
                            if (Vars.tracekey)
                            {
                                Console.WriteLine("     " + col.FieldName + " " + col.FieldLabel + " " + col.Item?.ToString());
                            }
                        }
                    }

                    zeilen.Add(spalten);
                }
            }
            catch (Exception e)
            {
                // The first constructor argument of ArgumentNullException is the parameter name,
                // so the error text travels in ParamName while the message argument is empty; the
                // original exception type is not kept.
                throw new ArgumentNullException("Error on Filltable: " + e.Message, "");
            }

            return tablename;
        }

        /// <summary>
        /// Changes the index values for single document to timestamp.
        /// </summary>
        /// <param name="platformClient">The platform client.</param>
        /// <param name="document">The document.</param>
        /// <param name="updateField">The update field.</param>
        /// <returns></returns>
        public static void ChangeIndexValuesForSingleDocumentToTimestamp(PlatformClient platformClient, FileCabinet fileCabinet, Document document, string updateField, List<string> statusupdateforexport, bool noStamp = false)
        {
            // One timestamp is taken at the start and shared by every field set to 'timestamp' in
            // this call; its format separates minutes and seconds with a dot, so a time part reads
            // like 14:05.09.123.
            var tempStamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm.ss.fff");

            var indexValues = new List<DocumentIndexField>();

            // presence records whether a status line already targets updateField's field, so that
            // field is not added a second time below.
            var presence = false;

            // check for additional status change
            if (statusupdateforexport.Count >= 1)
            {
                try
                {
                    var c = 0;

                    // Each non-comment line has the form FIELD,value or FIELD,timestamp in any
                    // case. A line without a comma aborts the whole method before anything is
                    // written, while a field missing from the cabinet is only logged and skipped.
                    while (c < statusupdateforexport.Count)
                    {
                        // TimeStamp or value?
                        if (statusupdateforexport[c].StartsWith("["))
                        {
                        }
                        else
                        {
                            var tempSx = statusupdateforexport[c].Split(',');

                            // Bug if no exportstatus mapping
                            if (tempSx.Length < 2)
                            {
                                WriteLog("E=>Error on statusupdateforexport line '" + statusupdateforexport[c] + "', correct and repeat run!", "E");
                                return;
                            }

                            var exportStatusField = tempSx[0].ToUpper();
                            // just checking if field exists
                            FileCabinetField? test = fileCabinet.Fields.Find(f => f.DBFieldName == exportStatusField);
                            if (test == null)
                            {
                                WriteLog("E=>Field '" + exportStatusField + "' not found in ChangeIndexValuesForSingleDocumentToTimestamp", "E");
                            }
                            else
                            {
                                // will it be a timestamp?
                                if (tempSx[1].Equals("timestamp", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    indexValues.Add(DocumentIndexField.Create(exportStatusField, tempStamp));
                                }
                                else
                                {
                                    indexValues.Add(DocumentIndexField.Create(exportStatusField, tempSx[1]));
                                }
                            }

                            // updateField may carry a value after a comma, so only its field part
                            // is compared. This check also runs for a field missing from the
                            // cabinet, so such a line still keeps updateField from being added.
                            if (exportStatusField == updateField?.Split(',')[0].ToUpper())
                            {
                                presence = true;
                            }
                        }

                        c++;
                    }
                }
                catch (Exception e)
                {
                    // An exception while reading the lines keeps the fields collected so far, and
                    // the update below still runs with them.
                    Tools.WriteLog("E=>Error " + e.Message + " on adding statusupdate", "E");
                }
            }

            // Add update field if not present
            if (!presence && !string.IsNullOrEmpty(updateField))
            {
                // updateField forms: 'EXPORTED' sets the timestamp, 'STATUS,done' sets 'done',
                // 'STATUS,timestamp' sets the timestamp, and a form with two or more commas also
                // falls back to the timestamp because only exactly two parts are read as field and
                // value.
                var temp = updateField.Split(',');

                var exportStatusField = temp[0].ToUpper();

                var rValue = "";

                if (temp.Length == 2)
                {
                    if (temp[1].Equals("timestamp", StringComparison.InvariantCultureIgnoreCase))
                    {
                        rValue = tempStamp;
                    }
                    else
                    {
                        rValue = temp[1];
                    }
                }
                else
                {
                    rValue = tempStamp;
                }

                FileCabinetField? test = fileCabinet.Fields.Find(f => f.DBFieldName == exportStatusField.ToUpper());

                if (test == null)
                {
                    WriteLog("E=>Field '" + exportStatusField + "' not found in ChangeIndexValuesForSingleDocumentToTimestamp", "E");
                }
                else
                {
                    indexValues.Add(DocumentIndexField.Create(exportStatusField, rValue));
                }

            }

            try
            {
                // ChangeIndexValues is called even when indexValues is empty, for example when
                // every named field was missing from the cabinet.
                platformClient.ChangeIndexValues(document, indexValues);

                // The stamp is placed only after the index change succeeded, only when stamping is
                // enabled in Vars and not suppressed by noStamp, and always at section 0, page 0,
                // layer 0 using the Vars.stamps lines.
                if (Vars.stamp && !noStamp)
                {
                    try
                    {
                        var stampAnnotations = PlaceStampOnDocument(fileCabinet, document, 0, 0, 0, Vars.stamps);

                        if (stampAnnotations == null)
                        {
                            WriteLog("E=>Error on PlaceStampOnDocument", "E");
                            // This exception is caught by the catch just below and logged, so a
                            // stamp failure neither undoes the index change nor reaches the
                            // caller.
                            throw new Exception();
                        }
                    }
                    catch (Exception e)
                    {
                        Tools.WriteLog("E=>Error " + e.Message + " on PlaceStampOnDocument", "E");
                    }
                }

            }

            catch (Exception e)
            {
                // Index update failures are logged with a web client link to the document and
                // rethrown as a new Exception that carries neither the original message nor an
                // inner exception, so the log line holds the cause.
                var exportedDocumentUrl = Tools.GetURL(document.Id.ToString());
                WriteLog($"E=>Error {e.Message} updating document {exportedDocumentUrl}", "E");
                throw new Exception();
            }


        }

        /// <summary>
        /// Empties one index field of a document: keyword fields get an empty keyword list written
        /// through the document's fields relation, and every other type is set to an empty string
        /// through ChangeIndexValues. Failures are logged, not rethrown, unlike in
        /// ChangeSingleIndexValue.
        /// </summary>
        public static void CleanSingleIndexValue(PlatformClient platformClient, FileCabinet fileCabinet, Document document, string updateField)
        {
            try
            {
                if (string.IsNullOrEmpty(updateField))
                {
                    WriteLog("W=>No updatefield found", "W");
                    return;
                }

                // Find updatefield in fileCabinet
                var fieldNameUpper = updateField.ToUpper();
                // The field must exist in the cabinet with an exact upper-case DBFieldName;
                // otherwise an error asks for it to be added and nothing changes.
                var field = fileCabinet.Fields.Find(f => f.DBFieldName == fieldNameUpper);
                if (field == null)
                {
                    WriteLog($"E=>Please insert Field '{updateField}' in your Archive!", "E");
                    return;
                }

                // check type of updatefield
                var ict = Tools.GetItemTypeOfFieldInFileCabinet(fileCabinet, fieldNameUpper);

                if (ict == ItemChoiceType.Keywords)
                {
                    // clean up and return keyword entries
                    DocumentIndexField? docField = document.Fields.Find(x => x.FieldName.Equals(fieldNameUpper));

                    try
                    {
                        // The request carries just this one field, with an empty Keyword list.
                        DocumentIndexFields returnFields = new()
                        {
                            Field = new List<DocumentIndexField>
                            {
                                DocumentIndexField.Create(fieldNameUpper, new DocumentIndexFieldKeywords { Keyword = new List<string>() })
                            }
                        };

                        document.PutToFieldsRelationForDocumentIndexFields(returnFields);

                    }
                    catch (Exception e1)
                    {
                        Tools.WriteLog("E=>Error " + e1.Message + " on adding keyword value in CleanSingleIndexValue", "E");
                        return;
                    }
                }
                else
                {
                    var changes = new List<DocumentIndexField>();

                    try
                    {
                        // An empty string is the cleared value for every non-keyword type, numbers
                        // and dates included.
                        changes.Add(DocumentIndexField.Create(fieldNameUpper, ""));
                        platformClient.ChangeIndexValues(document, changes);
                    }
                    catch (Exception e3)
                    {
                        Tools.WriteLog("E=>Error " + e3.Message + " on adding value in CleanSingleIndexValue", "E");
                        return;
                    }
                }


            }
            catch (Exception e)
            {
                
                WriteLog($"E=>General error {e.Message} on adding value in CleanSingleIndexValue", "E");
            }
        }

        /// <summary>
        /// Sets one index field of a document. Keyword fields get updateValue appended to the
        /// keywords already in the document object, so that object must hold its fields; other
        /// types are replaced through ChangeIndexValues. Keyword failures are only logged, while a
        /// failure on other types is logged twice and rethrown, first as a new Exception and then
        /// by the outer catch.
        /// </summary>
        public static void ChangeSingleIndexValue(PlatformClient platformClient, FileCabinet fileCabinet, Document document, string updateField, string updateValue)
        {

            try
            {
                if (string.IsNullOrEmpty(updateField))
                {
                    WriteLog("W=>No updatefield found", "W");
                    return;
                }

                // Find updatefield in fileCabinet
                var fieldNameUpper = updateField.ToUpper();
                // Same exact upper-case lookup as in CleanSingleIndexValue; a missing field
                // returns without throwing.
                var field = fileCabinet.Fields.Find(f => f.DBFieldName == fieldNameUpper);
                if (field == null)
                {
                    WriteLog($"E=>Please insert Field '{updateField}' in your Archive!", "E");
                    return;
                }

                // check type of updatefield
                var ict = Tools.GetItemTypeOfFieldInFileCabinet(fileCabinet, fieldNameUpper);

                if (ict == ItemChoiceType.Keywords)
                {
                    // add keyword to docfield
                    try
                    {
                        var docField = document.Fields.Find(x => x.FieldName.Equals(fieldNameUpper));

                        // The cast requires the field's Item to be a DocumentIndexFieldKeywords; a
                        // missing field or a field without a keyword list throws here and ends in
                        // the logged catch. The document object's own keyword list is modified
                        // before the write, and an existing keyword is added again without a
                        // check.
                        var keywords = (DocumentIndexFieldKeywords)docField.Item;

                        keywords.Keyword.Add(updateValue);

                        DocumentIndexFields returnFields = new()
                        {
                            Field = new List<DocumentIndexField>()
                            {
                                docField
                            }
                        };

                        document.PutToFieldsRelationForDocumentIndexFields(returnFields);

                    }
                    catch (Exception e1)
                    {
                        Tools.WriteLog("E=>Error " + e1.Message + " on adding keyword value in ChangeSingleIndexValue", "E");
                        return;
                    }
                }
                else
                {
                    var changes = new List<DocumentIndexField>();

                    try
                    {
                        changes.Add(DocumentIndexField.Create(fieldNameUpper, updateValue));
                        platformClient.ChangeIndexValues(document, changes);
                    }
                    catch (Exception ec)
                    {
                        // The document link is built before rethrowing so the log names the
                        // document that failed.
                        var exportedDocumentUrl = Tools.GetURL(document.Id.ToString());
                        Tools.WriteLog($"E=>Error {ec.Message} on adding value in ChangeSingleIndexValue on {exportedDocumentUrl}", "E");
                        throw new Exception("Error adding value in ChangeSingleIndexValue");
                    }
                }


            }
            catch (Exception e)
            {
                WriteLog($"E=>General error {e.Message} on adding value in ChangeSingleIndexValue", "E");
                // Rethrows unchanged, so callers receive the exception raised by the inner catch,
                // or whatever else failed.
                throw;
            }
        }

        /// <summary>
        /// Replaces each of tilde, double quote, #, %, &amp;, *, colon, &lt;, &gt;, ?, slash,
        /// backslash, {, | and } with an underscore, one Replace per character, so 'a:b/c.pdf'
        /// becomes 'a_b_c.pdf'; other characters, spaces included, are kept.
        /// </summary>
        public static string CleanFileName(string targetFile)
        {
            targetFile = targetFile.Replace("~", "_");
            targetFile = targetFile.Replace("\"", "_");
            targetFile = targetFile.Replace("#", "_");
            targetFile = targetFile.Replace("%", "_");
            targetFile = targetFile.Replace("&", "_");
            targetFile = targetFile.Replace("*", "_");
            targetFile = targetFile.Replace(":", "_");
            targetFile = targetFile.Replace("<", "_");
            targetFile = targetFile.Replace(">", "_");
            targetFile = targetFile.Replace("?", "_");
            targetFile = targetFile.Replace("/", "_");
            targetFile = targetFile.Replace(@"\", "_");
            targetFile = targetFile.Replace("{", "_");
            targetFile = targetFile.Replace("|", "_");
            targetFile = targetFile.Replace("}", "_");

            // cut datevfilename if eventually pdf added
            if (targetFile.EndsWith(".pdf.pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                // A doubled extension loses only its last four characters: 'x.PDF.pdf' becomes
                // 'x.PDF', and only one repetition goes, so 'x.pdf.pdf.pdf' becomes 'x.pdf.pdf'.
                targetFile = targetFile.Substring(0, targetFile.Length - 4);
                if (Vars.trace) { WriteLog("T=>-pdf cutten: " + targetFile, "T"); }
            }
            return targetFile;
        }

        /// <summary>
        /// Turns a non-breaking space and the same special characters as CleanFileName into spaces
        /// and keeps only the text before the first space, so '4711/2' gives '4711' and 'ID 12'
        /// gives 'ID'. Input that starts with one of those characters gives an empty string.
        /// </summary>
        private static string CleanDocid(string docid)
        {
            // need to replace invalid chars first

            docid = docid.Replace("\u00A0", " ");
            docid = docid.Replace("~", " ");
            docid = docid.Replace("\"", " ");
            docid = docid.Replace("#", " ");
            docid = docid.Replace("%", " ");
            docid = docid.Replace("&", " ");
            docid = docid.Replace("*", " ");
            docid = docid.Replace(":", " ");
            docid = docid.Replace("<", " ");
            docid = docid.Replace(">", " ");
            docid = docid.Replace("?", " ");
            docid = docid.Replace("/", " ");
            docid = docid.Replace(@"\", " ");
            docid = docid.Replace("{", " ");
            docid = docid.Replace("|", " ");
            docid = docid.Replace("}", " ");

            var tempStr = docid.Split(' ');
            docid = tempStr[0];
            return docid;
        }

        /// <summary>
        /// Replaces every character that is not an ASCII letter, digit, _, @, $ or # with an
        /// underscore, so 'Net amount-1' becomes 'Net_amount_1' and letters such as umlauts are
        /// replaced as well. Null input makes Regex.Replace throw ArgumentNullException, which the
        /// catch turns into a null result.
        /// </summary>
        public static string CleanSQLName(string attributeName)
        {
            try
            {
                attributeName = Regex.Replace(attributeName, "[^a-zA-Z0-9_@$#]", "_");
                attributeName = attributeName.Replace("-", "_");
                return attributeName;
            }
            catch
            {
                return attributeName;
            }
        }

        /// <summary>
        /// Appends one condition per non-comment exportfilter line of the form FIELD,value to the
        /// given query and returns the same object. Only the text between the first and second
        /// comma is used as the value, so a value containing a comma is cut there. An exception
        /// stops the remaining lines, but conditions added before it stay in the query.
        /// </summary>
        public static DialogExpression AddQuery(DialogExpression query, List<string> exportfilter)
        {
            try
            {
                // add items from ifilter

                foreach (string tempFilter in exportfilter)
                {
                    // check for comment
                    if (tempFilter.StartsWith("["))
                    {
                        continue;
                    }

                    var vFilter = tempFilter.Split(',');

                    var fieldName = vFilter[0].ToUpper();
                    var fieldValue = vFilter[1];

                    // check on date between
                    var betweenPos = fieldValue.ToUpper().IndexOf("BETWEEN");
                    // A value containing BETWEEN in any case becomes a range condition. For
                    // 'BETWEEN 1 AND 9', betweenPos is 0 and andPos 10, so date1 is the single
                    // character at position 8, '1', and date2 starts at 14, '9'. The arithmetic
                    // expects single spaces around both operands, and IndexOf takes the first AND
                    // anywhere in the value.
                    if (betweenPos != -1)
                    {
                        var andPos = fieldValue.ToUpper().IndexOf("AND");
                        var date1 = fieldValue.Substring(betweenPos + 8, andPos - 9 - betweenPos);
                        var date2 = fieldValue.Substring(andPos + 4);

                        query.Condition.Add(DialogExpressionCondition.Create(fieldName, date1, date2));
                        if (Vars.trace) { WriteLog($"I=>Searching in {fieldName} between {date1} and {date2}", "T"); }
                    }
                    else
                    {
                        query.Condition.Add(DialogExpressionCondition.Create(fieldName, fieldValue));
                        if (Vars.trace) { WriteLog("I=>Searching for " + fieldValue + " in " + fieldName, "T"); }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog("E=>Error adding exportfilter in AddQuery: " + e.Message, "E");
            }

            return query;
        }

        /// <summary>
        /// Accepts a value only if it parses as an Int32 with NumberStyles.Any under the invariant
        /// culture and then as a decimal with a decimal point in de-DE or en-US. So '12', '12.00'
        /// and '1,234' are numeric, '12.5' is not because int parsing rejects a non-zero fraction,
        /// '-3' is not because the decimal step allows no sign, and 10000000000 is not because it
        /// exceeds Int32. ' 12' fails too, since only the int step trims; null throws from Trim
        /// before the try.
        /// </summary>
        public static bool IsNumeric(string input)
        {
            //Check for integer or decimal
            var whole = int.TryParse(input.Trim(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var num);

            if (whole)
            {
                try
                {
                    var number = decimal.TryParse(input, NumberStyles.AllowDecimalPoint,
                        CultureInfo.GetCultureInfo("de-DE"), out var result);
                    var number1 = decimal.TryParse(input, NumberStyles.AllowDecimalPoint,
                        CultureInfo.GetCultureInfo("en-US"), out var result1);
                    if (number || number1)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }


            return false;
        }

        /// <summary>
        /// Adds a prefix.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="prefix">The prefix.</param>
        /// <returns></returns>
        public static string AddPrefix(string value, string prefix)
        {
            // check whitespaces ... and datevprefix
            return prefix + value.Trim();
        }

        /// <summary>
        /// Lists the update values.
        /// </summary>
        /// <param name="indexValues">The index values.</param>
        /// <returns></returns>
        public static string ListUpdateValues(List<DocumentIndexField> indexValues)
        {
            // Builds a one-line summary such as Amount='12' Status='done' followed by a trailing
            // space, using each field's label or, when the label is empty, its name.
            string retVal = "";

            if (indexValues == null)
            {
                return "";
            }

            foreach (DocumentIndexField temp in indexValues)
            {
                if (temp == null)
                {
                    continue;
                }

                // Fields with IsNull set are left out, so cleared values do not appear in the
                // summary.
                if (temp.IsNull)
                {
                    continue;
                }

                string tempLabel = temp.FieldLabel;
                if (string.IsNullOrEmpty(tempLabel))
                {
                    tempLabel = temp.FieldName;
                }
                retVal = retVal + tempLabel + "='" + temp.Item.ToString() + "' ";
            }

            return retVal;

        }

        /// <summary>
        /// Move a file in a subfolder
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        /// 
        public static bool MoveDoneToFolder(string file)
        {
            // Moves file into the subfolder Vars.donefolder beside it, creating the folder when
            // needed. An empty Vars.donefolder only triggers a warning, and the method continues
            // with the combined path.
            if (string.IsNullOrEmpty(Vars.donefolder))
            {
                WriteLog($"W=>-move used without subfoldername", "W");
            }

            // Ziel-Ordner
            string directory = Path.GetDirectoryName(file);
            string justname = Path.GetFileName(file);

            // Neuer Pfad mit Unterordner
            string newdirectory = Path.Combine(directory, Vars.donefolder);

            // Falls der Unterordner nicht existiert, erstelle ihn
            if (!Directory.Exists(newdirectory))
            {
                try
                {
                    Directory.CreateDirectory(newdirectory);
                    Tools.WriteLog($"I=>Directory created: {newdirectory}", "I");
                }
                catch (Exception e)
                {
                    Tools.WriteLog($"E=>Error creating directory {newdirectory}: {e.Message}", "E");
                    return false;
                }
            }

            // Sichere neuer Dateiname im Unterordner
            string newFilePath = Path.Combine(newdirectory, justname);

            try
            {
                // Copy with overwrite followed by delete replaces an existing file of the same
                // name in the subfolder. If the delete fails after the copy, false is returned
                // while the copy already exists.
                File.Copy(file, newFilePath, true);

                File.Delete(file); // lösche original nach Erfolg!

                Tools.WriteLog($"I=>'{justname}' moved from '{directory}' to subfolder '{Vars.donefolder}'", "I");
            }
            catch (Exception e)
            {
                Tools.WriteLog($"E=>Error moving '{file}' to folder '{newdirectory}': {e.Message}", "E");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds keys with dictionaries.
        /// </summary>
        /// <param name="platformClient">The platform client.</param>
        /// <param name="fileCabinet">The file cabinet.</param>
        /// <param name="importfilter">The importfilter.</param>
        /// <param name="creditFilter">The credit filter.</param>
        /// <param name="debitFilter">The debit filter.</param>
        /// <param name="searchCriteria">The search criteria.</param>
        /// <param name="SEPAfieldList">The sepafield list.</param>
        /// <param name="SepaValues">The sepa values.</param>
        /// <param name="key">The key.</param>
        /// <param name="Mark">The mark.</param>
        /// <param name="newKey"></param>
        /// <param name="rc">The return value</param>
        /// <returns></returns>
        public static List<Document> FindKeysWithDict(PlatformClient platformClient, FileCabinet fileCabinet,
            List<string> importfilter, string creditFilter, string debitFilter, List<string> searchCriteria,
            List<string> SEPAfieldList, SepaValues SepaValues, string key, TaldavanDebitCreditMark Mark,
            ref string newKey, ref int rc)
        {
            // Find returns new Document or null
            List<Document> result = new();

            // Tries the SEPA text fields named in SEPAfieldList, in list order, as search text for
            // FindDocsUsingDict and stops at the first field whose search finds any document.
            // Names are matched case-sensitively against SUBJECT, INVOICEID and COMMENTS; any
            // other name logs an error and returns the current list, which is always empty then,
            // because a non-empty list ends the loop.
            string analyzeString = "";

            foreach (string sepaField in SEPAfieldList)
            {
                var tempString = "";

                switch (sepaField)
                {
                    case "SUBJECT":
                        tempString = SepaValues.Subject.SepaValue;
                        break;
                    case "INVOICEID":
                        tempString = SepaValues.InvoiceID.SepaValue;
                        break;
                    case "COMMENTS":
                        tempString = SepaValues.Comments.SepaValue;
                        break;
                    default:
                        WriteLog($"E=>Unknown SEPA-entry in MapSepaFields: {sepaField}", "E");
                        return result;
                }


                // Empty SEPA values are skipped without a search; newKey is passed by ref through
                // every attempt, so a key already found is skipped when a later field contains it
                // again.
                if (!string.IsNullOrEmpty(tempString))
                {
                    analyzeString = tempString;

                    if (Vars.trace) { Tools.WriteLog($"T=>Searching {key} in '{analyzeString}'", "T"); }

                    result = FindDocsUsingDict(platformClient, fileCabinet, importfilter, creditFilter,
                    debitFilter, searchCriteria, analyzeString, key, Mark, ref newKey);

                    if (result.Count > 0)
                    {
                        break;
                    }
                }
            }

            // analyzeString keeps the last non-empty value searched; it stays empty only when
            // every listed field was empty, and only that case is reported.
            if (string.IsNullOrEmpty(analyzeString))
            {
                WriteLog("E=>Did not find valid -k '" + key + "' for importmappingsmt940", "E");
            }

            return result;
        }

        /// <summary>
        /// Searches documents whose key field equals values taken from a payment text. If none of
        /// searchCriteria occurs in the upper-cased text, the whole text is used as the key value.
        /// Otherwise each occurrence of each matching criterion yields a candidate, the first word
        /// after it cut at the first comma; a candidate that finds exactly one document adds it to
        /// the result and becomes newKey. If the last candidate found nothing, the leading run of
        /// word characters and hyphens is tried as a final fallback.
        /// </summary>
        private static List<Document> FindDocsUsingDict(PlatformClient platformClient, FileCabinet fileCabinet,
            List<string> importfilter, string creditFilter, string debitFilter, List<string> searchCriteria,
            string analyzeString, string key, TaldavanDebitCreditMark mark, ref string newKey)
        {
            analyzeString = analyzeString.ToUpper();

            // The text and each criterion are upper-cased for this test and the FindAll below;
            // AllIndexesOf and the Replace further down use the criterion as stored.
            bool found = searchCriteria.Any(x => analyzeString.Contains(x.ToUpper()));

            List<Document> result = new();
            List<string> locAmount = new();
            bool doubleKeys = false;

            try
            {
                if (found)
                {
                    List<int> al = new();

                    List<Document> Dd1 = new();

                    // Trying to get a hit with search criteria
                    List<string> entries = searchCriteria.FindAll(x => analyzeString.Contains(x.ToUpper()));

                    // Got one ore more criteria hits 
                    foreach (var searchCrit in entries)
                    {
                        // (firstly), collect all the positions with the searchstring

                        al = AllIndexesOf(analyzeString, searchCrit).ToList();

                        // more than one matching criteria 
                        if (al.Count > 1)
                        {
                            // doubleKeys notes that one criterion occurs more than once in the
                            // text; it later suppresses the error logged when more than one
                            // document was collected.
                            doubleKeys = true;
                        }

                        // at least one relevant entry but maybe more

                        for (var i = 0; i < al.Count; i++)
                        {
                            int b = al[i];

                            int x1 = analyzeString.IndexOf(searchCrit, b);
                            // For criterion 'INV' in 'INV 4711/A 12,50', Sub1 is the remainder
                            // 'INV 4711/A 12,50', Sub2 after removing every 'INV' and trimming is
                            // '4711/A 12,50', and splitting at spaces gives '4711/A' and '12,50'.
                            string Sub1 = analyzeString.Substring(x1);  // -> test: 2000212073 Guthaben Dauer -6,00

                            // replace criteria
                            string Sub2 = Sub1.Replace(searchCrit, string.Empty).Trim(); // -> test: 2000212073

                            var Sub3 = Sub2.Split(' ');

                            if (Sub3.Length > 1)
                            {
                                // check on decimal
                                if (IsNumeric(String2Decimal(Sub3[1])))
                                {
                                    locAmount.Add(Sub3[1]);
                                }
                                else
                                {
                                    locAmount.Add("");
                                }
                            }
                            else
                            {
                                locAmount.Add("");
                            }

                            // The first word is cut at its first comma, so '4711,' becomes '4711'.
                            Sub3 = Sub3[0].Split(',');

                            if (Sub3.Length != 0)
                            {
                                //Sub3[0] contains possible match -> Search other entries.
                                Sub2 = Sub3[0].Trim();
                            }

                            // Remove Trailing Commas
                            Sub3 = Sub2.Split(',');

                            if (Sub3.Length != 0)
                            {
                                //Sub3[0] contains possible match -> Search other entries.
                                Sub2 = Sub3[0].Trim();
                            }

                            // A candidate equal to newKey was already used, by an earlier
                            // occurrence or by the caller's previous search, and is skipped.
                            if (newKey == Sub2)
                            {
                                continue;
                            }


                            if (Vars.trace) { WriteLog($"T=>Found '{Sub2}' with searchstring '{searchCrit}' in '{Sub1}'", "T"); }

                            // Search cascade for one candidate: the value as is, then, when it
                            // contains a slash and nothing was found, the part before the first
                            // slash ('4711/A' becomes '4711'), then a wildcard search such as
                            // '*4711*' on whatever value the previous step left.
                            Dd1 = FindWithKeyAndFilter(platformClient, fileCabinet, Sub2, key, importfilter, creditFilter, debitFilter, mark);


                            if (Dd1.Count == 0)
                            {
                                // retry, try left side of a '/'
                                if (Sub2.IndexOf('/') != -1)
                                {
                                    Sub3 = Sub2.Split('/');

                                    if (Sub3.Length != 0)
                                    {
                                        //Sub3[0] contains possible match -> Search other entries.
                                        Sub2 = Sub3[0].Trim();

                                        if (Vars.trace) { WriteLog($"T=>Searching with '{key}' = '{Sub2}'", "T"); }
                                        Dd1 = FindWithKeyAndFilter(platformClient, fileCabinet, Sub2, key, importfilter, creditFilter, debitFilter, mark);
                                    }
                                }
                            }


                            // retry with wildcard
                            if (Dd1.Count == 0)
                            {
                                if (Vars.trace) { WriteLog($"T=>Searching with '{key}' = '*{Sub2}*'", "T"); }
                                Dd1 = FindWithKeyAndFilter(platformClient, fileCabinet, "*" + Sub2 + "*", key, importfilter, creditFilter, debitFilter, mark);
                            }


                            // found more than one entry - we go to next entry ...
                            if (Dd1.Count > 1)
                            {
                                // Two or more hits make the candidate ambiguous; it is skipped and
                                // newKey stays as it was.
                                continue;
                            }

                            if (Dd1.Count == 1)
                            {
                                // Exactly one hit: the candidate becomes newKey and its document
                                // is added; later candidates can add further documents to the same
                                // result.
                                newKey = Sub2;
                                result.Add(Dd1[0]);
                            }
                        }
                    }

                    // No result: Last search: Taking first sequence up to space or proper character

                    if (Dd1.Count == 0)
                    {
                        // Dd1 holds the hits of the last candidate only, so this fallback also
                        // runs when earlier candidates already filled result. The pattern takes
                        // the leading word characters and hyphens of the text: for 'INV 4711' it
                        // is 'INV', and text starting with a space gives an empty value.
                        var match = Regex.Match(analyzeString, @"^([\w\-]+)");
                        var Sub2 = match.ToString();

                        if (Vars.trace) { WriteLog($"T=>Searching with '{key}' = '{Sub2}'", "T"); }

                        Dd1 = FindWithKeyAndFilter(platformClient, fileCabinet, Sub2, key, importfilter,
                            creditFilter, debitFilter, mark);

                        // Reduce to one hit setting
                        if (Dd1.Count > 0)
                        {
                            newKey = Sub2;
                            result.Add(Dd1[0]);
                            return result;
                        }

                    }

                }
                else
                {

                    // With no criterion in the text, the whole upper-cased text is the key value
                    // and the result of FindWithKeyAndFilter is taken unchanged.
                    result = FindWithKeyAndFilter(platformClient, fileCabinet, analyzeString, key, importfilter,
                                creditFilter, debitFilter, mark);
                }
            }
            catch (Exception e)
            {
                // Errors, including server failures from the searches, are logged and the
                // documents collected so far are returned.
                WriteLog("E=>Error in FindKey: " + e.Message, "E");
            }

            if(result.Count > 1)
            {
                if (doubleKeys)
                {
                    // ok
                }
                else
                {
                    // More than one document without a repeated criterion is reported as an error,
                    // but the list is still returned, so the caller must check its count.
                    WriteLog($"Achtung! Mehrere Belege mit '{key}'='{newKey}' gefunden! Kein Update!", "E");
                }
            }
            else if (result.Count == 1)
            {
                doubleKeys = false;
            }

            return result;
        }

        /// <summary>
        /// Finds the with key and filter.
        /// </summary>
        /// <param name="platformClient"></param>
        /// <param name="fileCabinet"></param>
        /// <param name="keyValue"></param>
        /// <param name="key"></param>
        /// <param name="importfilter"></param>
        /// <param name="creditFilter"></param>
        /// <param name="debitFilter"></param>
        /// <param name="mark"></param>
        /// <returns></returns>
        public static List<Document> FindWithKeyAndFilter(PlatformClient platformClient, FileCabinet fileCabinet,
            string keyValue,
            string key,
            List<string> importfilter,
            string creditFilter,
            string debitFilter,
            TaldavanDebitCreditMark mark)
        {

            // The first query combines key=keyValue with the import filters only and asks for two
            // documents, which is enough to tell no hit, one hit and several hits apart.
            var query = new DialogExpression
            {
                Operation = DialogExpressionOperation.And,
                Condition = new List<DialogExpressionCondition>
                {
                    DialogExpressionCondition.Create(key, keyValue)
                },
                Count = 2
            };

            query = AddFilter(query, importfilter, creditFilter, debitFilter, mark, true);

            List<Document> Dd1 = ReadDW(platformClient, fileCabinet.Name, false, query);

            // reduce searching: If more than one entries were found, we search with credit/debit filter only
            if (Dd1.Count > 1)
            {
                // With several hits the second AddFilter call appends to the same query, so the
                // import conditions appear twice and the credit or debit condition for mark is
                // added. Its result replaces the first only when it narrows the hits to exactly
                // one; otherwise the several documents of the first search are returned.
                query = AddFilter(query, importfilter, creditFilter, debitFilter, mark);
                List<Document> Dd2 = ReadDW(platformClient, fileCabinet.Name, false, query);

                if (Dd2.Count == 1)
                {
                    Dd1 = Dd2;
                }
            }

            return Dd1;
        }

        /// <summary>
        /// Adds a filter.
        /// </summary>
        /// <param name="query">The query</param>
        /// <param name="importfilter">The importfilter</param>
        /// <param name="creditFilter">The creditfilter</param>
        /// 
        /// <param name="debitFilter">The debitfilter</param>
        /// <param name="mark">the incoming sepa mark</param>
        /// <returns></returns>
        private static DialogExpression AddFilter(DialogExpression query, List<string> importfilter, string creditFilter, string debitFilter, TaldavanDebitCreditMark mark, Boolean withoutMark = false)
        {
            // add items from ifilter
            // Not working if DATETIMERANGE ...
            try
            {


                // Import filter lines FIELD,value are added as conditions without upper-casing the
                // field name, unlike in AddQuery. A line without a comma throws, which stops the
                // remaining lines but keeps those already added.
                foreach (string tempFilter in importfilter)
                {
                    // check for comment
                    if (tempFilter.StartsWith("["))
                    {
                        continue;
                    }

                    var vFilter = tempFilter.Split(',');

                    query.Condition.Add(DialogExpressionCondition.Create(vFilter[0], vFilter[1]));
                }
            }
            catch (Exception e)
            {
                WriteLog("E=>Error adding importfilter: " + e.Message, "E");

            }

            // add items from creditFilter and debitFilter

            if (!withoutMark)
            {
                // The credit or debit condition is added only when withoutMark is false and both
                // filters are configured; the filter matching mark is used, and any other mark
                // value adds nothing.
                if (!String.IsNullOrEmpty(creditFilter) && !String.IsNullOrEmpty(debitFilter))
                {
                    try
                    {
                        if (mark == TaldavanDebitCreditMark.Credit)
                        {
                            var vFilter = creditFilter.Split(',');
                            query.Condition.Add(DialogExpressionCondition.Create(vFilter[0], vFilter[1]));
                        }
                        else if (mark == TaldavanDebitCreditMark.Debit)
                        {
                            var vFilter = debitFilter.Split(',');
                            query.Condition.Add(DialogExpressionCondition.Create(vFilter[0], vFilter[1]));
                        }
                    }
                    catch (Exception e)
                    {
                        Tools.WriteLog("E=>Error filtering credit/debit: " + e.Message, "E");
                    }
                }
            }


            return query;
        }



        /// <summary>
        /// Alls the indexes of.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
       
        static IEnumerable<int> AllIndexesOf(string str, string value)
        {

            // An empty search value yields a single 0 and stops, since IndexOf would otherwise
            // match an empty value at every position.
            if (String.IsNullOrEmpty(value))
            {
                yield return 0;
                yield break;
            }

            int index = 0;
            for (; ; )
            {
                index = str.IndexOf(value, index);
                if (index == -1)
                {
                    break;
                }
                yield return index;

                // Searching resumes after each match, so matches do not overlap: 'ABAB' with 'AB'
                // gives 0 and 2, 'AAA' with 'AA' gives only 0. This IndexOf overload compares with
                // the current culture.
                index += value.Length;
            }
        }

        /// <summary>
        /// Maps the sepa update fields.
        /// </summary>
        /// <param name="SepaImportMappings">The SEPA import mappings.</param>
        /// <param name="SepaValues">The SEPA values.</param>
        /// <param name="rc">The return value.</param>
        /// <returns></returns>
        public static SepaValues MapSepaUpdateFields(List<string> SepaImportMappings, SepaValues SepaValues, ref int rc)
        {
            try
            {
                // Each non-comment line SEPAKEY,DocuWareField stores the DocuWare field name in
                // the matching SepaValues entry; keys must be upper case exactly as listed.
                // SepaValues is changed in place and also returned. A line with fewer than two
                // columns or an unknown key sets rc to 1 and stops, keeping the assignments from
                // earlier lines.
                foreach (string tempMap in SepaImportMappings)
                {
                    // check for comment
                    if (tempMap.StartsWith("["))
                    {
                        continue;
                    }

                    string[] Entry = tempMap.Split(',');

                    if (Entry.Length < 2)
                    {
                        WriteLog($"E=>Check your importmappingssepa: {tempMap}", "E");
                        rc = 1;
                        return SepaValues;
                    }

                    var sepaFields = Entry[0];
                    var dwField = Entry[1];

                    switch (sepaFields)
                    {
                        case "AMOUNT":
                            SepaValues.Amount.DwName = dwField;
                            break;
                        case "BIC":
                            SepaValues.BIC.DwName = dwField;
                            break;
                        case "IBAN":
                            SepaValues.IBAN.DwName = dwField;
                            break;
                        case "DEBTOR":
                            SepaValues.Debtor.DwName = dwField;
                            break;
                        case "INVOICEID":
                            SepaValues.InvoiceID.DwName = dwField;
                            break;
                        case "SUBJECT":
                            SepaValues.Subject.DwName = dwField;
                            break;
                        case "COMMENTS":
                            SepaValues.Comments.DwName = dwField;
                            break;
                        case "AGBIC":
                            // AGBIC stores the field name in Name, while every other key sets
                            // DwName.
                            SepaValues.AGBIC.Name = dwField;
                            break;
                        case "AGIBAN":
                            SepaValues.AGIBAN.DwName = dwField;
                            break;
                        case "PAYDATE":
                            SepaValues.Paydate.DwName = dwField;
                            break;
                        default:
                            WriteLog($"E=>Unknown SEPA-entry in MapSepaUpdateFields: {sepaFields}", "E");
                            rc = 1;
                            return SepaValues;
                    }
                }
            }
            catch (Exception e1)
            {
                WriteLog($"E=>Error MapSepaUpdateFields: {e1.Message}", "E");
                // Unexpected errors also set rc to 1; rc is only ever set to 1 here, never reset,
                // so the caller must initialise it.
                rc = 1;
            }

            return SepaValues;
        }

        /// <summary>
        /// Adds a single sepa value
        /// </summary>
        /// <param name="SEPAobject">The object to populate with a sepaValue</param>
        /// <param name="newValue">the new value</param>
        /// <param name="rc"></param>
        /// <returns></returns>
        /// 
        public static object AddSingleSepaValue(object SEPAobject, string newValue, ref int rc)
        {
            // Stores newValue into a SepaDecimal, SepaString or SepaDatetime object, chosen by the
            // runtime type name, and returns the same object. Any other type or a conversion error
            // sets rc to 1 and leaves the object's value as it was.
            var en = new CultureInfo("en-US");
            var de = new CultureInfo("de-DE");

            var styles = NumberStyles.AllowDecimalPoint;

            try
            {
                Type temptype = SEPAobject.GetType();
                switch (temptype.Name)
                {
                    case "SepaDecimal":
                        SepaDecimal TempObject = (SepaDecimal)SEPAobject;

                        decimal result = 0.0m;
                        // The text is read with en-US rules (decimal point, no sign) and rewritten
                        // in de-DE, so '12.50' becomes '12,50'; that text is then converted by
                        // Convert.ToDecimal with the current culture. Text en-US cannot read
                        // becomes 0, so '-5' or '12,50' end up as 0.
                        if (decimal.TryParse(newValue, styles, en, out result))
                        {
                            newValue = result.ToString(de);
                        }
                        else
                        {
                            newValue = result.ToString();
                        }

                        TempObject.SepaValue = Convert.ToDecimal(newValue);
                        break;
                    case "SepaString":
                        SepaString TempObjectS = (SepaString)SEPAobject;
                        TempObjectS.SepaValue = newValue;
                        break;
                    case "SepaDatetime":
                        SepaDatetime TempObjectD = (SepaDatetime)SEPAobject;
                        // Dates are parsed with de-DE rules, day before month; a parse failure
                        // throws into the catch and sets rc.
                        var tempD = Convert.ToDateTime(newValue, de);
                        TempObjectD.SepaValue = tempD;
                        break;

                    default:
                        WriteLog("E=>Wrong object type in AddSingleSepaValue - should never happen", "E");
                        rc = 1;
                        return SEPAobject;
                }

                return SEPAobject;
            }
            catch (Exception e)
            {
                WriteLog("E=>Error on AddSingleSepaValue: " + e.Message, "E");
                rc = 1;
                return SEPAobject;
            }
        }

        /// <summary>
        /// Downloads Document content, first tries with annotations (if requested).
        /// </summary>
        /// <param name="document">The document to download</param>
        /// <param name="keepAnnotations">Wether to keep annotations on the download</param>
        /// <param name="type">Optional parameter to request PDF or ZIP dependent on document type (if not set, always downloads as PDF)</param>
        /// <returns></returns>
        public static FileDownloadResult DownloadDocumentContent(Document document, bool keepAnnotations, string type = "PDF", string eInvoiceField = "", bool forcePDF = false)
        {
            // Get the document from self relation
            if (document.FileDownloadRelationLink == null)
            {
                // A document object without a download link is replaced by the fully fetched
                // document, whose Sections and Fields the following decisions read.
                document = document.GetDocumentFromSelfRelation();
            }

            // xinvoicedocument marks a multi-section document whose first section is XML while
            // FirstSectionOnly is enabled; it is then downloaded as that first section only, in
            // its stored format.
            var xinvoicedocument = false;

            if (document.Sections.Count > 1)
            {
                var firstSection = document.Sections[0].GetSectionFromSelfRelation();

                if ((firstSection.ContentType ?? "").Equals("application/xml", StringComparison.OrdinalIgnoreCase))
                {
                    // With FirstSectionOnly off, an XML first section only causes a warning and
                    // the whole document is downloaded as usual.
                    if (!IEFSuite.belegtransfersettings.FirstSectionOnly)
                    {
                        WriteLog(
                            $"W=>Assuming XML file (DocID:{document.Id}) is a xinvoice - consider setting FirstSectionOnly in belegtransfersettings to true!",
                            "W");
                    }
                    else
                    {
                        xinvoicedocument = true;
                    }
                }
            }

            var isEInvoice = IsEInvoiceDocument(document, eInvoiceField);
            // The stored original is requested only when annotations were asked for, the document
            // is flagged as an e-invoice through eInvoiceField and forcePDF is off; annotations
            // are then switched off for the request.
            var downloadOriginal = keepAnnotations && isEInvoice && !forcePDF;

            var downloadType = FileDownloadType.PDF;
            if (downloadOriginal)
            {
                downloadType = FileDownloadType.Auto;
                keepAnnotations = false;

                WriteLog(
                    $"I=>DocID {document.Id}: e-invoice (field '{eInvoiceField}'); downloading original (set forcePDF=true to burn annotations)",
                    "I");
            }
            else if (!keepAnnotations)                                              // no annotations to keep, but no e-invoice?
            {
                
                // Without annotations to keep, a document whose DWEXTENSION field is '.pdf' in any
                // case is fetched with Auto; a missing field or any error leaves PDF.
                try
                {
                    var doccabfile = document.Fields?.Find(x => x.FieldName.Equals("DWEXTENSION"));

                    if (doccabfile != null && doccabfile.Item != null && doccabfile.Item.ToString().Equals(".pdf", StringComparison.InvariantCultureIgnoreCase)){
                    
                        downloadType = FileDownloadType.Auto;
                    }
                     
                }
                catch
                {
                    // nothing  
                }

                // but a zip/xml/xinvoice
                if ((string.Equals(type, "Auto", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type, "zip", StringComparison.OrdinalIgnoreCase)) || xinvoicedocument)
                {
                    // type 'Auto' or 'zip' in any case, or an XML first section, also selects
                    // Auto; other type values, including the default 'PDF', change nothing. When
                    // annotations are kept and the document is not an e-invoice, none of this runs
                    // and a PDF with annotations is requested.
                    downloadType = FileDownloadType.Auto;
                }
                
            }

            // Layers always come from the shared belegtransfer settings, whatever keepAnnotations
            // is.
            var downloadParameters = new FileDownload
            {
                TargetFileType = downloadType,
                KeepAnnotations = keepAnnotations,                                  // use keepAnnotations, so users can specify to keep the annotations
                Layers = IEFSuite.belegtransfersettings.belegtransferLayerList
            };

            // Writes the effective keepAnnotations back into the shared settings, so later code
            // reading belegtransferKeepAnnotations sees false after an e-invoice download even
            // when annotations were requested.
            IEFSuite.belegtransfersettings.belegtransferKeepAnnotations = keepAnnotations;

            // new Section stuff

            DeserializedHttpResponse<Stream> stream;

            if (IEFSuite.belegtransfersettings.FirstSectionOnly || xinvoicedocument)
            {
                // The sections list is fetched again here; with no sections the method returns
                // null, otherwise only the first section is downloaded.
                Section[] sections = document.GetSectionsFromSectionsRelation().Section.ToArray();

                if (sections.Length == 0)
                {
                    WriteLog($"E=>No sections found for document {document.Id}!", "E");
                    return null;
                }

                var docSection = sections[0];
                if (docSection.FileDownloadRelationLink == null)
                {
                    docSection = docSection.GetSectionFromSelfRelation();
                }

                // .Result blocks the calling thread until the download finishes, and a failure
                // inside the task surfaces as an AggregateException. An unsuccessful status then
                // returns null; on success the caller receives the open stream and must dispose
                // it.
                stream = docSection.PostToFileDownloadRelationForStreamAsync(downloadParameters).Result;
            }
            else
            {
                // Download the file
                stream = document.PostToFileDownloadRelationForStreamAsync(downloadParameters).Result;
            }


            // Check result
            if (!stream.IsSuccessStatusCode)
            {
                // Return the result with nullvalues
                return null;
            }

            // Get headers
            var headers = stream.ContentHeaders;
            // Create the download result and return it directly
            return new FileDownloadResult
            {
                Stream = stream.Content,
                ContentLength = headers?.ContentLength,
                ContentType = headers?.ContentType.MediaType,
                FileName = stream.GetFileNameSafe()
            };


        }

        /// <summary>
        /// A document counts as an e-invoice when the field named eInvoiceField, matched ignoring
        /// case, has a non-empty value other than false, no, n or 0 in any case. So 'true', 'X' or
        /// '1' count, while an empty or missing field, 'No' or '0' do not, and an empty
        /// eInvoiceField turns the check off.
        /// </summary>
        private static bool IsEInvoiceDocument(Document document, string eInvoiceField)
        {
            var fieldName = (eInvoiceField ?? "").Trim();
            if (string.IsNullOrWhiteSpace(fieldName) || document?.Fields == null)
            {
                return false;
            }

            var field = document.Fields.Find(f =>
                f != null &&
                f.FieldName != null &&
                f.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

            var raw = (field?.Item?.ToString() ?? "").Trim();
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            var falsyValues = new[] { "false", "no", "n", "0" };
            return !falsyValues.Any(v => raw.Equals(v, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// create the actual file for downloading
        /// </summary>
        /// <param name="downloadedFile"></param>
        /// <param name="targetFile"></param>
        /// <param name="targetFolder"></param>
        /// <returns></returns>
        public static string CreateFile(FileDownloadResult downloadedFile, string targetFile, string targetFolder)
        {

            // Spaces are removed from the file name, and folder and name are joined by plain
            // concatenation, so targetFolder must end with a directory separator: 'out' with 'a
            // b.pdf' gives 'outab.pdf', while 'out\' gives 'out\ab.pdf'.
            try
            {
                targetFile = targetFile.Replace(" ", string.Empty);
                var targetFilename = targetFolder + targetFile;

                if (Vars.trace)
                {
                    WriteLog("=> " + targetFilename, "I");
                }

                // Create file on filesystem
                using (var fileStream = File.Create(targetFilename))
                {
                    // Copy stream to filestream
                    using (var _stream = downloadedFile.Stream)
                    {
                        // The download stream is disposed after copying, so the FileDownloadResult
                        // cannot be used again, and File.Create overwrites an existing file of the
                        // same name.
                        _stream.CopyTo(fileStream);
                        _stream.Close();
                    }
                }

                return targetFilename;

            }
            catch (Exception e)
            {
                // On failure an empty string is returned, and a partly written file can remain on
                // disk.
                WriteLog("Error on CreateFile " + targetFile + ": " + e.Message, "E");
                return "";
            }
        }

        /// <summary>
        /// Finds the with key.
        /// </summary>
        /// <param name="platformClient">The platform client.</param>
        /// <param name="fileCabinet">The file cabinet.</param>
        /// <param name="key">The key.</param>
        /// <param name="keyvalue">The keyvalue.</param>
        /// <returns></returns>
        public static List<Document> FindWithKey(PlatformClient platformClient, FileCabinet fileCabinet, string key,
            string keyvalue)
        {
            // Single exact condition key=keyvalue asking for up to 100 documents, run through
            // ReadDW so its throttling rules apply; GetIEFFiles uses it to find files by DATEIART.
            var query = new DialogExpression
            {
                Operation = DialogExpressionOperation.And,
                Condition = new List<DialogExpressionCondition>
                {
                    DialogExpressionCondition.Create(key, keyvalue)
                },
                Count = 100
            };

            return ReadDW(platformClient, fileCabinet.Name, false, query);
        }

        /// <summary>
        /// any positions of a character within a string
        /// </summary>
        /// <param name="checkfield"></param>
        /// <param name="docIdIdentifier"></param>
        /// <returns></returns>
        public static List<int> GetIdentPositions(string checkfield, string docIdIdentifier)
        {

            // Collects every start index of the upper-cased docIdIdentifier in checkfield, which
            // is not upper-cased, so checkfield must already be upper case for a lower-case
            // identifier to match. The search restarts one character after each hit, so matches
            // may overlap: 'AAA' with 'aa' gives 0 and 1.
            List<int> pos = new();

            int investigator = -1;
            for (; ; )
            {
                investigator = checkfield.IndexOf(docIdIdentifier.ToUpper(), investigator + 1);
                if (investigator == -1)
                {
                    break;
                }
                pos.Add(investigator);
            }

            return pos;
        }

        public static void ShowVersion(string Module, string Version)
        {
            // Writes the fixed product banner with AppVersion.Current at information level.
            WriteLog("DW2WIN - Import/export facility for docuware - (c) 2019-2024 Alex Sample, licensed to taldavan UG v" + AppVersion.Current, "I");
        }

        /// <summary>
        /// Maps the update status fields.
        /// </summary>
        /// <param name="Doc">The document.</param>
        /// <param name="mappings">The mappings.</param>
        /// <param name="updatelist">A list of changed fields (merged with old values, so old values are not lost)</param>
        public static void MapUpdateStatusFields(Document Doc, List<string> mappings, ref List<KeyValuePair<string, string>> updatelist)
        {
            // One timestamp, in the same dotted format as in
            // ChangeIndexValuesForSingleDocumentToTimestamp, is shared by every 'timestamp' entry
            // of this call.
            var tempStamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm.ss.fff");
            // Open the table within the document and collect every row within the DocuWare table
            try
            {
                // Lines FIELD,value are appended to updatelist, which is only added to, never
                // cleared, so earlier entries and duplicates remain. Field names are upper-cased
                // and trimmed and must exist in Doc.Fields with an exact match; the first unknown
                // field logs an error and stops, keeping the entries already added, and a line
                // without a comma throws into the catch.
                foreach (string tempMapping in mappings)
                {
                    // check for comment
                    if (tempMapping.StartsWith("["))
                    {
                        continue;
                    }

                    var vx = tempMapping.Split(',');

                    var fieldName = vx[0].ToUpper().Trim();

                    var checkExists = Doc.Fields.Find(x => x.FieldName.Equals(fieldName));

                    if (checkExists != null)
                    {
                        // could be a timestamp
                        if (vx[1].Equals("timestamp", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The value is compared and stored untrimmed, so 'STATUS, timestamp'
                            // stores ' timestamp' literally instead of a time.
                            AddUpdateField(updatelist, fieldName, tempStamp);
                        }
                        else
                        {
                            AddUpdateField(updatelist, fieldName, vx[1]);
                        }
                    }
                    else
                    {
                        WriteLog($"E=>Error on MapUpdateStatusFields, field does not exist: '{fieldName}'", "E");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog($"E=>Error on MapUpdateStatusFields: {e.Message}", "E");
            }
        }

        /// <summary>
        /// changed fields value list
        /// </summary>
        /// <param name="updatelist"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private static void AddUpdateField(List<KeyValuePair<string, string>> updatelist, string key, string value)
        {
            // Empty and null values are dropped, so a line such as 'STATUS,' adds nothing.
            if (!String.IsNullOrEmpty(value))
            {
                updatelist.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        public static void DumpSEPAXML(SepaValues sepaValues)
        {
            // Logs every public property of sepaValues with its ToString text; the lines use the E
            // ident, so calling this also sets Vars.ErrorWritten.
            var props = sepaValues.GetType().GetProperties();

            foreach (var prop in props)
            {
                WriteLog("     " + prop.Name + ": " + prop.GetValue(sepaValues, null)?.ToString(), "E");
            }
        }

        private static void WaitForDocuWareThrottle(string accessLabel)
        {
            // Vars.DWchrono measures the time since the last read started; ReadDW restarts it
            // right after this wait.
            TimeSpan time = Vars.DWchrono.Elapsed;
            if (Vars.tracekey)
            {
                WriteLog($"T=>DW {accessLabel} access: {(int)time.TotalMilliseconds}ms", "T");
            }

            // Sleeps only the part of Vars.DWThrottleInterval milliseconds that has not yet
            // passed: with 1000 and 300 ms elapsed it waits 700 ms, with 1200 ms elapsed not at
            // all, and an interval of 0 never waits.
            int waitMs = Vars.DWThrottleInterval - (int)time.TotalMilliseconds;
            if (waitMs > 0)
            {
                Thread.Sleep(waitMs);
            }
        }

        private static bool IsDocuWareThrottleException(Exception exception)
        {
            // Walks the exception and all its inner exceptions and reports throttling when any
            // message contains '429' anywhere.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current.Message.IndexOf("429", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the number between the first 'for ' and the following ' more' in the outer message
        /// only, so text containing 'for 30 more seconds' gives 30. No marker, a non-number, zero
        /// or a negative value gives defaultWaitSeconds, 60 unless given.
        /// </summary>
        private static int GetDocuWareThrottleWaitSeconds(Exception exception, int defaultWaitSeconds = 60)
        {
            var message = exception.Message ?? string.Empty;
            int forIndex = message.IndexOf("for ", StringComparison.OrdinalIgnoreCase);
            if (forIndex < 0)
            {
                return defaultWaitSeconds;
            }

            int start = forIndex + "for ".Length;
            int end = message.IndexOf(" more", start, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
            {
                return defaultWaitSeconds;
            }

            if (int.TryParse(message.Substring(start, end - start).Trim(), out var waitSeconds) && waitSeconds > 0)
            {
                return waitSeconds;
            }

            return defaultWaitSeconds;
        }
        /// <summary>
        /// Reads the dw.
        /// </summary>
        /// <param name="platformClient">The platform client.</param>
        /// <param name="fileCabinet">The file cabinet.</param>
        /// <param name="isDocumentTray">if set to <c>true</c> [is document tray].</param>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public static List<Document> ReadDW(PlatformClient platformClient, string fileCabinet, bool isDocumentTray, DialogExpression query)
        {
            // Public entry point; the retry counter starts at 0.
            return ReadDW(platformClient, fileCabinet, isDocumentTray, query, 0);
        }

        /// <summary>
        /// Waits out the throttle interval, restarts the shared stopwatch and runs the query. A
        /// NullReferenceException is logged and rethrown as is. A throttling error is retried after
        /// the wait the server asks for, up to MaxDocuWareThrottleRetries times, each retry passing
        /// through this method again; any other exception, and a throttling error on the last
        /// attempt, reaches the caller without a log entry here.
        /// </summary>
        private static List<Document> ReadDW(PlatformClient platformClient, string fileCabinet, bool isDocumentTray, DialogExpression query, int throttleRetry)
        {
            WaitForDocuWareThrottle("read");

            try
            {
                // Restarting just before the call measures the next interval from the start of
                // this request, not from its end.
                Vars.DWchrono.Restart();
                return platformClient.GetAllDocumentsByQuery(fileCabinet, isDocumentTray, query);
            }
            catch (NullReferenceException e)
            {
                WriteLog(@"E=>" + DateTime.Now + @" Error on ReadDW accessing search dialog: " + e.Message, "E");
                throw;
            }
            catch (Exception e) when (IsDocuWareThrottleException(e) && throttleRetry < MaxDocuWareThrottleRetries)
            {
                int waitSec = GetDocuWareThrottleWaitSeconds(e);

                // The first throttling hit with no interval configured switches on a 1000 ms
                // spacing for every later read in this run, and WriteDW reads the same setting.
                if (Vars.DWThrottleInterval == 0)
                {
                    Vars.DWThrottleInterval = 1000;
                    WriteLog($"I=>{DateTime.Now} Sleeping {waitSec} sec because of DW throttling, setting interval to {Vars.DWThrottleInterval}", "I");
                }
                else
                {
                    WriteLog($"I=>{DateTime.Now} Sleeping {waitSec} sec because of DW throttling, check interval (current:{Vars.DWThrottleInterval})", "I");
                }

                // The sleep blocks the thread for the whole wait, 60 seconds when the message
                // names none.
                Thread.Sleep(waitSec * 1000);
                return ReadDW(platformClient, fileCabinet, isDocumentTray, query, throttleRetry + 1);
            }
        }

        public static PropertyInfo[]? ListOfPropertiesFromInstance(object InstanceOfAType)
        {
            // Null input gives null rather than an empty array; otherwise the public instance
            // properties of the runtime type are returned, inherited ones included.
            if (InstanceOfAType == null)
            {
                return null;
            }

            Type type = InstanceOfAType.GetType();
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Writes the dw.
        /// </summary>
        /// <param name="platformClient">The platform client.</param>
        /// <param name="document">The document.</param>
        /// <param name="indexValues">The index values.</param>
        /// <returns></returns>
        public static DocumentIndexFields WriteDW(PlatformClient platformClient, Document document, List<DocumentIndexField> indexValues)
        {
            // Changes index values with its own spacing rule and a single retry after a 429
            // failure.
            DocumentIndexFields diFields = new();

            // consider the DW throttling - max of 2 requests/sec (from the DW docs)
            TimeSpan time = Vars.DWchrono.Elapsed;

            if (Vars.trace) { WriteLog($"T=>DW write access: {time.Seconds}s {time.Milliseconds}ms", "T"); }

            // Spacing works on whole seconds: with an interval of 1000 the limit is 1, so an
            // elapsed 0.3 s sleeps 700 ms and 1.2 s does not sleep. Intervals below 1000,
            // including 0, give a limit of 0 and never sleep, and the sleep is never longer than
            // one second.
            if (time.Seconds < Vars.DWThrottleInterval / 1000)
            {
                Thread.Sleep(1000 - time.Milliseconds);
            }

            // The stopwatch restarts before the call and is not restarted before the retry below.
            Vars.DWchrono.Restart();

            // Actual call

            try
            {
                diFields = platformClient.ChangeIndexValues(document, indexValues);
            }
            catch (Exception e)
            {
                // Throtlling errors might break an import/export run
                if (e.Message.StartsWith("429"))
                {
                    // Only messages that start with '429' count as throttling here; everything
                    // else is rethrown unchanged.
                    int waitSec = 0;

                    try
                    {
                        // The wait is read from four characters after the first 'for' up to '
                        // more'; unlike GetDocuWareThrottleWaitSeconds, 'for' need not be followed
                        // by a space. A missing ' more' makes Substring throw, and that, a missing
                        // 'for' or a 0 result all give 60 seconds.
                        int startPos = e.Message.IndexOf("for");

                        if (startPos != -1)
                        {
                            startPos += 4;

                            int endPos = e.Message.IndexOf(" more");
                            string tempStr = e.Message.Substring(startPos, endPos - startPos);
                            waitSec = Convert.ToInt32(tempStr);
                        }
                        else
                        {
                            waitSec = 60;
                        }

                    }
                    catch
                    {
                        WriteLog(@"E=>" + DateTime.Now + @" Error on WriteDW setting wait time: " + e.Message, "E");
                        waitSec = 60;
                    }

                    if (waitSec == 0)
                    {
                        waitSec = 60;
                    }

                    // After sleeping, the change is retried exactly once, and a second failure of
                    // any kind propagates to the caller.
                    WriteLog($"I=>{DateTime.Now} Sleeping {waitSec} sec because of DW throttlening", "I");
                    Thread.Sleep(waitSec * 1000);

                    // retry
                    diFields = platformClient.ChangeIndexValues(document, indexValues);
                }
                else
                {
                    throw;
                }
            }

            return diFields;
        }


        /// <summary>
        /// uploads a single file to a given filecabinet
        /// </summary>
        /// <param name="fileCabinet"></param>
        /// <param name="file"></param>
        /// <returns>int rc</returns>
        public static int UploadSingleFileToFileCabinet(FileCabinet fileCabinet, string file, string entryfield, string entry, string descriptionfield = "", string description = "", string company = "")
        {
            // Return codes: 0 uploaded, 1 upload failed and logged, 2 Vars.iefArchive not
            // configured. The archive setting is only checked for emptiness; the upload goes to
            // the fileCabinet passed in.
            int rc = 0;

            if (string.IsNullOrEmpty(Vars.iefArchive))
            {
                WriteLog("E=>Check your inifile - iefarchive is empty!", "E");
                rc = 2;
                return rc;
            }
            else
            {
                if (Vars.trace)
                {
                    WriteLog("I=>Uploading '" + file + "'", "I");
                }

                FileInfo uploadFileinfo;

                try
                {
                    // The new document carries entryfield=entry and descriptionfield=description,
                    // plus FIRMA=company when company is not blank.
                    Document documentToUpload = new()
                    {
                        Fields = new List<DocumentIndexField>()
                        {
                            DocumentIndexField.Create(entryfield, entry),
                            DocumentIndexField.Create(descriptionfield, description),
                        },
                    };

                    // can company param been passed
                    if (!string.IsNullOrWhiteSpace(company))
                    {
                        documentToUpload.Fields.Add(DocumentIndexField.Create("FIRMA", company));
                    }

                    uploadFileinfo = new FileInfo(file);

                    fileCabinet.UploadDocument(documentToUpload, uploadFileinfo);
                }
                catch (Exception e)
                {
                    WriteLog("E=>Error on UploadSingleFileToFileCabinet: " + e.Message, "E");
                    rc = 1;
                }

            }

            return rc;
        }

        /// <summary>
        /// Looks into configured archive for parms and return the mailto and mailcc parm
        /// </summary>
        /// <returns></returns>
        private static string GetIEFParmsMailTo()
        {
            // Reads MAILTO and MAILCC of group IEF from Vars.iefParms, which GetIEFParms
            // upper-cases when loading: both present gives 'to,cc', either one alone gives that
            // value, and none gives an empty string. Without a configured archive or loaded
            // parameters the result is empty as well.
            string returnValue = "";

            if (string.IsNullOrEmpty(Vars.iefArchive))
            {
                return returnValue;
            }

            if (Vars.iefParms == null)
            {
                return returnValue;
            }

            try
            {
                var mailto = Vars.iefParms.Find(x => x.Group.Equals("IEF") && x.Parm.Equals("MAILTO"));

                if (mailto != null)
                {
                    returnValue = mailto.Value;
                }

                var mailcc = Vars.iefParms.Find(x => x.Group.Equals("IEF") && x.Parm.Equals("MAILCC"));

                if (mailcc != null)
                {
                    if (string.IsNullOrEmpty(returnValue))
                    {
                        returnValue = mailcc.Value;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(mailcc.Value))
                        {
                            returnValue = returnValue + "," + mailcc.Value;
                        }
                    }

                    // The trace line is written only when a MAILCC row exists, even if MAILTO
                    // alone supplied the address.
                    if (Vars.trace)
                    {
                        Tools.WriteLog("I=>Read Email from " + Vars.iefArchive + ": " + returnValue, "I");
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog($"E=>Error reading '{Vars.iefArchive}': {e.Message}", "E");
            }

            return returnValue;
        }

        /// <summary>
        /// Looks into configured archive for parms and fills into var
        /// </summary>
        /// <returns></returns>
        public static string GetIEFParms()
        {

            // Returns an empty string on success or when no archive is configured, and 'ERROR'
            // after an exception. Vars.iefParms is reset first, so after a failure it holds only
            // the rows read before the error.
            string returnValue = "";

            // reset to empty List
            Vars.iefParms = new List<IEFParm>();

            if (string.IsNullOrEmpty(Vars.iefArchive))
            {
                return returnValue;
            }

            try
            {
                var fileCabinet = Vars.platformClient.GetFileCabinet(Vars.iefArchive);

                if (fileCabinet == null)
                {
                    Tools.WriteLog("E=>Archive " + Vars.iefArchive + " not found", "E");
                    return returnValue;
                }

                // Search within the record and parm file - Record file found?

                List<Document> dd = new();

                var query = new DialogExpression
                {
                    Operation = DialogExpressionOperation.And,
                    Condition = new List<DialogExpressionCondition>(),
                    Count = 1
                };

                // The parameter document is found by DATEIART equal to Vars.Parameter and by
                // DATEINAME: either Vars.IEFDATEINAME or, when that is empty, the expression
                // 'EMPTY() OR IEF' passed as search value; Count 1 asks for a single document.
                query.Condition.Add(DialogExpressionCondition.Create("DATEIART", Vars.Parameter));

                if (!String.IsNullOrEmpty(Vars.IEFDATEINAME))
                {
                    query.Condition.Add(DialogExpressionCondition.Create("DATEINAME", Vars.IEFDATEINAME));
                }
                else
                {
                    query.Condition.Add(DialogExpressionCondition.Create("DATEINAME", "EMPTY() OR IEF"));
                }

                dd = Tools.ReadDW(Vars.platformClient, fileCabinet.Name, false, query);

                if (dd.Count > 0)
                {

                    // select parameter entry with correct dateiname or next one if none

                    var parameterDoc = new Document();

                    foreach (var doc in dd)
                    {

                        var indexedDoc = doc.GetDocumentFromSelfRelation();

                        var docName = indexedDoc.Fields.Find(x => x.FieldName.Equals("DATEINAME"));

                        // Among the hits, the first whose DATEINAME is empty or equals
                        // Vars.IEFDATEINAME, or any hit when no name is configured, is chosen; if
                        // none qualifies, parameterDoc stays a new empty Document.
                        if (docName.Item == null || docName.Item.ToString() == Vars.IEFDATEINAME || Vars.IEFDATEINAME == "")
                        {
                            parameterDoc = doc;
                            break;
                        }
                    }

                    var tempDoc = parameterDoc.GetDocumentFromSelfRelation();

                    if (tempDoc != null)
                    {

                        // The parameters live in a table field whose name equals Vars.Parameter.
                        var fields = tempDoc.Fields.FirstOrDefault(f => f.FieldName == Vars.Parameter && f.ItemElementName == ItemChoiceType.Table) as DocumentIndexField;

                        if (fields is { IsNull: false })
                        {
                            var itemFields = fields.Item as DocumentIndexFieldTable;

                            foreach (var row in itemFields.Row)
                            {
                                var p = new IEFParm();

                                // Only rows with exactly three columns are read, each column found
                                // by name PARAM_GROUP, PARAM_PARM and PARAM_VALUE; group and
                                // parameter are upper-cased and the value is kept as is. A
                                // three-column row lacking one of those names makes Find return
                                // null, the Item access throws, and the method returns 'ERROR'.
                                if (row.ColumnValue.Count == 3)
                                {
                                    var erg = row.ColumnValue.Find(x => x.FieldName == "PARAM_GROUP");

                                    if (erg.Item != null)
                                    {
                                        p.Group = erg.Item.ToString().ToUpper();
                                    }

                                    erg = row.ColumnValue.Find(x => x.FieldName == "PARAM_PARM");

                                    if (erg.Item != null)
                                    {
                                        p.Parm = erg.Item.ToString().ToUpper();
                                    }

                                    erg = row.ColumnValue.Find(x => x.FieldName == "PARAM_VALUE");

                                    if (erg.Item != null)
                                    {
                                        p.Value = erg.Item.ToString();
                                    }

                                    p.Document = tempDoc;

                                    Vars.iefParms.Add(p);
                                }
                            }
                        }
                    }

                }

            }


            catch (Exception e)
            {
                Tools.WriteLog($"E=>Error reading parms from '{Vars.iefArchive}': {e.Message}", "E");
                returnValue = "ERROR";
            }

            return returnValue;
        }

        /// <summary>
        /// Looks into configured archive for files and download them into the defined folder
        /// </summary>
        /// <returns></returns>
        public static List<Document> GetIEFFiles(string outDir, string extension)
        {

            // make sure directory name is proper
            outDir = outDir.TrimEnd('\\') + "\\";

            // List for the docs, that are to be downloaded
            List<Document> d = new();

            // doc vars
            Vars.iefParms = new List<IEFParm>();

            // Downloads every document in the IEF archive whose DATEIART equals extension into
            // outDir, normalised to end with one backslash, and returns the documents found.
            // Vars.iefParms is cleared as a side effect, so GetIEFParms must run again afterwards
            // if its parameters are needed.
            if (string.IsNullOrEmpty(Vars.iefArchive))
            {
                return d;
            }

            // GetFileCabinet sits outside the try block, so a server error here reaches the caller
            // instead of being logged.
            var fileCabinet = Vars.platformClient.GetFileCabinet(Vars.iefArchive);

            if (fileCabinet == null)
            {
                Tools.WriteLog("E=>Archive " + Vars.iefArchive + " not found", "E");
                return d;
            }

            try
            {
                // The docs
                List<Document> dd = new();

                // only documents with DATEIART=extension are relevant

                dd = Tools.FindWithKey(Vars.platformClient, fileCabinet, "DATEIART", extension);

                // let them all be downloaded
                foreach (var doc in dd)
                {
                    var indexedDoc = doc.GetDocumentFromSelfRelation();

                    // Requests the stored format without annotations; a null result from a failed
                    // download makes the later FileName or Stream access throw, which ends the
                    // loop in the catch and returns an empty list.
                    var downloadedFile = Tools.DownloadDocumentContent(indexedDoc, false, "Auto");

                    // Download the new file (appends extension)

                    // build directories
                    var newDirectory = outDir;

                    try
                    {
                        // The folder is checked on every iteration; a creation failure returns
                        // null, unlike the empty list returned for other errors.
                        if (!Directory.Exists(newDirectory))
                        {
                            Directory.CreateDirectory(newDirectory);
                            WriteLog("Folder " + newDirectory + " created", "I");
                        }
                    }
                    catch (Exception e)
                    {
                        WriteLog("Folder creation failed: " + e.Message, "E");
                        return null;
                    }

                    // get filename without extension or use DOCID
                    var docName = indexedDoc.Fields.Find(x => x.FieldName.Equals("DATEINAME"));

                    var tempName = "";

                    if (docName == null || docName.IsNull)
                    {
                        tempName = downloadedFile.FileName;
                    }
                    else
                    {
                        // A non-null DATEINAME is used as given and '.extension' is appended, so a
                        // name that already ends with it gets the extension twice.
                        tempName = docName.Item.ToString();
                    }

                    var targetPath = newDirectory + tempName + "." + extension;

                    // A name with '..' segments or an absolute path can resolve outside outDir;
                    // such a document is skipped after its stream is disposed, yet still appears
                    // in the returned list.
                    if (!IsInsideFolder(newDirectory, targetPath))
                    {
                        WriteLog($"E=>File name '{tempName}' of document {indexedDoc.Id} leads outside of '{newDirectory}', skipped", "E");
                        downloadedFile.Stream.Dispose();
                        continue;
                    }

                    // Download the new file (appends extension)
                    using (var fileStream = File.Create(targetPath))
                    {
                        // File.Create overwrites a file of the same name, so two documents with
                        // the same DATEINAME leave only the later one.
                        using (var _stream = downloadedFile.Stream)
                        {
                            _stream.CopyTo(fileStream);
                            _stream.Close();
                        }
                    }
                }

                // return docs or nulldocs

                return dd;


            }
            catch (Exception e)
            {
                Tools.WriteLog($"E=>Error reading files from '{Vars.iefArchive}': {e.Message}", "E");
            }

            return d;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // Both paths are made absolute first, so '..' segments are resolved before comparing;
            // an empty folder means the current directory.
            var fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator keeps a folder 'out' from accepting a sibling such as
                // 'outside'; the comparison then ignores case.
                fullFolder += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        public static EXTFFields ReadEXTFFields(string[] csvline)
        {
            // Each EXTFField carries its own column index EXTFPos, and GetEXTFValue copies that
            // column of the line into EXTFValue, so the call order below does not matter. A line
            // shorter than the largest index needed makes indexing throw, which logs an error and
            // returns null instead of a partly filled object.
            var lineValues = csvline.ToList();
            int count = 0;

            EXTFFields eXTFFields = new();

            try
            {
                GetEXTFValue(lineValues, eXTFFields.Umsatz);
                GetEXTFValue(lineValues, eXTFFields.SollHabenKennzeichen);
                GetEXTFValue(lineValues, eXTFFields.WKZUmsatz);
                GetEXTFValue(lineValues, eXTFFields.Kurs);
                GetEXTFValue(lineValues, eXTFFields.BasisUmsatz);
                GetEXTFValue(lineValues, eXTFFields.WKZBasisUmsatz);
                GetEXTFValue(lineValues, eXTFFields.Konto);
                GetEXTFValue(lineValues, eXTFFields.Gegenkonto);
                GetEXTFValue(lineValues, eXTFFields.BUSchluessel);
                GetEXTFValue(lineValues, eXTFFields.Belegdatum);
                GetEXTFValue(lineValues, eXTFFields.Belegfeld1);
                GetEXTFValue(lineValues, eXTFFields.Belegfeld2);
                GetEXTFValue(lineValues, eXTFFields.Skonto);
                GetEXTFValue(lineValues, eXTFFields.Buchungstext);
                GetEXTFValue(lineValues, eXTFFields.Postensperre);
                GetEXTFValue(lineValues, eXTFFields.DiverseAdressnummer);
                GetEXTFValue(lineValues, eXTFFields.Geschäftspartnerbank);
                GetEXTFValue(lineValues, eXTFFields.Sachverhalt);
                GetEXTFValue(lineValues, eXTFFields.Zinssperre);
                GetEXTFValue(lineValues, eXTFFields.Beleglink);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt1);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt1);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt2);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt2);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt3);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt3);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt4);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt4);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt5);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt5);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt6);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt6);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt7);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt7);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoArt8);
                GetEXTFValue(lineValues, eXTFFields.BeleginfoInhalt8);
                GetEXTFValue(lineValues, eXTFFields.KOST1Kostenstelle);
                GetEXTFValue(lineValues, eXTFFields.KOST2Kostenstelle);
                GetEXTFValue(lineValues, eXTFFields.KostMenge);
                GetEXTFValue(lineValues, eXTFFields.EULanduUStID);
                GetEXTFValue(lineValues, eXTFFields.EUSteuersatz);
                GetEXTFValue(lineValues, eXTFFields.AbwVersteuerungsart);
                GetEXTFValue(lineValues, eXTFFields.SachverhaltLL);
                GetEXTFValue(lineValues, eXTFFields.FunktionsergänzungLL);
                GetEXTFValue(lineValues, eXTFFields.BU49Hauptfunktionstyp);
                GetEXTFValue(lineValues, eXTFFields.BU49Hauptfunktionsnummer);
                GetEXTFValue(lineValues, eXTFFields.BU49Funktionsergänzung);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt1);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt1);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt2);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt2);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt3);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt3);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt4);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt4);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt5);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt5);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt6);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt6);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt7);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt7);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt8);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt8);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt9);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt9);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt10);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt10);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt11);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt11);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt12);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt12);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt13);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt13);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt14);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt14);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt15);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt15);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt16);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt16);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt17);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt17);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt18);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt18);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt19);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt19);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationArt20);
                GetEXTFValue(lineValues, eXTFFields.ZusatzinformationInhalt20);
                GetEXTFValue(lineValues, eXTFFields.Stueck);
                GetEXTFValue(lineValues, eXTFFields.Gewicht);
                GetEXTFValue(lineValues, eXTFFields.Zahlweise);
                GetEXTFValue(lineValues, eXTFFields.Forderungsart);
                GetEXTFValue(lineValues, eXTFFields.Veranlagungsjahr);
                GetEXTFValue(lineValues, eXTFFields.ZugeordneteFälligkeit);
                GetEXTFValue(lineValues, eXTFFields.Skontotyp);
                GetEXTFValue(lineValues, eXTFFields.Auftragsnummer);
                GetEXTFValue(lineValues, eXTFFields.Buchungstyp);
                GetEXTFValue(lineValues, eXTFFields.UStSchluesselAnzahlungen);
                GetEXTFValue(lineValues, eXTFFields.EULandAnzahlungen);
                GetEXTFValue(lineValues, eXTFFields.SachverhaltLLAnzahlungen);
                GetEXTFValue(lineValues, eXTFFields.EUSteuersatzAnzahlungen);
                GetEXTFValue(lineValues, eXTFFields.ErlöskontoAnzahlungen);
                GetEXTFValue(lineValues, eXTFFields.HerkunftKz);
                GetEXTFValue(lineValues, eXTFFields.BuchungsGUID);
                GetEXTFValue(lineValues, eXTFFields.KOSTDatum);
                GetEXTFValue(lineValues, eXTFFields.SEPAMandatsreferenz);
                GetEXTFValue(lineValues, eXTFFields.Skontosperre);
                GetEXTFValue(lineValues, eXTFFields.Gesellschaftername);
                GetEXTFValue(lineValues, eXTFFields.Beteiligtennummer);
                GetEXTFValue(lineValues, eXTFFields.Identifikationsnummer);
                GetEXTFValue(lineValues, eXTFFields.Zeichnernummer);
                GetEXTFValue(lineValues, eXTFFields.Postensperrebis);
                GetEXTFValue(lineValues, eXTFFields.BezeichnungSoBilSachverhalt);
                GetEXTFValue(lineValues, eXTFFields.KennzeichenSoBilBuchung);
                GetEXTFValue(lineValues, eXTFFields.Festschreibung);
                GetEXTFValue(lineValues, eXTFFields.Leistungsdatum);
                GetEXTFValue(lineValues, eXTFFields.Steuerperiode);
            }
            catch
            {
                WriteLog($"E=>Error reading EXTF header. Last count: '{count}', line: {csvline}", "E");
                return null;
            }


            return eXTFFields;
        }

        /// <summary>
        /// Sets EXTFValue on the passed field object in place and returns that same object.
        /// </summary>
        private static EXTFField GetEXTFValue(List<string> lineValues, EXTFField eXTFField)
        {

            eXTFField.EXTFValue = lineValues[eXTFField.EXTFPos];

            return eXTFField;
        }

        public static EXTFHeader ReadEXTFHeader(string[] csvline)
        {
            // Reads the 31 header values in fixed order, positions 0 to 30. position++ advances
            // before the element is read, so a line with 20 values fails while reading index 20
            // and the error reports 21; any short line gives null.
            var position = 0;

            EXTFHeader eXTFHeader = new();

            // Read header

            try
            {

                eXTFHeader.Header = csvline[position++];
                eXTFHeader.DatevVersion = csvline[position++];
                eXTFHeader.Datenkategorie = csvline[position++];
                eXTFHeader.Formatname = csvline[position++];
                eXTFHeader.DatevFormatversion = csvline[position++];
                eXTFHeader.ErzeugtAm = csvline[position++];
                eXTFHeader.Importiert = csvline[position++];
                eXTFHeader.Herkunft = csvline[position++];
                eXTFHeader.ExportiertVon = csvline[position++];
                eXTFHeader.ImportiertVon = csvline[position++];
                eXTFHeader.Berater = csvline[position++];
                eXTFHeader.Mandant = csvline[position++];
                eXTFHeader.WJBeginn = csvline[position++];
                eXTFHeader.Sachkontenlaenge = csvline[position++];
                eXTFHeader.DatumVon = csvline[position++];
                eXTFHeader.DatumBis = csvline[position++];
                eXTFHeader.Bezeichnung = csvline[position++];
                eXTFHeader.Diktatkuerzel = csvline[position++];
                eXTFHeader.Buchungstyp = csvline[position++];
                eXTFHeader.Rechnungslegungszweck = csvline[position++];
                eXTFHeader.Festschreibungskennzeichen = csvline[position++];
                eXTFHeader.Waehrung = csvline[position++];
                eXTFHeader.Reserviert23 = csvline[position++];
                eXTFHeader.Derivatskennzeichen = csvline[position++];
                eXTFHeader.Reserviert25 = csvline[position++];
                eXTFHeader.Reserviert26 = csvline[position++];
                eXTFHeader.SKR = csvline[position++];
                eXTFHeader.BranchenloesungsId = csvline[position++];
                eXTFHeader.Reserviert29 = csvline[position++];
                eXTFHeader.Reserviert30 = csvline[position++];
                eXTFHeader.Anwendungsinformation = csvline[position++];
            }
            catch
            {
                WriteLog($"E=>Error reading EXTF header. Last count: '{position}', line: {csvline}", "E");
                return null;
            }

            return eXTFHeader;
        }

        public static int StoreInArchive(PlatformClient platformClient, FileCabinet fileCabinet, string csvFile, string qualifier = "", string company = "")
        {
            // Set rc
            int rc = 0;

            //
            // Save csvFile in archive, if present
            //

            var iefCabinet = platformClient.GetFileCabinet(Vars.iefArchive);

            // Uploads csvFile, or every file in the directory csvFile that matches qualifier, to
            // the cabinet named by Vars.iefArchive, with the file name as entry and
            // Vars.emailSubject as description. Returns 1 when that cabinet is missing, 0 when
            // nothing was uploaded, otherwise the code of the last upload, since the loop stops at
            // the first non-zero code.
            if (iefCabinet == null)
            {
                Tools.WriteLog("E=>Archive " + Vars.iefArchive + " not found", "E");
                return 1;
            }
            try
            {
                // Vars.UploadFileList is rebuilt on every call and keeps the list after returning.
                Vars.UploadFileList = new List<string>();

                // add files to a List to upload
                if (File.Exists(csvFile))
                {
                    Vars.UploadFileList.Add(csvFile);
                }
                else
                {
                    try
                    {
                        string[] fileuploadlist = Directory.GetFiles(csvFile, qualifier);

                        foreach (string file in fileuploadlist)
                        {
                            Vars.UploadFileList.Add(file);
                        }
                    }
                    catch
                    {
                        // A path that is neither a file nor an existing directory is only warned
                        // about; rc stays 0, so the caller sees success with nothing uploaded.
                        Log.Warning("W=>Error adding upload list:'{0}'", csvFile);
                    }
                }

                // upload if requested
                foreach (var uploadFile in Vars.UploadFileList)
                {
                    rc = Tools.UploadSingleFileToFileCabinet(iefCabinet, uploadFile, Vars.iefArchiveEntryfield, Path.GetFileName(uploadFile), Vars.iefArchiveDescriptionfield, Vars.emailSubject, company);
                    if (rc != 0)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog("E=>Error uploading files: " + e.Message, "E");
            }

            return rc;
        }

        /// <summary>
        /// Checks if BIC is like ^[A-Z]{6}[2-9A-Z][0-9A-NP-Z](XXX|[0-9A-WYZ][0-9A-Z]{2})?$
        /// </summary>
        /// <param name="BIC">The bic.</param>
        /// <returns></returns>
        public static bool BIC_OK(string BIC)
        {
            /* https://www.ecb.europa.eu/paym/t2s/support/shared/files/ECB-T2S%20USER%20DETAILED%20FUNCTIONAL%20SPECIFICATIONS_URD_R8.0.1.0.pdf?5cfe039e1b11ba63da0c69c959ba5b62 */

            bool IsMatch = BICRegex.IsMatch(BIC);

            // Only the whole upper-case code matches: 'ABCDEF2G' and 'ABCDEF2GXXX' pass,
            // 'ABCDEF1G' fails on the digit 1, and lower case or surrounding spaces fail too. Null
            // input makes IsMatch throw ArgumentNullException.
            if (IsMatch)
            {
                return true;
            }

            WriteLog("E=>BIC " + BIC + " not like " + BICRegexpattern, "E", true);
            return false;
        }

        /// <summary>
        /// simple method to check, when it is stoptime
        /// </summary>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public static bool StopItNow(string endTime)
        {
            try
            {
                // endTime is 'HH:mm'; it and the current time are turned into seconds since
                // midnight and compared. With '18:30' the limit is 66600, so at 18:30 the result
                // is still false and from 18:31 it is true. No date is involved, so an end time of
                // '00:30' is overdue for the rest of the day.
                string[] vEndTime = endTime.Split(':');
                int ieStunden = Convert.ToInt32(vEndTime[0]);
                int ieMinuten = Convert.ToInt32(vEndTime[1]);

                var c = DateTime.Now;
                int aktuellerStunden = c.Hour;
                int aktuellerMinuten = c.Minute;

                int ieSumme = ieMinuten * 60 + ieStunden * 3600;
                int aktuellerSumme = aktuellerMinuten * 60 + aktuellerStunden * 3600;

                if (aktuellerSumme > ieSumme)
                {
                    Log.Information("I=>{0} Programm endtime overdue ({1}), stopping", DateTime.Now.ToString(), endTime);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                WriteLog($"E=>Error on StopItNow({endTime}): {ex.Message}", "E");
                // A malformed endTime, including null or a value without a colon, returns true, so
                // a bad setting stops the run.
                return true;
            }
        }

        public static void GetTables(Document doc)
        {
            // Lists the names of document fields whose type in the shared Vars.fileCabinet is
            // Table; fields unknown to that cabinet are typed String and not listed.
            Tools.WriteLog("I=>Searching tables", "I");

            foreach (DocumentIndexField TempField in doc.Fields)
            {

                var ict = GetItemTypeOfFieldInFileCabinet(Vars.fileCabinet, TempField.FieldName);

                // is it a table?
                if (ict == ItemChoiceType.Table)
                {
                    Tools.WriteLog("I=>  " + TempField.FieldName, "I");
                }
            }

            Tools.WriteLog("I=>- done", "I");
        }

        public static void AnyKey()
        {

            // Console.ReadKey throws InvalidOperationException when input is redirected; that and
            // any other error are swallowed, so the program continues without waiting.
            try
            {
                Console.Write("Eine Taste drücken...");
                Console.ReadKey();
            }
            catch
            {
                // nothing
            }
        }
    }
}
