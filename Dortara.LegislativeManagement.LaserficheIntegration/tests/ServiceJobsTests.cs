/*
 * Exercises LaserficheIntegrationService and LaserficheLogic end to end against the Azurite queues
 * and blob container, the repository folder tree under Harness.Root and the HTTP endpoint whose
 * recorded posts Harness.Posts returns. Each test starts with Reset, which empties the repository,
 * queues and log file, writes the API settings file and restores the appSettings defaults. The
 * post count Reset returns is kept as "since", so later lookups see only posts this test caused. A
 * test then enqueues a message or lays out entries by hand, runs one LaserficheLogic handler, and
 * checks entries, blobs, posts, the log and that the queue was drained.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dortara.LegislativeManagement.LaserficheIntegration.DataModels;
using Newtonsoft.Json.Linq;
using Xunit;
using static Dortara.LegislativeManagement.LaserficheIntegration.Tests.Harness;

namespace Dortara.LegislativeManagement.LaserficheIntegration.Tests
{
    public class ServiceJobsTests
    {
        /// <summary>
        /// Wraps OnStart and OnStop in public methods so a test can run the service's lifecycle
        /// without a service host; OnStart is handed a null argument array.
        /// </summary>
        private class TestService : LaserficheIntegrationService
        {
            public void Start() => OnStart(null);
            public new void Stop() => OnStop();
        }

        /// <summary>
        /// Each log line that is exactly "SendTemplateFields" is counted as one pass of the
        /// processing loop; with no log file, which is how Reset leaves it, the count is 0.
        /// </summary>
        private static int TickCount() =>
            File.Exists(LogFile) ? File.ReadAllLines(LogFile).Count(l => l == "SendTemplateFields") : 0;

        [Fact]
        public void ServiceTicksThroughTheHandlersUntilStopped()
        {
            Reset();
            var before = TickCount();
            var service = new TestService();
            service.Start();
            // Polls up to 100 times at 100 ms, so it gives the service at most about 10 seconds to
            // make two passes before stopping it.
            for (var i = 0; i < 100 && TickCount() < before + 2; i++)
                Thread.Sleep(100);
            service.Stop();
            var afterStop = TickCount();

            Assert.True(afterStop >= before + 2, $"{afterStop - before} ticks");
            // After Stop returns, 700 ms more with an unchanged count shows no pass ran once the
            // service was stopped.
            Thread.Sleep(700);
            Assert.Equal(afterStop, TickCount());
        }

        [Fact]
        public void SettingsComeFromTheApiWithAppConfigFillingAndOverriding()
        {
            // The API supplies login, domain and server but an empty repository name and
            // DeleteTempFiles false, while Reset has set the App.config DeleteTempFiles to true.
            Reset(new
            {
                LoginLaserfiche = "api-user",
                DomainForLaserficheLogin = "API-DOMAIN",
                CustomerServerLaserfiche = Server,
                CustomerRepositoryLaserfiche = "",
                DeleteTempFiles = false
            });

            // Construction fills the static LaserficheLogic._settings read on the next line, so
            // each test sees whatever its own construction loaded.
            new LaserficheLogic(true);
            var settings = LaserficheLogic._settings;

            Assert.Equal("api-user", settings.LoginLaserfiche);
            Assert.Equal("API-DOMAIN", settings.DomainForLaserficheLogin);
            Assert.Equal(Server, settings.CustomerServerLaserfiche);
            // The empty repository name from the API is filled from App.config, and the container
            // name, which the API omits, comes from there too.
            Assert.Equal("Test", settings.CustomerRepositoryLaserfiche);
            Assert.Equal("dortara", settings.CustomerContainerName);
            // True although the API sent false: the App.config value set by Reset wins for this
            // setting.
            Assert.True(settings.DeleteTempFiles);
        }

        [Fact]
        public void SettingsComeFromAppConfigWhenTheApiFails()
        {
            Reset();
            // With the API settings file deleted the settings request fails, so every value, the
            // password included, comes from App.config.
            RemoveApiSettings();

            new LaserficheLogic(true);
            var settings = LaserficheLogic._settings;

            Assert.Equal("config-user", settings.LoginLaserfiche);
            Assert.Equal("config-password", settings.PasswordLaserfiche);
            Assert.Equal("config-server", settings.CustomerServerLaserfiche);
            Assert.Equal("Test", settings.CustomerRepositoryLaserfiche);
            Assert.Equal("dortara", settings.CustomerContainerName);
            Assert.True(settings.DeleteTempFiles);
        }

        [Fact]
        public void TemplateFieldsArePostedForAFieldsRequest()
        {
            var since = Reset();
            // Minutes has no fields, so its posted field list must come back empty rather than
            // missing.
            Templates(new { Meeting = new { MeetingDate = "Date", Title = "String" }, Minutes = new { } });
            Enqueue(Fields, new { UserId = "u1", ConnectionId = "c1" });

            new LaserficheLogic(true).SendTemplateFields();

            var body = JObject.Parse((string)PostsTo("/api/laserfiche/SendFieldsMessage", since).Single()["body"]);
            Assert.Equal("u1", (string)body["UserId"]);
            Assert.Equal("c1", (string)body["ConnectionId"]);
            // Maps each template name to its field names; the names are sorted before comparing
            // because their order is not fixed.
            var templates = body["Fields"].ToDictionary(t => (string)t["Name"], t => t["Fields"].Select(f => (string)f).ToArray());
            Assert.Equal(new[] { "MeetingDate", "Title" }, templates["Meeting"].OrderBy(f => f));
            Assert.Empty(templates["Minutes"]);
            Assert.True(IsEmpty(Fields));
        }

        [Theory]
        [InlineData(true, "/api/laserfiche/SendDocumentMessage")]
        [InlineData(false, "/api/laserfiche/SendSubFoldersMessage")]
        public void FolderListingIsPostedWithShortcutsResolved(bool firstLoad, string endpoint)
        {
            var since = Reset();
            Entry("Agendas", new { Id = 10, Type = "Folder" });
            Entry("Agendas/2024", new { Id = 11, Type = "Folder" });
            // A document with an edoc file, next to one that has only a page image.
            File.WriteAllText(Path.Combine(Entry("Agendas/Budget.pdf", new { Id = 12, Type = "Document", Extension = "pdf" }), "edoc"), "%PDF-1.4");
            File.Copy(Path.Combine(BaseDirectory, "data", "page.jpg"), Path.Combine(Entry("Agendas/Scan", new { Id = 13, Type = "Document" }), "page1.jpg"));
            // A shortcut whose TargetId points at the Budget.pdf document.
            Entry("Agendas/Link to Budget", new { Id = 14, Type = "Shortcut", TargetId = 12 });
            // FirstLoad alone decides which endpoint receives the listing, as the two InlineData
            // rows show.
            Enqueue(Upload, new { UserId = "u1", Path = @"\Agendas", FirstLoad = firstLoad, ConnectionId = "c1", Hub = "h1" });

            new LaserficheLogic(true).GetPartialFilesForDownload();

            var body = JObject.Parse((string)PostsTo(endpoint, since).Single()["body"]);
            Assert.Equal("h1", (string)body["Hub"]);
            var entries = body["Documents"].Select(d => $"{d["Id"]} {d["Name"]} {d["TypeEntry"]} {d["ParentId"]}");
            // Each entry is "Id Name TypeEntry ParentId": the folder has TypeEntry 1 and documents
            // 2, all with parent 10; the shortcut (Id 14) is reported as its target, so "12
            // Budget.pdf" appears twice.
            Assert.Equal(new[] { "11 2024 1 10", "12 Budget.pdf 2 10", "12 Budget.pdf 2 10", "13 Scan 2 10" }, entries);
            Assert.True(IsEmpty(Upload));
        }

        /// <summary>
        /// Uploads the blob the message points at, then builds the message; the tuple array allows
        /// a field name to repeat, which the failure test relies on.
        /// </summary>
        private static LaserficheCompileInfoModel CompileMessage(string blobName, string template, params (string Name, string Value)[] fields)
        {
            Container().GetBlockBlobReference(blobName).UploadText("%PDF-1.4 compiled agenda");
            return new LaserficheCompileInfoModel
            {
                MeetingDate = new DateTime(2024, 3, 5),
                MeetingTitle = "Council",
                FilePdfAzurePath = blobName,
                LaserfichePath = "/Meetings/{{meetingyyyy}}/{{meetingmm}}",
                Template = template,
                TemplateFields = fields.Select(f => new LaserficheTemplateFieldsModel { Name = f.Name, Value = f.Value }).ToList(),
                UserId = "u1",
                ConnectionId = "c1",
                Hub = "h1"
            };
        }

        /// <summary>
        /// The first row shows an uppercase ".PDF" still maps to application/pdf; the rows also
        /// cover DeleteTempFiles true and false.
        /// </summary>
        [Theory]
        [InlineData("compiled/Agenda.PDF", "application/pdf", true)]
        [InlineData("compiled/Agenda.docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", false)]
        public void CompiledDocumentIsImportedWithItsTemplateFields(string blobName, string contentType, bool deleteTempFiles)
        {
            var since = Reset();
            SetConfig("DeleteTempFiles", deleteTempFiles.ToString());
            Templates(new { Meeting = new { MeetingDate = "Date", StartTime = "Time", Title = "String" } });
            Enqueue(Compile, CompileMessage(blobName, "Meeting", ("MeetingDate", "2024-03-05"), ("StartTime", "18:30"), ("Title", "Council")));

            new LaserficheLogic(true).GetCompile();

            // With MeetingDate 2024-03-05 the {{meetingyyyy}}/{{meetingmm}} path becomes
            // Meetings/2024/03, and the entry is named "Council - Agenda.PDF", the meeting title
            // plus the blob's file name.
            var path = Path.Combine("Meetings", "2024", "03", "Council - " + Path.GetFileName(blobName));
            var entry = ReadEntry(path);
            Assert.Equal(contentType, (string)entry["MimeType"]);
            Assert.Equal("%PDF-1.4 compiled agenda", File.ReadAllText(Path.Combine(Root, path, "edoc")));
            Assert.Equal("Meeting", (string)entry["Template"]);
            Assert.Equal(new DateTime(2024, 3, 5), (DateTime)entry["Fields"]["MeetingDate"]);
            // StartTime "18:30" is stored as a DateTime, so only its hour is checked.
            Assert.Equal(18, ((DateTime)entry["Fields"]["StartTime"]).Hour);
            Assert.Equal("Council", (string)entry["Fields"]["Title"]);
            Assert.Contains("UserId=u1", (string)PostsTo("/api/laserfiche/SendImportCompileMessage", since).Single()["body"]);
            // The downloaded copy under temp, named after the blob's file, survives only when
            // DeleteTempFiles is false.
            Assert.Equal(!deleteTempFiles, File.Exists(Path.Combine(BaseDirectory, "temp", Path.GetFileName(blobName))));
            Assert.True(IsEmpty(Compile));
        }

        [Fact]
        public void CompileWithAnUnknownTemplateImportsWithoutFields()
        {
            var since = Reset();
            Templates(new { Meeting = new { Title = "String" } });
            Enqueue(Compile, CompileMessage("compiled/Agenda.pdf", "Unknown", ("Title", "Council")));

            new LaserficheLogic(true).GetCompile();

            // A template name not in templates.json still imports the document, with no template
            // and no fields, and still posts the import message once.
            var entry = ReadEntry(Path.Combine("Meetings", "2024", "03", "Council - Agenda.pdf"));
            Assert.Null((string)entry["Template"]);
            // Fields may be absent or empty; both pass.
            Assert.False(entry["Fields"]?.HasValues ?? false);
            Assert.Single(PostsTo("/api/laserfiche/SendImportCompileMessage", since));
        }

        [Fact]
        public void CompileFieldFailuresAreReportedAfterTheOtherFieldsAreSaved()
        {
            var since = Reset();
            Templates(new { Meeting = new { MeetingDate = "Date", Title = "String" } });
            // MeetingDate comes twice, each time unparseable as a date, while Title is valid.
            Enqueue(Compile, CompileMessage("compiled/Agenda.pdf", "Meeting", ("MeetingDate", "not a date"), ("MeetingDate", "nor this"), ("Title", "Council")));

            new LaserficheLogic(true).GetCompile();

            var entry = ReadEntry(Path.Combine("Meetings", "2024", "03", "Council - Agenda.pdf"));
            Assert.Equal("Council", (string)entry["Fields"]["Title"]);
            Assert.Single(PostsTo("/api/laserfiche/SendImportCompileMessage", since));
            // TelemetrySince polls for up to about 5 seconds, since the event arrives separately
            // from the import post.
            Assert.Contains(TelemetrySince(since), t => ((string)t["body"]).Contains("FieldErrors"));
            Assert.True(IsEmpty(Compile));
        }

        [Fact]
        public void AttachmentsAreExportedUploadedAndReported()
        {
            var since = Reset();
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 report");
            // Report has an edoc that is exported byte for byte; Scan has only a page image and
            // must be turned into a PDF.
            File.WriteAllBytes(Path.Combine(Entry("Report", new { Id = 20, Type = "Document", Extension = "pdf" }), "edoc"), pdf);
            File.Copy(Path.Combine(BaseDirectory, "data", "page.jpg"), Path.Combine(Entry("Scan", new { Id = 21, Type = "Document" }), "page1.jpg"));
            Enqueue(Download, new { LaserficheDocuments = new[] { 20, 21 }, Username = "jdoe", UserId = "u1", EntityId = 7 });

            new LaserficheLogic(true).AttachmentRequest();

            Assert.Equal(pdf, ReadBlob("laserfiche/Report.pdf"));
            var scan = ReadBlob("laserfiche/Scan.pdf");
            Assert.Equal("%PDF", Encoding.ASCII.GetString(scan, 0, 4));
            // Code page 28591 (Latin-1) maps every byte to exactly one character, so a string
            // Contains checks that the JPEG bytes sit unchanged inside the exported PDF.
            var latin1 = Encoding.GetEncoding(28591);
            Assert.Contains(latin1.GetString(File.ReadAllBytes(Path.Combine(BaseDirectory, "data", "page.jpg"))), latin1.GetString(scan));
            var received = PostsTo("/api/laserfiche/ReceiveDocument", since).Select(p => JObject.Parse((string)p["body"])).ToList();
            // One ReceiveDocument post per document, in the order of LaserficheDocuments, each
            // carrying the message's EntityId 7.
            Assert.Equal(new[] { "laserfiche/Report.pdf", "laserfiche/Scan.pdf" }, received.Select(r => (string)r["AzurePath"]));
            Assert.All(received, r => Assert.Equal(7, (int)r["EntityId"]));
            // The export folder under temp must be left empty after the uploads.
            Assert.False(Directory.EnumerateFiles(BaseDirectory + "temp\\laserfiche\\").Any());
            Assert.True(IsEmpty(Download));
        }

        private static byte[] ReadBlob(string blobName)
        {
            var blob = Container().GetBlockBlobReference(blobName);
            // FetchAttributes loads Properties.Length, which sizes the buffer the blob is
            // downloaded into.
            blob.FetchAttributes();
            var bytes = new byte[blob.Properties.Length];
            blob.DownloadToByteArray(bytes, 0);
            return bytes;
        }

        [Theory]
        [InlineData(Fields, "Get Template Fields from Admin Settings Page")]
        [InlineData(Upload, "Get files and folders")]
        [InlineData(Compile, "Import compiled document")]
        [InlineData(Download, "Upload attachment functionality")]
        public void ABadMessageIsLoggedReportedAndRemoved(string queue, string action)
        {
            var since = Reset();
            // A body that is not JSON, so each handler's parse fails.
            Enqueue(queue, "not a message");

            // One pass of DoProcessing runs every handler; the failure must be caught, logged,
            // sent as telemetry naming the action, and the message removed.
            new LaserficheIntegrationService().DoProcessing(0, 1440);

            Assert.True(IsEmpty(queue));
            Assert.Contains(TelemetrySince(since), t => ((string)t["body"]).Contains(action));
            Assert.Contains("Error", File.ReadAllText(LogFile));
        }

        [Fact]
        public void LogLinesAreAppendedOnlyWhenLoggingIsOn()
        {
            Reset();
            var marker = Guid.NewGuid().ToString();
            // The second argument 2 makes the marker line follow two lines holding a single space,
            // which the assertion below reads back.
            new LocalFileLogging().LogDataLocally(marker, 2);
            SetConfig("LogDataLocally", "false");
            // Once LogDataLocally is "false" in App.config, the line must not reach the log file.
            new LocalFileLogging().LogDataLocally(marker + "-off");

            var lines = File.ReadAllLines(LogFile);
            var at = Array.IndexOf(lines, marker);
            Assert.Equal(new[] { " ", " " }, lines.Skip(at - 2).Take(2));
            Assert.DoesNotContain(marker + "-off", lines);
        }

        [Fact]
        public void DomainLoginRunsThroughImpersonation()
        {
            Reset();
            // Reset's API settings name no domain, so "CORP" comes from the App.config Domain
            // setting.
            SetConfig("Domain", "CORP");

            var logic = new LaserficheLogic(true);
            var session = logic.RepositoryLogin(Server, "Test");

            Assert.Equal("CORP", LaserficheLogic._settings.DomainForLaserficheLogin);
            Assert.True(session.IsAuthenticated);
            // The session user is "admin", the login from Reset's default API settings.
            Assert.Equal("admin", session.UserName);
        }
    }
}
