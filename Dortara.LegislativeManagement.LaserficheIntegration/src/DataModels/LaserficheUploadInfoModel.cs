/*
 * Mutable data holder for one upload: file name, Azure path, entity id, user details, document
 * ids, an upload type, extra info, hub and connection id.
 */
using System.Collections.Generic;

namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class LaserficheUploadInfoModel
    {
        public string Filename { get; set; }

        public string AzurePath { get; set; }

        public int EntityId { get; set; }

        public string UserId { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public List<int> LaserficheDocuments { get; set; }

        /// <summary>
        /// A plain int; no named values for it are defined in this type.
        /// </summary>
        public int FileUploadType { get; set; }

        public string AdditionalInfo { get; set; }

        public string Hub { get; set; }

        public string ConnectionId { get; set; }
    }
}
