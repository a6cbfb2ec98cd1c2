/*
 * Exports documents from a DocuWare file cabinet into folders on disk. RunFiletransfer builds a
 * search filter from the configured filter lines, reads the matching documents, downloads each one
 * to a temporary file, finds its target folder through MapFolder, optionally writes a status back
 * to the document and then moves the file into place. It shares state through static Vars and
 * IEFSuite fields, which it sets before any export, and all settings properties must be filled
 * before it is called. A log summary and an optional e-mail close the run.
 */
using DW2WIN.DocuWare;
using DocuWare.Platform.ServerClient;
using System;
using System.Collections.Generic;
using System.IO;

namespace DW2WIN
{
    class Filetransfer
    {
        private const string IEFIdent = "DW2WIN";

        public PlatformClient platformClient { get; set; }
        /// <summary>
        /// Static and overwritten for every document, so it holds the mandant value of the document
        /// being processed; it becomes a path segment in MapFolder.
        /// </summary>
        public static string actMandant = "";
        public FileCabinet fileCabinet { get; set; }
        /// <summary>
        /// When false, the document loop stops after the first file written.
        /// </summary>
        public bool taldavanOK { get; set; } // Demo-Modus
        /// <summary>
        /// When true, no status is written back, a failed copy resets nothing, and runonce no
        /// longer ends the loop.
        /// </summary>
        public bool noupdate { get; set; }
        public bool runonce { get; set; }
        /// <summary>
        /// Comma-separated; only the first part is used as the field name for the EMPTY() condition
        /// and the reset after a failed copy, while the whole string goes to the status update.
        /// </summary>
        public string updateField { get; set; } // Feld für Update am angehängten Dokument
        public string key { get; set; }
        public string logDir { get; set; }
        public List<string> statusupdateforexport { get; set; }
        public string filetransferbasis { get; set; }
        /// <summary>
        /// Lines of the form field,value,folder,value,folder,...; lines starting with "[" are
        /// skipped.
        /// </summary>
        public List<string> filetransfermappings { get; set; }
        /// <summary>
        /// Lines of the form FIELD,VALUE; lines starting with "[" and null entries are skipped.
        /// </summary>
        public List<string> exportfilterfiletransfer { get; set; }
        public List<string> stamps { get; set; }
        public string stampToUse { get; set; }
        public bool keepannotations { get; set; }
        public bool forcePDF { get; set; }

        /// <summary>
        /// DocuWare index field name holding the e-invoice payload, passed on
        /// when the document content is downloaded.
        /// </summary>
        public string eInvoiceField { get; set; } = "";
        /// <summary>
        /// Default download type; documents with a .xml or .zip extension override it per document.
        /// </summary>
        public string fileType { get; set; }
        /// <summary>
        /// Name of the index field whose value becomes the mandant path segment.
        /// </summary>
        public string mandant { get; set; }
        /// <summary>
        /// Set to 1 only when a target folder cannot be created.
        /// </summary>
        public int rc { get; set; }

        // belegtransferSettings determines, what will be transferred
        public BelegtransferSettings belegtransferSettings { get; set; }

        /// <summary>
        /// Intermediate directory for Tools.CreateFile, read once from the TEMP variable with a
        /// backslash appended.
        /// </summary>
        public static string sysTemp = Environment.GetEnvironmentVariable("TEMP") + "\\";

        public void RunFiletransfer()
        {
            // ACHTUNG! MÜSSEN VOR EXPORTS VERFÜGBAR SEIN!
            IEFSuite.belegtransfersettings = belegtransferSettings;

            // %% Log + %% eMail Anhang
            string datumJetzt = DateTime.Now.ToString("yyyyMMddHHmmss");

            // Log files are named from the run's timestamp; the e-mail step later attaches files
            // by the same "DW2WIN_" plus timestamp prefix, so the two must stay in step.
            Vars.logFileRoot = logDir + @"DW2WIN_" + datumJetzt;
            Vars.logFile = Vars.logFileRoot + "_I.txt";
            Vars.emailSubject = @"DW2WIN Filedownload v1.92 " + Vars.customer;
            // Stamping is switched on only when a stamp is chosen; the stamp list is handed over
            // only in that case.
            if (!string.IsNullOrEmpty(stampToUse)) // Stamps parameter present
            {
                Vars.stamp = true;
                Vars.stamps = stamps;
                Vars.stampToUse = stampToUse;
            }
            else
            {
                Vars.stamp = false;
            }

            // The search returns at most this many documents per run.
            int listanzahl = 10000;
            DialogExpression filter = new DialogExpression
            {
                Operation = DialogExpressionOperation.And,
                Condition = new List<DialogExpressionCondition>(),
                Count = listanzahl
            };

            // Records whether a filter line already constrains the update field, so the automatic
            // EMPTY() condition is not added on top of it.
            bool extraUpdateFeldExists = false;
            string currentValueToSend = ""; // what part of config are we reading

            try // Bauen des Export-Filters und der zurückgelieferten Feldnamen
            {
                foreach (string searchValue in exportfilterfiletransfer)
                {
                    if (searchValue == null) continue;

                    if (searchValue.StartsWith("["))
                    {
                        continue;
                    }

                    currentValueToSend = searchValue;
                    string[] filterWert = searchValue.Split(',');
                    // A malformed line aborts the whole run before any search.
                    if (filterWert.Length < 2)
                    {
                        Tools.WriteLog("E=>Check exportfilter '" + searchValue + "'!", "E");
                        return;
                    }

                    // With a document id set, the first well-formed filter line is replaced by a
                    // single DWDOCID condition and all further lines are ignored.
                    if (!string.IsNullOrEmpty(belegtransferSettings.DwDocId))
                    {
                        filter.Condition.Add(DialogExpressionCondition.Create("DWDOCID", belegtransferSettings.DwDocId));
                        break;
                    }

                    // Field and value are upper-cased and parts after the second are ignored;
                    // "status,open,x" gives the condition STATUS = OPEN.
                    filter.Condition.Add(DialogExpressionCondition.Create(filterWert[0].ToUpper(), filterWert[1].ToUpper()));
                    if (filterWert[0].ToUpper() == updateField?.Split(',')[0].ToUpper())
                    {
                        extraUpdateFeldExists = true;
                    }

                    if (Vars.trace) Tools.WriteLog("T=>Searching for " + filterWert[1] + " in " + filterWert[0], "T");
                } // foreach exportfilterfiletransfer
            }
            catch (Exception e)
            {
                Tools.WriteLog("E=>Error adding exportfilterfiletransfer in RunFiletransfer/1: " + currentValueToSend + " " + e.Message, "E");
                return;
            } // End try

            // Restricts the search to documents whose update field is still empty, i.e. not yet
            // exported; e.g. updateField "EXPORTED,..." adds EXPORTED = EMPTY(). This is skipped
            // for a DWDOCID lookup, so a given document can be exported again.
            if (!extraUpdateFeldExists && string.IsNullOrEmpty(belegtransferSettings.DwDocId))
            {
                if (!string.IsNullOrEmpty(updateField))
                {
                    string[] updField = updateField.Split(',');
                    filter.Condition.Add(DialogExpressionCondition.Create(updField[0], "EMPTY()"));
                }
            } // End ExtraExportFeld

            #region Stop without search conditions
            // No conditions means no search is issued at all.
            if (filter.Condition.Count == 0)
            {
                return;
            }

            #endregion

            #region Find documents in archive

            List<Document> docs = new List<Document>();
            try
            {
                docs = Tools.ReadDW(platformClient, fileCabinet.Name, false, filter);
            }
            catch (Exception e)
            {
                Tools.WriteLog("E=>Error accessing " + fileCabinet.Name + " in RunFiletransfer: " + e.Message, "E");
                return;
            }
            #endregion

            int iExported = 0;
            #region Loop documents
            if (docs.Count > 0)
            {
                try
                {
                    foreach (Document doc in docs)
                    {
                        // Reloads the full document to get its page count and all index fields.
                        Document selfdoc = doc.GetDocumentFromSelfRelation(); // raw document - slow

                        // Documents without pages have no content to export.
                        if (selfdoc.TotalPages == 0) continue; // Ordner ohne Inhalt oder File weg

                        DocumentIndexField fileext = selfdoc.Fields.Find(x => x.FieldName.Equals("DWEXTENSION"));
                        DocumentIndexField item_DWDOCID = selfdoc.Fields.Find(x => x.FieldName.Equals("DWDOCID"));

                        DocumentIndexField item_mandant = selfdoc.Fields.Find(x => x.FieldName.Equals(mandant));
                        actMandant = "";
                        // A missing or empty mandant field leaves the segment empty, so the file
                        // goes directly under the base path and mapped folder.
                        if (item_mandant != null && item_mandant.Item != null && !string.IsNullOrEmpty(item_mandant.Item.ToString()))
                        {
                            actMandant = item_mandant.Item.ToString();
                        }

                        string dwdocid = item_DWDOCID.Item.ToString();
                        string ftype = fileType;
                        // Extension drives the download type: .xml becomes "Auto" and .zip becomes
                        // "zip", any other keeps fileType.
                        if (fileext != null && fileext.Item != null)
                        {
                            if (fileext.Item.ToString().Equals(".xml", StringComparison.InvariantCultureIgnoreCase)) ftype = "Auto";
                            if (fileext.Item.ToString().Equals(".zip", StringComparison.InvariantCultureIgnoreCase)) ftype = "zip";
                        }

                        Tools.FileDownloadResult download = Tools.DownloadDocumentContent(selfdoc, keepannotations, ftype, eInvoiceField, forcePDF);
                        // A failed download skips this document only.
                        if (download == null) continue;

                        // Zielpfad zusammensetzen
                        string targetFolder = "";
                        try
                        {
                            targetFolder = MapFolder(selfdoc, filetransferbasis, actMandant, filetransfermappings);
                        }
                        catch (Exception e)
                        {
                            Tools.WriteLog("Error on targetFolder: " + e.Message, "E");
                            // A mapping failure ends the loop for all remaining documents, but the
                            // summary and e-mail still run.
                            break;
                        }

                        // Zielpfad anlegen
                        try
                        {
                            if (!Directory.Exists(targetFolder))
                            {
                                if (Vars.trace)
                                {
                                    Tools.WriteLog("Try creating folder " + targetFolder, "I");
                                }
                                Directory.CreateDirectory(targetFolder);
                                Tools.WriteLog("Folder " + targetFolder + " created", "I");
                            }
                        }
                        catch (Exception e)
                        {
                            Tools.WriteLog("Folder " + targetFolder + " creation failed: " + e.Message, "E");
                            // Unlike other failures this leaves the whole method, so neither the
                            // summary line nor the e-mail is produced.
                            rc = 1;
                            return;
                        }

                        // Zielfilename aufbereiten
                        string newFileName = download.FileName.Trim();
                        string newFileNameWithoutExtension = Path.GetFileNameWithoutExtension(newFileName);
                        string newFileNameExtension = Path.GetExtension(newFileName);
                        // The document id keeps names unique: "invoice.pdf" with DWDOCID 123
                        // becomes "invoice.123.pdf", which is then passed through
                        // Tools.CleanFileName.
                        newFileName = newFileNameWithoutExtension + "." + dwdocid + newFileNameExtension;
                        newFileName = Tools.CleanFileName(newFileName);

                        // Zieldatei schreiben
                        newFileName = Tools.CreateFile(download, newFileName, sysTemp);
                        // An empty result from CreateFile skips the document without touching its
                        // status.
                        if (newFileName != "")
                        {
                            // Built from the parts before Tools.CleanFileName, so the target name
                            // does not carry that cleaning.
                            string targetFilename = Path.Combine(targetFolder, newFileNameWithoutExtension + "." + dwdocid + newFileNameExtension);

                            // Zurückmelden
                            if (!noupdate)
                            {
                                try
                                {
                                    // The status is written before the file is moved; if writing
                                    // fails the document is skipped, and if the later copy fails
                                    // the field is reset so the next run finds it again.
                                    Tools.ChangeIndexValuesForSingleDocumentToTimestamp(platformClient, fileCabinet, selfdoc, updateField, statusupdateforexport, false);
                                }
                                catch
                                {
                                    Tools.WriteLog($"Could not change document {selfdoc.Id}" , "E");
                                    continue;
                                }
                            }

                            /* Target Filename */
    
                            try
                            {
                                // Copy with overwrite, then delete the temporary file; an existing
                                // target of the same name is replaced.
                                File.Copy(newFileName, targetFilename, true);
                                File.Delete(newFileName);
                                Tools.WriteLog("=> " + targetFilename, "I");
                            }
                            catch (Exception e)
                            {
                                Tools.WriteLog($"Could not move {newFileName} to {targetFilename}" + $", retry export setting status to blank! - Aborting! Error: {e.Message}", "E");
                                // Clears the first part of updateField so the EMPTY() condition
                                // matches this document on the next run; the loop then stops.
                                if (!noupdate) Tools.CleanSingleIndexValue(platformClient, fileCabinet, selfdoc, updateField?.Split(',')[0]);
                                break;
                            }
                            /* End Target Filename */

                            iExported++;

                            if (runonce)
                            {  // immer noch im Runonce Modus
                                // In runonce mode with status write-back only the first written
                                // document is exported.
                                if (!noupdate) break;   // immer noch im Runonce Modus und nicht noupdate - first write wins
                            }

                            if (!taldavanOK)
                            {
                                Tools.WriteLog("Trial mode - stopping after 1 document", "I");
                                break;
                            }
                        } // End Datei prüfen
                    } // End Loop
                }
                catch(Exception e)
                {
                    // Any exception from a document ends the loop; message and stack trace are
                    // logged separately.
                    Tools.WriteLog("Error looping docs: " + e.Message, "E");
                    Tools.WriteLog("Error looping docs: " + e.StackTrace, "E");
                }
            } // End docs.Count

            #endregion

            // Compares documents found with files written, which differ by skipped, failed or
            // stopped documents.
            Tools.WriteLog($"Docs found in {fileCabinet.Name}: {docs.Count}, written: {iExported}", "I");

            if (Vars.email == true)
            {
                if (!String.IsNullOrEmpty(Vars.logFile))
                {
                    try
                    {
                        Tools.WriteLog("I=>Sending E-Mail", "I");
                        // Sends every file in logDir matching this run's log prefix, with the
                        // export count in the subject.
                        Tools.Email(logDir, Vars.emailBody, Vars.emailSender, Vars.emailReceiver, Vars.emailSubject + @" (Count: " + iExported.ToString() + ")", @"DW2WIN_" + datumJetzt + @"*");
                    }
                    catch (Exception e)
                    {
                        Tools.WriteLog("Error sending logfile " + Vars.logFile + "\n" + e.Message, "E");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the target directory for a document. Each mapping line names an index field
        /// followed by value/folder pairs; the first line whose field value matches one of its pair
        /// values, case-insensitively, wins. Without a match, a pair with the value "default" from
        /// any line is used, and the chosen folder is joined with basis and the mandant value.
        /// </summary>
        static string MapFolder(Document Doc, string basis, string actMandant, List<string> mappings)
        {
            string ret = "";
            try
            {
                string teilPath = "";
                // Collects the pairs of all lines; lineStart marks where the current line's pairs
                // begin, so the match uses only that line while the default search spans every
                // line.
                List<KeyValuePair<string, string>> mappingEnVrac = new List<KeyValuePair<string, string>>();

                foreach (string mapping in mappings)
                {
                    // Ausdruck: [mapping, Customer, WebToPrint, WebToPrint]
                    //     <key>,<Typefield>,<Typename>,<Zielordner>,...
                    if (mapping.StartsWith("["))
                    {
                        continue;
                    }

                    string[] mappingwerte = mapping.Split(',');
                    string dwField = mappingwerte[0].ToUpper();
                    int lineStart = mappingEnVrac.Count;
                    // Steps by two: "DOCTYPE,Invoice,Inv\\,Order,Ord" gives (Invoice, Inv) and
                    // (Order, Ord), with surrounding blanks and backslashes trimmed from the
                    // folder.
                    for (int i = 1; i < mappingwerte.Length; i++)
                    {
                        // ;[mapping,statusauffalsch,ExportFail];
                        //           <Typename>,<Zielordner>
                        string typeName = mappingwerte[i];                      // Wert des Indexfeldes
                        string folder = mappingwerte[i + 1].Trim().Trim('\\');  // Zielverzeichnis

                        mappingEnVrac.Add(new KeyValuePair<string, string>(typeName, folder));

                        i++;
                    } // End for mappingwerte

                    // Feld suchen im Document
                    DocumentIndexField field = Doc.Fields.Find(x => x.FieldName.Equals(dwField));
                    if (field != null && field.Item != null)
                    {
                        string fItem = field.Item.ToString();

                        var fold = mappingEnVrac.Skip(lineStart).FirstOrDefault(x => x.Key.Equals(fItem, StringComparison.OrdinalIgnoreCase));
                        // A default KeyValuePair has a null Key, which marks "no match".
                        if (fold.Key != null) // string found!
                        {
                            teilPath = fold.Value;
                            ret = teilPath;
                            break; // ab damit
                        }
                    }
                } // End foreach

                // Nicht gefunden? Versuchen Default zu finden
                if (string.IsNullOrEmpty(teilPath))
                {
                    var fold = mappingEnVrac.Find(x => x.Key.Equals("default", StringComparison.OrdinalIgnoreCase));
                    if (fold.Key != null) // string found!
                    {
                        ret = fold.Value;
                    }
                }
            }
            catch (Exception e)
            {
                // After a logged error the folder found so far, possibly empty, is still used.
                Tools.WriteLog("Error on MapFolder: " + e.Message, "E");
            }

            // Pfad auffüllen, damit alles gut ist
            string fullPath = PathUtil.CombineDirectory(basis, actMandant, ret);

            if (Vars.trace) Tools.WriteLog("Folder for saving: " + fullPath, "T");

            // With no match and no default the mapped part is empty and only basis and the mandant
            // value are combined.
            return fullPath;
        }
    }
}
