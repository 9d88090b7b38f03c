// Stand-in for the repository SDK, written from the calls in LaserficheLogic.cs; it keeps a
// repository as a folder tree on disk: a document holds "edoc" or "page1.jpg", "page2.jpg", ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IOPath = System.IO.Path;

namespace Laserfiche.RepositoryAccess
{
    /// <summary>
    /// Imitates the repository SDK's entry, folder, document and template classes over a directory
    /// tree on disk rather than a connection to a repository server. Each entry is a directory that
    /// Store finds by rescanning the tree on every lookup by id or path, and templates are reread
    /// from templates.json on each call. A document's content is an "edoc" file or page image files
    /// in its directory. The volume name passed to Document.Create is ignored.
    /// </summary>
    public enum EntryType { Folder, Document, Shortcut, ElectronicDocument, Link }

    public enum EntryNameOption { None, AutoRename }

    public enum FieldType { String, Number, Date, Time, DateTime }

    public enum EntryTypeFilter { Folders, Documents, Both }

    /// <summary>In the order of a listing row's values.</summary>
    public enum SystemColumn { Name, EntryId, EntryType, PathName, ParentId }

    /// <summary>Field values by name; date and time fields hold DateTime values.</summary>
    public class FieldValueCollection : Dictionary<string, object>
    {
        public FieldValueCollection() { }
        internal FieldValueCollection(IDictionary<string, object> values) : base(values) { }
    }

    public static class Entry
    {
        public static EntryInfo GetEntryInfo(int id, Session session) => EntryInfo.For(session, Store.ById(session, id));
    }

    public static class Folder
    {
        public static FolderInfo GetFolderInfo(string path, Session session) =>
            EntryInfo.For(session, Store.ByDir(session, Store.Resolve(session, path))) as FolderInfo ?? throw new IOException($"'{path}' is not a folder.");
    }

    public static class Document
    {
        /// <summary>Creates an empty document and returns its id; the tree has no volumes.</summary>
        public static int Create(string path, string volumeName, EntryNameOption option, Session session) =>
            Store.Create(session, path, option, EntryType.Document).Id;

        public static DocumentInfo GetDocumentInfo(int id, Session session) =>
            Entry.GetEntryInfo(id, session) as DocumentInfo ?? throw new IOException($"Entry {id} is not a document.");
    }

    public class EntryInfo
    {
        internal Session Session;
        internal EntryData Data;

        internal EntryInfo(Session session, EntryData data)
        {
            Session = session;
            Data = data;
        }

        internal static EntryInfo For(Session session, EntryData data) =>
            data.Type == EntryType.Folder ? new FolderInfo(session, data)
            : data.Type == EntryType.Shortcut ? new ShortcutInfo(session, data)
            : (EntryInfo)new DocumentInfo(session, data);

        public int Id => Data.Id;
        public string Name => IOPath.GetFileName(Data.Dir);
        public string Path => Store.WinPath(Session, Data.Dir);
        public EntryType EntryType => Data.Type;
        public int ParentId => Data.Dir == Session.Root ? 0 : Store.ByDir(Session, IOPath.GetDirectoryName(Data.Dir)).Id;

        public void SetTemplate(string templateName)
        {
            Store.TemplateFields(Session, templateName);
            Data.Template = templateName;
        }

        public void Save() => Store.Write(Data);

        public FieldValueCollection GetFieldValues() => new FieldValueCollection(Data.Fields ?? new FieldValueCollection());

        /// <summary>Each value must name a field of the entry's template; date and time fields take a DateTime.</summary>
        public void SetFieldValues(FieldValueCollection values)
        {
            var fields = Store.TemplateFields(Session, Data.Template);
            foreach (var value in values)
            {
                if (!fields.TryGetValue(value.Key, out var type))
                    throw new ArgumentException($"Field '{value.Key}' is not in template '{Data.Template}'.");
                if ((type == FieldType.Date || type == FieldType.Time || type == FieldType.DateTime) && value.Value != null && !(value.Value is DateTime))
                    throw new ArgumentException($"Field '{value.Key}' takes a DateTime value.");
            }
            Data.Fields = new FieldValueCollection(values);
        }
    }

    public class FolderInfo : EntryInfo
    {
        public FolderInfo(Session session) : base(session, null) { }
        internal FolderInfo(Session session, EntryData data) : base(session, data) { }

        public void Create(string path, EntryNameOption option) => Data = Store.Create(Session, path, option, EntryType.Folder);

        /// <summary>The folder's children of the filter's types, by name, at most maxRows.</summary>
        public FolderListing OpenFolderListing(EntryListingSettings settings, int maxRows) => new FolderListing(Session, Id, settings.Columns,
            Store.Scan(Session)
                .Where(e => IOPath.GetDirectoryName(e.Dir) == Data.Dir && (settings.EntryFilter == EntryTypeFilter.Both || (e.Type == EntryType.Folder) == (settings.EntryFilter == EntryTypeFilter.Folders)))
                .OrderBy(e => IOPath.GetFileName(e.Dir), StringComparer.OrdinalIgnoreCase)
                .Take(maxRows));
    }

    public class ShortcutInfo : EntryInfo
    {
        internal ShortcutInfo(Session session, EntryData data) : base(session, data) { }

        public int TargetId => Data.TargetId ?? 0;
    }

    public class PageInfo
    {
        public int PageNumber { get; internal set; }
        internal string ImagePath { get; set; }
    }

    public class DocumentInfo : EntryInfo
    {
        internal DocumentInfo(Session session, EntryData data) : base(session, data) { }

        internal string EdocPath => IOPath.Combine(Data.Dir, "edoc");
        public bool IsElectronicDocument => File.Exists(EdocPath);
        public string Extension => Data.Extension;

        /// <summary>The page images "page&lt;n&gt;.*", by page number.</summary>
        public IEnumerable<PageInfo> AllPages => Directory.GetFiles(Data.Dir, "page*.*")
            .Select(f => new PageInfo { PageNumber = int.TryParse(IOPath.GetFileNameWithoutExtension(f).Substring(4), out var n) ? n : 0, ImagePath = f })
            .Where(p => p.PageNumber > 0)
            .OrderBy(p => p.PageNumber)
            .ToList();

        public PageInfo GetPageInfo(int pageNumber) =>
            AllPages.FirstOrDefault(p => p.PageNumber == pageNumber) ?? throw new ArgumentOutOfRangeException(nameof(pageNumber));
    }

    public class EntryListingSettings
    {
        internal readonly List<SystemColumn> Columns = new List<SystemColumn>();

        public EntryTypeFilter EntryFilter { get; set; } = EntryTypeFilter.Both;

        public void AddColumn(SystemColumn column) => Columns.Add(column);
    }

    /// <summary>Rows numbered from 1, holding the columns added to the settings.</summary>
    public class FolderListing : IDisposable
    {
        private readonly List<string[]> _rows = new List<string[]>();
        private readonly List<SystemColumn> _columns;

        internal FolderListing(Session session, int parentId, List<SystemColumn> columns, IEnumerable<EntryData> entries)
        {
            _columns = columns;
            foreach (var entry in entries)
                _rows.Add(new[] { IOPath.GetFileName(entry.Dir), entry.Id.ToString(), entry.Type.ToString(), Store.WinPath(session, entry.Dir), parentId.ToString() });
        }

        public int RowsCount => _rows.Count;

        /// <summary>Null for a column not added to the settings.</summary>
        public string GetDatumAsString(int row, SystemColumn column) => _columns.Contains(column) ? _rows[row - 1][(int)column] : null;

        public void Dispose() => _rows.Clear();
    }

    public class TemplateFieldInfo
    {
        public string Name { get; internal set; }
        public FieldType FieldType { get; internal set; }
    }

    public class TemplateInfo
    {
        public string Name { get; internal set; }
        public List<TemplateFieldInfo> Fields { get; internal set; }

        internal static TemplateInfo From(string name, Dictionary<string, FieldType> fields) => new TemplateInfo
        {
            Name = name,
            Fields = fields.Select(f => new TemplateFieldInfo { Name = f.Key, FieldType = f.Value }).ToList()
        };
    }

    public static class Template
    {
        public static TemplateInfo GetInfo(string name, Session session) => TemplateInfo.From(name, Store.TemplateFields(session, name));
    }
}

namespace Laserfiche.RepositoryAccess.Linq
{
    public class RepositoryContext
    {
        private readonly Session _session;

        public RepositoryContext(Session session) => _session = session;

        public IEnumerable<TemplateInfo> Templates => Store.Templates(_session).Select(t => TemplateInfo.From(t.Key, t.Value)).ToList();
    }
}
