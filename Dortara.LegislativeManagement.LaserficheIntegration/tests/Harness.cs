using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dortara.LegislativeManagement.LaserficheIntegration.Tests
{
    /// <summary>
    /// What the tests share: Azurite's queues and container, the API stand-in (its settings file
    /// and the posts it recorded), the repository folder and the service's settings.
    /// </summary>
    internal static class Harness
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Server = Path.Combine(BaseDirectory, "repositories");
        public static readonly string Root = Path.Combine(Server, "Test");
        public static readonly string LogFile = Path.Combine(BaseDirectory, "temp", "LaserficheLogs", "Logs.txt");
        private static readonly string Api = ConfigurationManager.AppSettings["Api"];
        private static readonly string SettingsFile = Environment.GetEnvironmentVariable("LF_API_SETTINGS");
        private static readonly CloudStorageAccount Storage = CloudStorageAccount.DevelopmentStorageAccount;

        public const string Fields = "laserfiche-fields", Upload = "laserfiche-upload",
            Compile = "laserfish-compileddocument", Download = "laserfiche-download";

        /// <summary>An empty repository, empty queues, the default settings; returns the post count.</summary>
        public static int Reset(object apiSettings = null)
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            if (File.Exists(LogFile))
                File.Delete(LogFile);
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(apiSettings ?? new
            {
                LoginLaserfiche = "admin",
                CustomerServerLaserfiche = Server,
                CustomerRepositoryLaserfiche = "Test"
            }));
            foreach (var name in new[] { Fields, Upload, Compile, Download })
            {
                Queue(name).CreateIfNotExists();
                Queue(name).Clear();
            }
            Container().CreateIfNotExists();
            SetConfig("DeleteTempFiles", "true");
            SetConfig("Domain", "");
            SetConfig("LogDataLocally", "true");
            return Posts().Count;
        }

        public static void RemoveApiSettings() => File.Delete(SettingsFile);

        /// <summary>Changes an appSettings value for this process, as an edited App.config would.</summary>
        public static void SetConfig(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection keeps its cached configuration: drop it so the file is read again.
            var system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            system.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(system, null);
        }

        public static CloudQueue Queue(string name) => Storage.CreateCloudQueueClient().GetQueueReference("dortara-" + name);

        public static void Enqueue(string name, object message) =>
            Queue(name).AddMessage(new CloudQueueMessage(message as string ?? JsonConvert.SerializeObject(message)));

        public static bool IsEmpty(string name) => Queue(name).PeekMessage() == null;

        public static CloudBlobContainer Container() => Storage.CreateCloudBlobClient().GetContainerReference("dortara");

        /// <summary>Every POST the API stand-in recorded (path, contentType, body).</summary>
        public static List<JObject> Posts()
        {
            using (var client = new HttpClient())
                return JArray.Parse(client.GetStringAsync(Api + "/stub/posts").Result).Cast<JObject>().ToList();
        }

        public static List<JObject> PostsTo(string path, int since) =>
            Posts().Skip(since).Where(p => (string)p["path"] == path).ToList();

        /// <summary>Telemetry is flushed on its own thread, so this waits a little for it.</summary>
        public static List<JObject> TelemetrySince(int since)
        {
            for (var i = 0; i < 50 && PostsTo("/v2/track", since).Count == 0; i++)
                Thread.Sleep(100);
            return PostsTo("/v2/track", since);
        }

        /// <summary>Lays out an entry of the repository stand-in by hand and returns its folder.</summary>
        public static string Entry(string path, object entry)
        {
            var folder = Path.Combine(Root, path);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "entry.json"), JsonConvert.SerializeObject(entry));
            return folder;
        }

        public static JObject ReadEntry(string path) => JObject.Parse(File.ReadAllText(Path.Combine(Root, path, "entry.json")));

        public static void Templates(object templates) =>
            File.WriteAllText(Path.Combine(Root, "templates.json"), JsonConvert.SerializeObject(templates));
    }
}
