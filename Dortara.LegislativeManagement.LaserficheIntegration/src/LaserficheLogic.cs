/*
 * Moves documents and metadata between Azure storage queues, Azure file storage and a Laserfiche
 * repository, and reports each outcome to a web API. Each public handler reads at most one message
 * from its queue and does nothing when none is waiting. Otherwise it logs into the repository,
 * does its work, posts the result to an endpoint under the configured base URL and removes the
 * message, then logs the session out in a finally block. Settings live in a static field loaded
 * through the constructor and used by every login and Azure call. Failures are logged locally and
 * sent as a telemetry event, and the catch removes the message too.
 */
using Laserfiche.DocumentServices;
using Laserfiche.RepositoryAccess;
using Laserfiche.RepositoryAccess.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.WindowsAzure.Storage.Queue;
using Newtonsoft.Json;
using Dortara.LegislativeManagement.LaserficheIntegration.DataModels;
using SimpleImpersonation;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Dortara.LegislativeManagement.LaserficheIntegration
{
    /// <summary>
    /// Each public handler is a self-contained unit: it reads its own queue message, opens and
    /// closes its own session, and keeps nothing between calls except the static settings.
    /// </summary>
    public class LaserficheLogic
    {

        /// <summary>
        /// Built in the constructor from whatever _settings holds at that moment, so it sees the
        /// container and other values loaded just before it.
        /// </summary>
        private readonly AzureLogic _azureLogic;
        private readonly LocalFileLogging _log;

        /// <summary>
        /// Base address for every API call made here, read from the "Api" app setting. It is also
        /// sent as the "Environment" telemetry property, so events can be told apart by deployment.
        /// </summary>
        private string _baseUrl = ConfigurationManager.AppSettings["Api"];

        /// <summary>
        /// Static, so all instances share one copy. An instance built with initializeSettings false
        /// reuses what an earlier instance loaded, and it finds null if none has loaded anything
        /// yet.
        /// </summary>
        public static LaserficheSettingsModel _settings;

        /// <summary>
        /// Pass true at least once before any handler runs, because every login and Azure call
        /// reads the static settings.
        /// </summary>
        public LaserficheLogic(bool initializeSettings)
        {
            _log = new LocalFileLogging();

            // Settings must be loaded before the AzureLogic below is created, since that object is
            // built from them.
            if (initializeSettings)
                _settings = GetSettings();
            _azureLogic = new AzureLogic(_settings);
        }

        /// <summary>
        /// Files one compiled meeting document from Azure into the repository. It builds the folder
        /// path from placeholders, creates any missing folders, imports the file and applies the
        /// requested template and field values. Field failures do not stop the run; they are
        /// collected and reported once the rest has finished.
        /// </summary>
        public void GetCompile()
        {
            // Stays null until login succeeds, so the finally block's logout does nothing when
            // failure comes earlier.
            Session session = null;
            var compile = new LaserficheCompileInfoModel();
            CloudQueueMessage queueObj = null;
            // Keyed by field name, so the remaining fields are still populated after one fails.
            // The entries are added to the telemetry event at the end.
            var fieldErrors = new Dictionary<string, string>();
            try
            {
                // A null result means the queue had no message, and the whole method then does
                // nothing apart from the logout call.
                queueObj = _azureLogic.ReadQueueCompile();

                if (queueObj != null)
                {
                    // The message body is the JSON form of the compile model; a body that does not
                    // match it throws here and goes to the catch.
                    compile = JsonConvert.DeserializeObject<LaserficheCompileInfoModel>(queueObj.AsString);

                    // Let's create a temp directory if we don't already have one to store the file from Azure.
                    var tempDirectory = AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\")
                              ? AppDomain.CurrentDomain.BaseDirectory + "temp\\"
                              : AppDomain.CurrentDomain.BaseDirectory + "\\temp\\";
                    // The path checked here copes with a base directory with or without a trailing
                    // backslash: "C:\app\" and "C:\app" both become "C:\app\temp\".
                    if (!Directory.Exists(tempDirectory))
                        Directory.CreateDirectory(tempDirectory);

                    // Path.GetFileName accepts both slash styles, so an Azure path such as
                    // "compiles/minutes.pdf" gives "minutes.pdf".
                    var fileName = Path.GetFileName(compile.FilePdfAzurePath);
                    var filePath = tempDirectory + fileName;

                    _log.LogDataLocally($"Temp File Path: {filePath}");

                    // The local copy must exist before import, because the importer reads it from
                    // filePath.
                    _azureLogic.DownloadToFile(compile.FilePdfAzurePath, filePath);

                    // Now we are going to try and format as best we can to get the paths for new directory structure and possible extension checking.
                    string laserficheUploadPath = compile.LaserfichePath.Replace("/", @"\")
                                                        .Replace("{{meetingmm}}", compile.MeetingDate.ToString("MM"))
                                                        .Replace("{{meetingmmm}}", compile.MeetingDate.ToString("MMM"))
                                                        .Replace("{{meetingmmmm}}", compile.MeetingDate.ToString("MMMM"))
                                                        .Replace("{{meetingyy}}", compile.MeetingDate.ToString("yy"))
                                                        .Replace("{{meetingyyyy}}", compile.MeetingDate.ToString("yyyy"))
                                                        .Replace("{{mm}}", DateTime.Now.ToString("MM"))
                                                        .Replace("{{mmm}}", DateTime.Now.ToString("MMM"))
                                                        .Replace("{{mmmm}}", DateTime.Now.ToString("MMMM"))
                                                        .Replace("{{yy}}", DateTime.Now.ToString("yy"))
                                                        .Replace("{{yyyy}}", DateTime.Now.ToString("yyyy")) + '\\' + compile.MeetingTitle + " - " + fileName;

                    // The path was built from LaserfichePath with "/" turned into "\",
                    // "{{meeting…}}" tokens filled from MeetingDate and plain tokens filled from
                    // the current time. It ends with "\" + title + " - " + file name. The closing
                    // braces keep the tokens distinct, so their order does not matter. For
                    // example, "/Minutes/{{yyyy}}" with title "Council" and file "a.pdf" becomes
                    // "\Minutes\<current year>\Council - a.pdf".
                    _log.LogDataLocally($"Laserfiche Upload Path: {laserficheUploadPath}");

                    // Server and repository names come from the static settings; RepositoryLogin
                    // chooses the kind of login.
                    session = RepositoryLogin(_settings.CustomerServerLaserfiche, _settings.CustomerRepositoryLaserfiche);

                    // Removes every occurrence of the last segment's text. For example,
                    // "\Minutes\2024\Council - a.pdf" becomes "\Minutes\2024\", which leaves only
                    // the folder part with a trailing backslash.
                    string directoryNameOnly = laserficheUploadPath.Replace(Path.GetFileName(laserficheUploadPath), "");
                    var directoryMissing = false;
                    var folderPath = string.Empty;

                    // Checks each folder level from the root down, so a parent is created before
                    // its child. For "\Minutes\2024\" the segments "", "Minutes", "2024" and ""
                    // give "\", "\Minutes\", "\Minutes\2024\" and then "\" again, because an empty
                    // segment resets the path to the root.
                    foreach (var directory in directoryNameOnly.Split('\\'))
                    {
                        if (string.IsNullOrEmpty(directory))
                        {
                            folderPath = @"\";
                        }
                        else
                            folderPath += directory + @"\";

                        try
                        {
                            var folderInfoObj = Folder.GetFolderInfo(folderPath, session);
                            // Reset on every level, so a missing parent does not mark an existing
                            // child as missing.
                            directoryMissing = folderInfoObj == null;
                        }
                        catch (Exception ex)
                        {
                            // Only an exception whose message contains this code counts as "folder
                            // absent". Any other exception leaves the loop and ends the compile in
                            // the outer catch.
                            if (ex.Message.Contains("9001")) // Need to create the folder
                                directoryMissing = true;
                            else
                                throw ex;
                        }

                        // This is here incase it is a new compile and the directory structure does not exist
                        if (directoryMissing)
                        {
                            // The folder is created at the full accumulated path. Because parents
                            // were handled earlier in the loop, only the last level is new here.
                            var folderObj = new FolderInfo(session);
                            folderObj.Create(folderPath, EntryNameOption.None);

                            // Confirm the folder creation to Repository 
                            folderObj.Save();

                            _log.LogDataLocally("Folder Created Successfully");
                        }
                    }

                    // The importer is bound to the new document below and then given the file's
                    // content, so creation must come first.
                    var documentImporter = new DocumentImporter();
                    // Stays 0 only if creation throws, and creation failures are rethrown, so
                    // later code always has a real id.
                    var documentId = 0;

                    // This needs to create a document then pass it to the document importer and then save the document information to a variable. 
                    try
                    {
                        // AutoRename makes the repository pick a new name rather than fail when an
                        // entry with this name already exists. If creation fails the error is logged
                        // and rethrown, so the outer catch reports it and nothing is filed.
                        documentId = Document.Create(laserficheUploadPath, null, EntryNameOption.AutoRename, session);
                        // The importer needs the full document info rather than the bare id that
                        // creation returns.
                        documentImporter.Document = Document.GetDocumentInfo(documentId, session);
                    }
                    catch (Exception ex)
                    {
                        _log.LogDataLocally($"Error creating document: {ex.Message}, {ex.ToString()}, {ex.InnerException}");
                        throw;
                    }

                    // The comparison ignores case, so ".PDF" is a PDF too; any other extension is
                    // imported with the Word content type.
                    if (string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        //Uploading Electronic Document provided.
                        try
                        {
                            // Imports the downloaded file as the document's electronic content
                            // with the PDF MIME type.
                            documentImporter.ImportEdoc(contentType: "application/pdf", fileFullPath: filePath);
                            _log.LogDataLocally($"Successfully uploaded the PDF.");
                        }
                        catch (Exception ex)
                        {
                            _log.LogDataLocally($"Failed to upload PDF: {ex.Message}, {ex.ToString()}, {ex.InnerException}");
                            throw;
                        }
                    }
                    else
                    {
                        //Uploading Electronic Document provided.
                        try
                        {
                            // Any non-PDF file takes this branch and is labelled as a Word
                            // document, whatever its actual extension.
                            documentImporter.ImportEdoc(contentType: "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileFullPath: filePath);
                            _log.LogDataLocally($"Successfully uploaded the Docx.");
                        }
                        catch (Exception ex)
                        {
                            _log.LogDataLocally($"Failed to upload Docx: {ex.Message}, {ex.ToString()}, {ex.InnerException}");
                            throw;
                        }
                    }

                    // Re-read as a generic entry so the template and its field values can be set
                    // on it.
                    var document = Entry.GetEntryInfo(documentId, session);

                    var repositoryContext = new RepositoryContext(session);

                    // With no template name the document stays without a template. An unknown name
                    // is also skipped silently and does not count as a field error.
                    if (!string.IsNullOrEmpty(compile.Template))
                    {
                        // Loads the full template list and matches the name exactly, with case
                        // significant.
                        var compileTemplateObj = repositoryContext.Templates.ToList().FirstOrDefault(x => x.Name == compile.Template);

                        if (compileTemplateObj != null)
                        {
                            // The template is set and saved first, because field values can only
                            // be written to fields the entry's template defines.
                            document.SetTemplate(compile.Template);
                            document.Save();

                            // Fetched by name to get the template's field definitions and types
                            // for the switch below.
                            var templateInfo = Template.GetInfo(compileTemplateObj.Name, session);

                            // Populate each field and its corresponding value.
                            foreach (var compileField in compile.TemplateFields)
                            {
                                try
                                {
                                    // Fields the template does not define are skipped without
                                    // being recorded as errors.
                                    var fieldObj = templateInfo.Fields.FirstOrDefault(x => x.Name == compileField.Name);
                                    // Re-read on every pass, so the values saved for earlier
                                    // fields are kept when this one is written.
                                    var fieldValuesObj = document.GetFieldValues();

                                    if (fieldObj != null)
                                    {
                                        switch (fieldObj.FieldType)
                                        {
                                            case FieldType.DateTime:
                                                // DateTime.Parse uses the current culture. A value
                                                // it cannot read throws FormatException, which the
                                                // catch below records against this field.
                                                fieldValuesObj[fieldObj.Name] = DateTime.Parse(compileField.Value);
                                                break;
                                            case FieldType.Date:
                                                fieldValuesObj[fieldObj.Name] = DateTime.Parse(compileField.Value);
                                                break;
                                            case FieldType.Time:
                                                fieldValuesObj[fieldObj.Name] = DateTime.Parse(compileField.Value);
                                                break;
                                            default:
                                                // Every other field type receives the raw string
                                                // value unchanged.
                                                fieldValuesObj[fieldObj.Name] = compileField.Value;
                                                break;

                                        }


                                        // Saved after each field, so a later failure does not undo
                                        // fields already stored.
                                        document.SetFieldValues(fieldValuesObj);
                                        document.Save();
                                    }

                                }
                                catch (Exception ex)
                                {
                                    _log.LogDataLocally($"Failed populating Field Data: {ex.Message}, {ex.ToString()}, {ex.InnerException}");
                                    // A second failure of the same field name keeps its last message.
                                    fieldErrors[compileField.Name] = ex.Message;
                                }
                            }
                        }
                    }

                    // Removed once the document is filed, before the API is told, whether or not
                    // any field failed.
                    _azureLogic.RemoveFromQueueCompile(queueObj);

                    using (var client = new HttpClient())
                    {
                        // Sent as a form-encoded body and not JSON, unlike the other handlers'
                        // notifications.
                        var content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("Complete", "true"),
                            new KeyValuePair<string, string>("UserId", compile.UserId),
                            new KeyValuePair<string, string>("ConnectionId", compile.ConnectionId),
                            new KeyValuePair<string, string>("Hub", compile.Hub),
                            
                        });
                        var queueMsg = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/laserfiche/SendImportCompileMessage")
                        {
                            Content = content
                        };
                        // Blocks until the post completes. The response is not inspected, so an
                        // error status from the API does not stop the steps that follow.
                        var response = client.SendAsync(queueMsg).Result;
                    }

                    // The local copy is kept when DeleteTempFiles is off, and also whenever an
                    // exception skipped this step.
                    if (File.Exists(filePath))
                    {
                        if (_settings.DeleteTempFiles)
                        {
                            _log.LogDataLocally($"Deleting Temp File @ {filePath}");
                            File.Delete(filePath);
                        }
                    }

                    // Thrown only after the document is filed and the API notified, so that the
                    // catch sends the collected field errors as telemetry.
                    if (fieldErrors.Any())
                        throw new Exception("Error to save specific field(s)");
                }

            }
            catch (Exception ex)
            {
                // Covers download, folder, import and field-error failures alike; exceptions
                // rethrown in the blocks above end up here.
                _log.LogDataLocally($"Error Occurred attempting to process compiled meeting: {ex.Message}, {ex.ToString()}, {ex.InnerException}");

                // CompileDetails holds the deserialized request, or an empty model if the message
                // could not be read or parsed.
                var properties = new Dictionary<string, string> {
                    {"Action", "Import compiled document" },
                    {"Environment", _baseUrl},
                    {"ErrorMessage", ex.Message },
                    {"ErrorDetails", ex.StackTrace},
                    {"CompileDetails", JsonConvert.SerializeObject(compile)}
                };

                // Added only when at least one field failed, as a JSON map from field name to
                // error message.
                if (fieldErrors.Any())
                    properties.Add("FieldErrors", JsonConvert.SerializeObject(fieldErrors));

                // The message is removed on failure as well.
                _azureLogic.RemoveFromQueueCompile(queueObj);

                // Sent after the local log and the queue removal.
                Telemetry.TrackEvent("LaserficheIntegration", properties);
            }
            finally
            {
                // Runs on success and failure; SessionLogout ignores a null session.
                SessionLogout(session);
            }
        }

        /// <summary>
        /// Retrieves the folders and files of the requested folder for the file structure
        /// </summary>
        public void GetPartialFilesForDownload()
        {
            // Stays null unless login succeeds, so the finally block's logout is a no-op when
            // there was no message.
            Session session = null;
            var entryList = new List<FileResultModel>();
            CloudQueueMessage queueObj = null;

            try
            {
                // Takes its message from the upload queue; null means nothing to do.
                queueObj = _azureLogic.ReadQueueUpload();

                if (queueObj != null)
                {
                    _log.LogDataLocally($"GetPartialFilesForDownload", 2);

                    // The message carries the folder path, the caller's connection details and the
                    // FirstLoad flag.
                    var info = JsonConvert.DeserializeObject<LaserficheRequestFilesModel>(queueObj.AsString);

                    session = RepositoryLogin(_settings.CustomerServerLaserfiche, _settings.CustomerRepositoryLaserfiche);

                    // A path that does not exist throws here and is reported by the catch.
                    var folderInfo = Folder.GetFolderInfo(info.Path, session);

                    //This needs to pull in a string that tells me what the entries that we need. 

                    EntryListingSettings listingSettings = new EntryListingSettings();
                    // Lists both folders and documents, so the result can show the whole structure
                    // of one folder level.
                    listingSettings.EntryFilter = EntryTypeFilter.Both;
                    // Only the columns added here can be read from the listing rows below.
                    listingSettings.AddColumn(SystemColumn.Name);
                    listingSettings.AddColumn(SystemColumn.EntryId);
                    listingSettings.AddColumn(SystemColumn.EntryType);
                    listingSettings.AddColumn(SystemColumn.PathName);
                    listingSettings.AddColumn(SystemColumn.ParentId);

                    using (FolderListing listing = folderInfo.OpenFolderListing(listingSettings, 10000))
                    {
                        _log.LogDataLocally($"Getting the folder listings");
                        // Listing rows are numbered from 1, so the loop runs from 1 to RowsCount
                        // inclusive.
                        int numRows = listing.RowsCount;
                        for (int i = 1; i <= numRows; i++)
                        {
                            // Lowercased, so the comparisons below do not depend on case.
                            var entryType = listing.GetDatumAsString(i, SystemColumn.EntryType).ToLower();
                            _log.LogDataLocally($"Entry Type: {entryType}");
                            // Folders and record series are both returned as Folder entries; rows
                            // with no path are left out.
                            if (entryType == "folder" || entryType == "record series")
                            {

                                var path = listing.GetDatumAsString(i, SystemColumn.PathName);

                                if (path != null)
                                {
                                    entryList.Add(new FileResultModel
                                    {
                                        Id = int.Parse(listing.GetDatumAsString(i, SystemColumn.EntryId)),
                                        Name = listing.GetDatumAsString(i, SystemColumn.Name),
                                        Path = listing.GetDatumAsString(i, SystemColumn.PathName),
                                        TypeEntry = TypeEntry.Folder,
                                        ParentId = listing.GetDatumAsString(i, SystemColumn.ParentId) == null ? "0" : listing.GetDatumAsString(i, SystemColumn.ParentId)
                                    });
                                }

                            }
                            else if (entryType == "" || entryType == "shortcut")
                            {
                                // An empty type or a shortcut is looked up by id and treated as a
                                // shortcut, then replaced by its target entry.
                                var entry = Entry.GetEntryInfo(int.Parse(listing.GetDatumAsString(i, SystemColumn.EntryId)), session);

                                entry = Entry.GetEntryInfo((int)((ShortcutInfo)entry).TargetId, session);

                                // Only targets that are documents, electronic documents or links
                                // are kept; other targets are dropped.
                                if (entry.EntryType == EntryType.ElectronicDocument || entry.EntryType == EntryType.Link || entry.EntryType == EntryType.Document)
                                {
                                    var path = listing.GetDatumAsString(i, SystemColumn.PathName);

                                    // The null check uses the shortcut row's path, while the
                                    // stored Id, Name and Path come from the target entry.
                                    if (path != null)
                                    {
                                        entryList.Add(new FileResultModel
                                        {
                                            Id = entry.Id,
                                            Name = entry.Name,
                                            Path = entry.Path,
                                            TypeEntry = TypeEntry.File,
                                            ParentId = entry.ParentId.ToString() != null ? entry.ParentId.ToString() : "0"
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // Any other entry type is returned as a File built from the
                                // listing row's own columns.
                                entryList.Add(new FileResultModel
                                {
                                    Id = int.Parse(listing.GetDatumAsString(i, SystemColumn.EntryId)),
                                    Name = listing.GetDatumAsString(i, SystemColumn.Name),
                                    Path = listing.GetDatumAsString(i, SystemColumn.PathName),
                                    TypeEntry = TypeEntry.File,
                                    ParentId = listing.GetDatumAsString(i, SystemColumn.ParentId) == null ? "0" : listing.GetDatumAsString(i, SystemColumn.ParentId)
                                });
                            }

                        }

                    }

                    // Echoes the caller's UserId, ConnectionId and Hub so the API can route the
                    // result back to the requesting client.
                    var retVal = new LaserficheFilesResponseModel
                    {
                        Documents = entryList,
                        UserId = info.UserId,
                        ConnectionId = info.ConnectionId,
                        Hub = info.Hub
                    };

                    string strUrl = null;
                    // The first load of the tree and the expansion of a subfolder post to
                    // different endpoints carrying the same payload.
                    if (info.FirstLoad)
                    {
                        strUrl = _baseUrl + "/api/laserfiche/SendDocumentMessage";
                    }
                    else
                    {
                        strUrl = _baseUrl + "/api/laserfiche/SendSubFoldersMessage";
                    }

                    using (var client = new HttpClient())
                    {
                        var json = JsonConvert.SerializeObject(retVal);

                        // UTF-8 JSON with an explicit content type header.
                        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                        // Blocks until the post completes; the response is not inspected.
                        var response = client.PostAsync(strUrl, content).Result;

                    }

                    // The message is removed only after the listing has been posted, and the catch
                    // removes it on failure.
                    _azureLogic.RemoveFromQueueUpload(queueObj);

                }
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<string, string> {
                    {"Action", "Get files and folders" },
                    {"Environment", _baseUrl},
                    {"ErrorMessage", ex.Message },
                    {"ErrorDetails", ex.StackTrace}
                };

                // Removes the message on failure too; the telemetry event carries no request
                // details.
                _azureLogic.RemoveFromQueueUpload(queueObj);

                Telemetry.TrackEvent("LaserficheIntegration", properties);
                _log.LogDataLocally($"Error Occurred Getting Partial Files For Download", 2);
                _log.LogDataLocally($"Environment: {_baseUrl}");
                _log.LogDataLocally($"Error Message: {ex.Message}");
                _log.LogDataLocally($"Error Details: {ex.StackTrace}");
            }
            finally
            {
                SessionLogout(session);
            }
        }

        /// <summary>
        /// Exports the requested documents, stores them in Azure and notifies the API for each one.
        /// </summary>
        public void AttachmentRequest()
        {
            // Kept outside the try so the catch can add the requester's name to telemetry.
            string username = string.Empty;
            Session session = null;
            CloudQueueMessage queueObj = null;
            try
            {
                // Reads from the attachment queue; null means nothing to do.
                queueObj = _azureLogic.ReadQueueAttachment();

                if (queueObj != null)
                {
                    _log.LogDataLocally($"AttachmentRequest", 2);
                    // The message leaves the queue before any document is exported, so a later
                    // failure does not leave it there.
                    _azureLogic.RemoveFromQueueDownload(queueObj);

                    DocumentExporter documentExporter = new DocumentExporter();
                    // Shared folder for all exports in this request; each file in it is deleted
                    // after upload.
                    var tempFilePath = AppDomain.CurrentDomain.BaseDirectory + "temp\\" + "laserfiche\\";
                    var info = JsonConvert.DeserializeObject<LaserficheUploadInfoModel>(queueObj.AsString);
                    username = info.Username;

                    session = RepositoryLogin(_settings.CustomerServerLaserfiche, _settings.CustomerRepositoryLaserfiche);

                    // Documents are handled one at a time. An exception on one skips the rest,
                    // because it goes straight to the outer catch.
                    foreach (var documentId in info.LaserficheDocuments)
                    {
                        _log.LogDataLocally($"Getting Document Id {documentId} from LaserFiche");

                        var document = Document.GetDocumentInfo(documentId, session);

                        var name = "";

                        string filePath = string.Empty;

                        // Electronic documents are exported in their native format under a name
                        // with their own extension.
                        if (document.IsElectronicDocument)
                        {
                            name = GetDocumentName(document);
                            _log.LogDataLocally($"Document Name: {name}");

                            filePath = tempFilePath + name;
                            _log.LogDataLocally($"Filepath: {filePath}");

                            if (!Directory.Exists(tempFilePath))
                                Directory.CreateDirectory(tempFilePath);

                            using (var oStream = File.Create(filePath))
                            {
                                _log.LogDataLocally($"Exporting Document from LaserFiche.");
                                // Writes the native content into the file stream, which is closed
                                // by the using block before the file is read back.
                                documentExporter.ExportElecDoc(document, oStream);
                            }

                        }
                        else if (document.AllPages.Count() > 0)
                        {

                            var page = document.GetPageInfo(1);

                            // Slashes become underscores so the name is valid in a file path. For
                            // example, "Minutes/Final" becomes "Minutes_Final".
                            var documentName = document?.Name?.Replace('/', '_') ?? string.Empty;
                            // ".pdf" is appended unless the name already contains it in any case:
                            // "Report" becomes "Report.pdf", while "Report.PDF" stays as it is.
                            name = documentName.ToLower().Contains(".pdf") ? documentName : documentName + ".pdf";
                            _log.LogDataLocally($"Document Name: {name}");

                            filePath = tempFilePath + name;
                            _log.LogDataLocally($"Filepath: {filePath}");

                            if (!Directory.Exists(tempFilePath))
                                Directory.CreateDirectory(tempFilePath);

                            _log.LogDataLocally($"Exporting Document from LaserFiceh.");
                            // Documents made of pages are turned into a PDF of every page, with
                            // annotations included.
                            documentExporter.ExportPdf(document, document.AllPages, PdfExportOptions.ConvertAllAnnotations, filePath);

                        }

                        var bytes = File.ReadAllBytes(filePath);
                        // Stored under a "laserfiche/" prefix, so documents with the same name
                        // overwrite each other in storage.
                        string azurePath = "laserfiche/" + name;
                        _log.LogDataLocally($"Azure Path: {azurePath}");
                        // The save returns once the upload has finished, so the service is
                        // notified only after the file is in storage.
                        _azureLogic.SaveAzureFile(azurePath, bytes);

                        using (var client = new HttpClient())
                        {
                            // The same request model is updated and reused for each document, so
                            // each post carries the current file's path and name.
                            info.AzurePath = azurePath;
                            info.Filename = name;

                            var json = JsonConvert.SerializeObject(info);

                            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                            // One notification per document, sent after that document's upload. It
                            // blocks, and the response is not inspected.
                            HttpResponseMessage response = client.PostAsync(_baseUrl + "/api/laserfiche/ReceiveDocument", content).Result;
                        }
                        // Unlike the compile handler, this deletes the temp file whatever
                        // DeleteTempFiles says.
                        if (File.Exists(filePath))
                        {
                            _log.LogDataLocally($"Upload Complete, Deleting file in temp location.");
                            File.Delete(filePath);
                        }

                    }

                 

                }
            }
            catch (Exception ex)
            {
                // UserName is empty if the failure came before the message was parsed.
                var properties = new Dictionary<string, string> {
                    {"Action", "Upload attachment functionality" },
                    {"Environment", _baseUrl},
                    {"ErrorMessage", ex.Message },
                    {"ErrorDetails", ex.StackTrace},
                    {"UserName", username}
                };
                // A second removal on failure, made through the same download-queue call as the
                // one above.
                _azureLogic.RemoveFromQueueDownload(queueObj);

                Telemetry.TrackEvent("LaserficheIntegration", properties);
                _log.LogDataLocally($"Error Occurred Uploading Attachment", 2);
                _log.LogDataLocally($"Environment: {_baseUrl}");
                _log.LogDataLocally($"Error Message: {ex.Message}");
                _log.LogDataLocally($"Error Details: {ex.StackTrace}");
            }
            finally
            {

                SessionLogout(session);

            }
        }

        /// <summary>
        /// Builds a file name from the document name and its stored extension. It cleans slashes
        /// the same way as the PDF branch and adds the extension unless the name already contains
        /// it.
        /// </summary>
        private string GetDocumentName(DocumentInfo document)
        {
            // Dot added here so the check below matches "report.docx" rather than any name that
            // merely contains "docx".
            var extension = "." + document.Extension;
            _log.LogDataLocally($"Document Extension: {extension}");

            var name = document?.Name?.Replace('/', '_') ?? string.Empty;
            _log.LogDataLocally($"Document Name: {name}");

            // Case-insensitive containment: name "Agenda/Draft" with extension "docx" gives
            // "Agenda_Draft.docx", while "Plan.DOCX" is returned as "Plan.DOCX".
            return name.ToLower().Contains(extension.ToLower()) ? name : name + extension;
        }

        /// <summary>
        /// Reports every repository template with the names of its fields, in reply to a fields
        /// request from the queue.
        /// </summary>
        public void SendTemplateFields()
        {
            var templateFields = new List<TemplateResultModel>();
            Session session = null;
            CloudQueueMessage queueObj = null;

            _log.LogDataLocally($"SendTemplateFields", 2);
            try
            {
                // Reads from the fields queue; when it is empty the else branch only logs.
                queueObj = _azureLogic.ReadQueueFields();

                if (queueObj != null)
                {
                    session = RepositoryLogin(_settings.CustomerServerLaserfiche, _settings.CustomerRepositoryLaserfiche);

                    var repositoryContext = new RepositoryContext(session);

                    // The template list gives names only, so each template is fetched again to
                    // read its field definitions.
                    foreach (var templateInfo in repositoryContext.Templates)
                    {
                        var template = Template.GetInfo(templateInfo.Name, session);

                        var templateResult = new TemplateResultModel();

                        templateResult.Fields = new List<string>();

                        templateResult.Name = templateInfo.Name;

                        foreach (var fieldInfo in template.Fields)
                        {
                            // Only field names are sent; field types are not included.
                            templateResult.Fields.Add(fieldInfo.Name);
                        }

                        templateFields.Add(templateResult);
                    }

                    // Parsed after the templates are collected. The null-conditional accesses
                    // below mean a body that parses to null still produces a post with empty
                    // connection details.
                    var infoModel = JsonConvert.DeserializeObject<LaserficheRequestFieldsModel>(queueObj.AsString);

                    using (var client = new HttpClient())
                    {
                        var fieldsResponse = new TemplateFieldsResponse
                        {
                            ConnectionId = infoModel?.ConnectionId,
                            UserId = infoModel?.UserId,
                            Fields = templateFields,
                        };

                        var json = JsonConvert.SerializeObject(fieldsResponse);

                        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                        // Blocks until the post completes; the response is not inspected.
                        var response = client.PostAsync(_baseUrl + "/api/laserfiche/SendFieldsMessage", content).Result;
                       

                    }

                    // Removed only after the post, and the catch removes it on failure.
                    _azureLogic.RemoveFromQueueFields(queueObj);
                }
                else
                {
                    // Logged at every poll that finds the queue empty.
                    _log.LogDataLocally($"Message was null");
                    _log.LogDataLocally($"Message: {queueObj}");
                }
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<string, string> {
                    {"Action", "Get Template Fields from Admin Settings Page" },
                    {"Environment", _baseUrl},
                    {"ErrorMessage", ex.Message },
                    {"ErrorDetails", ex.StackTrace}
                };
                // queueObj is still null if reading the queue was what threw.
                _azureLogic.RemoveFromQueueFields(queueObj);

                Telemetry.TrackEvent("LaserficheIntegration", properties);
                _log.LogDataLocally($"Error Occurred SendTemplateFields", 2);
                _log.LogDataLocally($"Environment: {_baseUrl}");
                _log.LogDataLocally($"Error Message: {ex.Message}");
                _log.LogDataLocally($"Error Details: {ex.StackTrace}");
            }
            finally
            {
                SessionLogout(session);
            }
        }

        /// <summary>
        /// Does nothing for a null session, which is what every handler passes when no message was
        /// read or login did not succeed.
        /// </summary>
        private void SessionLogout(Session session)
        {
            if (session != null)
            {
                // The order is log out of the repository, then close the connection, then discard
                // the session object.
                session.LogOut();
                session.Close();
                session.Discard();
            }
        }

        /// <summary>
        /// This function authenticates the login to Laserfiche.
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="repositoryName"></param>
        /// <returns></returns>
        public Session RepositoryLogin(string serverName, string repositoryName)
        {
            // Every handler logs in with the settings' server and repository names.
            _log.LogDataLocally($"RepositoryLogin: {repositoryName}", 2);

            _log.LogDataLocally($"DortaRa Setting Repository: {repositoryName}");
            _log.LogDataLocally($"DortaRa Setting Laserfiche Server Name: {serverName}");

            // Identifies the server and repository to log into; both login paths receive the same
            // registration.
            var rr = new RepositoryRegistration(serverName, repositoryName);

            // An empty DomainForLaserficheLogin selects a direct repository login; any domain
            // value selects a login run under Windows impersonation of that domain account.
            return string.IsNullOrEmpty(_settings.DomainForLaserficheLogin) ? LaserficheUserLogin(_settings, rr) : ActiveDirectoryLogin(_settings, rr);
        }

        /// <summary>
        /// Login errors are logged and rethrown, so the caller never gets an unauthenticated session.
        /// </summary>
        public Session LaserficheUserLogin(LaserficheSettingsModel settings, RepositoryRegistration rr)
        {
            Session session = new Session();
            try
            {
                // With a login name, the name and password are sent to the repository. Without
                // one, the session logs in with the registration alone.
                if (!string.IsNullOrEmpty(settings.LoginLaserfiche))
                    session.LogIn(settings.LoginLaserfiche, settings.PasswordLaserfiche, rr);
                else
                {
                    _log.LogDataLocally($"Laserficehe Login was Null or Empty, attempting to login using the Repository Registration Only");
                    session.LogIn(rr);
                }

                // Logged after a successful login, to record the identity the session actually
                // got.
                _log.LogDataLocally($"Laserficehe Session User Authenticated: {session.IsAuthenticated.ToString()}");
                _log.LogDataLocally($"Laserficehe Session User Conncted: {session.IsConnected.ToString()}");
                _log.LogDataLocally($"Laserficehe Session Username: {session.UserName}");
                _log.LogDataLocally($"Laserficehe Session Repository: {session.Repository.Name}");
            }
            catch (Exception ex)
            {
                _log.LogDataLocally($"Error Occurred Attempting to login to Laserfiche, Error Message: {ex.Message}", 2);
                _log.LogDataLocally($"Error Occurred Attempting to login to Laserfiche, Error Stack Trace: {ex.StackTrace}");
                throw;
            }

            return session;
        }

        /// <summary>
        /// Logs into the repository while impersonating the configured domain user, so the login
        /// runs under that Windows identity. Errors are logged and rethrown, as in the direct
        /// login.
        /// </summary>
        public Session ActiveDirectoryLogin(LaserficheSettingsModel settings, RepositoryRegistration rr)
        {
            Session session = new Session();

            // The domain account uses the same login name and password that are also sent to the
            // repository below.
            var myImpersonateCredentials = new UserCredentials(settings.DomainForLaserficheLogin,
                                                           settings.LoginLaserfiche, settings.PasswordLaserfiche);
            try
            {
                // The login runs while impersonating the domain account.
                Impersonation.RunAsUser(myImpersonateCredentials, LogonType.Interactive, () =>
                {
                    // Same choice as the direct login, made inside the impersonated context.
                    if (!string.IsNullOrEmpty(settings.LoginLaserfiche))
                        session.LogIn(settings.LoginLaserfiche, settings.PasswordLaserfiche, rr);
                    else
                    {
                        _log.LogDataLocally($"Laserficehe Login was Null or Empty, attempting to login using the Repository Registration Only");
                        session.LogIn(rr);
                    }
                });

                // Written after impersonation ends, so only the session's properties are recorded.
                _log.LogDataLocally($"Laserficehe Session User Authenticated: {session.IsAuthenticated.ToString()}");
                _log.LogDataLocally($"Laserficehe Session User Conncted: {session.IsConnected.ToString()}");
                _log.LogDataLocally($"Laserficehe Session Username: {session.UserName}");
                _log.LogDataLocally($"Laserficehe Session Repository: {session.Repository.Name}");
            }
            catch (Exception ex)
            {
                _log.LogDataLocally($"Error Occurred Attempting to login to Laserfiche, Error Message: {ex.Message}", 2);
                _log.LogDataLocally($"Error Occurred Attempting to login to Laserfiche, Error Stack Trace: {ex.StackTrace}");
                throw;
            }

            return session;
        }

       
        #region Private Methods
        /// <summary>
        /// Loads settings from the API and falls back to app settings. On success, DeleteTempFiles
        /// and Domain from app settings replace the API values when present, while the container,
        /// server and repository settings only fill values the API left empty. On failure,
        /// everything except the settings set to null comes from app settings.
        /// </summary>
        private LaserficheSettingsModel GetSettings()
        {
            _log.LogDataLocally($"GetSettings", 2);
            var settings = new LaserficheSettingsModel();

            HttpResponseMessage response;
            _log.LogDataLocally($"API URL: {_baseUrl + "/api/laserfiche/LaserficheSettings"}");
            using (var client = new HttpClient())
                response = client.GetAsync(_baseUrl + "/api/laserfiche/LaserficheSettings").Result;
            if (response.IsSuccessStatusCode)
            {
                settings = JsonConvert.DeserializeObject<LaserficheSettingsModel>(response.Content.ReadAsStringAsync().Result);

                // Convert.ToBoolean accepts only "true" or "false", ignoring case and surrounding
                // spaces; any other non-empty text throws FormatException.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DeleteTempFiles"]))
                    settings.DeleteTempFiles = Convert.ToBoolean(ConfigurationManager.AppSettings["DeleteTempFiles"]);

                _log.LogDataLocally($"DortaRa Username Setting: {settings.LoginLaserfiche}");
                // Only whether a password is set is logged, never its value.
                _log.LogDataLocally($"DortaRa Password Setting: {(string.IsNullOrEmpty(settings.PasswordLaserfiche) ? "(empty)" : "********")}");

                // A domain in app settings overrides the API's value, which changes
                // RepositoryLogin to the impersonated login.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Domain"]))
                    settings.DomainForLaserficheLogin = ConfigurationManager.AppSettings["Domain"];

                if (string.IsNullOrEmpty(settings.CustomerContainerName))
                    settings.CustomerContainerName = ConfigurationManager.AppSettings["AzureContainerName"];

                if (string.IsNullOrEmpty(settings.CustomerServerLaserfiche))
                    settings.CustomerServerLaserfiche = ConfigurationManager.AppSettings["LaserficheServer"];

                // For example, if the API returns an empty repository and the "Repository" app
                // setting is "Main", the repository becomes "Main".
                if (string.IsNullOrEmpty(settings.CustomerRepositoryLaserfiche))
                    settings.CustomerRepositoryLaserfiche = ConfigurationManager.AppSettings["Repository"];
            }
            else
            {
                _log.LogDataLocally($"Unable to get settings");
                _log.LogDataLocally($"Error: {response.Content.ReadAsStringAsync().Result}");

                // Convert.ToBoolean returns false for a null string, so a missing setting means
                // temp files are kept.
                var deleteTempFiles = Convert.ToBoolean(ConfigurationManager.AppSettings["DeleteTempFiles"]);

                // The login name and password also come from app settings here, unlike the success
                // path.
                settings = new LaserficheSettingsModel
                {
                    DomainForLaserficheLogin = ConfigurationManager.AppSettings["Domain"],
                    LoginLaserfiche = ConfigurationManager.AppSettings["UserName"],
                    PasswordLaserfiche = ConfigurationManager.AppSettings["Password"],
                    PublishPathLaserfiche = null,
                    TemplateLaserfiche = null,
                    IntegrationEmailErrorLaserfiche = null,
                    AttachmentSettingsLaserfiche = null,
                    CustomerContainerName = ConfigurationManager.AppSettings["AzureContainerName"] ,
                    CustomerRepositoryLaserfiche = ConfigurationManager.AppSettings["Repository"],
                    CustomerServerLaserfiche = ConfigurationManager.AppSettings["LaserficheServer"],
                    DeleteTempFiles = deleteTempFiles
                };

            }


            return settings;
        }

        #endregion


    }
}
