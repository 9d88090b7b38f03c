/*
 * Mutable data holder with no behavior that describes one meeting document: meeting id, date,
 * type, committee and title, plus PDF and Laserfiche paths, template, publish status and user.
 */
using System;

namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class CompiledDocumentModel
    {
        public int MeetingId { get; set; }
        public DateTime MeetingDate { get; set; }
        public string MeetingType { get; set; }
        public string Committee { get; set; }
        public string MeetingTitle { get; set; }
        public string FilePdfAzurePath { get; set; }
        public string LaserfichePath { get; set; }
        public string Template { get; set; }
        public string PublishStatus { get; set; }
        public string User { get; set; }
    }
}
