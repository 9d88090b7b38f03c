/*
 * Directory-style entry with a numeric Id, name, path, folder-or-file kind, and a parent id kept
 * as a string.
 */
namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    /// <summary>
    /// Values start at 1, so default(TypeEntry), which is 0, matches neither Folder nor File.
    /// </summary>
    public enum TypeEntry
    {
        Folder = 1,
        File = 2
    }

    public class FileResultModel
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public string Path { get; set; }

        public TypeEntry TypeEntry { get; set; }

        public string ParentId { get; set; }
    }
}
