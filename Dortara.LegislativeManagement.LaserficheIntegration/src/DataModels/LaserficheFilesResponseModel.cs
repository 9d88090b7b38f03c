/*
 * Holds a list of file entries with user, connection, hub and document name strings.
 */
using System.Collections.Generic;

namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class LaserficheFilesResponseModel
    {
        /// <summary>
        /// Null unless assigned.
        /// </summary>
        public List<FileResultModel> Documents { get; set; }

        public string UserId { get; set; }

        public string ConnectionId { get; set; }
        public string Hub { get; set; }
        /// <summary>
        /// Nullable, so it has three states: null (unset), true and false.
        /// </summary>
        public bool? Complete { get; set; }

        public string DocumentName { get; set; }
    }
}
