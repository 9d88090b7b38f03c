/*
 * Mutable data holder with the same meeting, path and template fields as CompiledDocumentModel. It
 * adds a user id, template name/value pairs, and connection and hub strings, and has no publish
 * status.
 */
using System;
using System.Collections.Generic;

namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class LaserficheCompileInfoModel
    {
        public int MeetingId { get; set; }
        public DateTime MeetingDate { get; set; }
        public string MeetingType { get; set; }
        public string Committee { get; set; }
        public string MeetingTitle { get; set; }
        public string FilePdfAzurePath { get; set; }
        public string LaserfichePath { get; set; }
        public string Template { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns a list.
        /// </summary>
        public List<LaserficheTemplateFieldsModel> TemplateFields { get; set; }
        public string ConnectionId { get; set; }
        public string Hub { get; set; }
    }
}
