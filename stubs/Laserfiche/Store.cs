// Stand-in for the repository SDK, written from the calls in LaserficheLogic.cs; it keeps a
// repository as a folder tree on disk: each entry a directory, with its entry.json.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Laserfiche.RepositoryAccess
{
    /// <summary>The content of an entry's entry.json.</summary>
    internal class EntryData
    {
        public int Id { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public EntryType Type { get; set; }
        public string Extension { get; set; }
        public string MimeType { get; set; }
        public string Template { get; set; }
        public FieldValueCollection Fields { get; set; }
        public int? TargetId { get; set; }
        [JsonIgnore]
        public string Dir { get; set; }
    }

    internal static class Store
    {
        private static readonly char Sep = Path.DirectorySeparatorChar;

        /// <summary>Every entry, root first; a directory without entry.json is a folder, and one without an id gets the next (the root 1).</summary>
        internal static List<EntryData> Scan(Session session)
        {
            var root = session.Root;
            var all = new List<EntryData>();
            var fresh = new List<EntryData>();
            foreach (var dir in new[] { root }.Concat(Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal)))
            {
                var file = Path.Combine(dir, "entry.json");
                var entry = File.Exists(file) ? JsonConvert.DeserializeObject<EntryData>(File.ReadAllText(file)) : new EntryData { Type = EntryType.Folder };
                entry.Dir = dir;
                (entry.Id == 0 ? fresh : all).Add(entry);
            }
            foreach (var entry in fresh)
            {
                entry.Id = entry.Dir == root ? 1 : NextId(all);
                all.Add(entry);
                Write(entry);
            }
            return all;
        }

        private static int NextId(List<EntryData> all) => Math.Max(1, all.Select(e => e.Id).DefaultIfEmpty().Max()) + 1;

        internal static void Write(EntryData entry) => File.WriteAllText(Path.Combine(entry.Dir, "entry.json"),
            JsonConvert.SerializeObject(entry, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

        /// <summary>Directory of a Windows-style repository path such as "\Meetings\2024\".</summary>
        internal static string Resolve(Session session, string path) =>
            Path.Combine(new[] { session.Root }.Concat((path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());

        internal static string WinPath(Session session, string dir) => "\\" + dir.Substring(session.Root.Length).Trim(Sep).Replace(Sep, '\\');

        internal static EntryData ById(Session session, int id) =>
            Scan(session).FirstOrDefault(e => e.Id == id) ?? throw new EntryNotFoundException($"id {id}");

        internal static EntryData ByDir(Session session, string dir) =>
            Scan(session).FirstOrDefault(e => e.Dir == dir) ?? throw new EntryNotFoundException(WinPath(session, dir));

        /// <summary>Creates an entry in an existing folder; AutoRename picks "name (2)" and so on for a taken name.</summary>
        internal static EntryData Create(Session session, string path, EntryNameOption option, EntryType type)
        {
            var dir = Resolve(session, path);
            var parent = Path.GetDirectoryName(dir);
            var name = Path.GetFileName(dir);
            ByDir(session, parent);
            for (var n = 2; Directory.Exists(dir); n++)
            {
                if (option != EntryNameOption.AutoRename)
                    throw new IOException($"An entry named '{WinPath(session, dir)}' already exists.");
                dir = Path.Combine(parent, $"{name} ({n})");
            }

            var entry = new EntryData { Id = NextId(Scan(session)), Type = type, Dir = dir };
            Directory.CreateDirectory(dir);
            Write(entry);
            return entry;
        }

        /// <summary>templates.json in the root: {"Template": {"Field": "String" | "Number" | "Date" | "Time" | "DateTime"}}.</summary>
        internal static Dictionary<string, Dictionary<string, FieldType>> Templates(Session session)
        {
            var file = Path.Combine(session.Root, "templates.json");
            return File.Exists(file)
                ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, FieldType>>>(File.ReadAllText(file))
                : new Dictionary<string, Dictionary<string, FieldType>>();
        }

        internal static Dictionary<string, FieldType> TemplateFields(Session session, string name) =>
            Templates(session).TryGetValue(name ?? "", out var fields) ? fields : throw new ArgumentException($"Template '{name}' does not exist.");
    }
}
