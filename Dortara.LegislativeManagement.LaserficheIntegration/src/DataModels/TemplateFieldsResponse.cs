/*
 * Collects template results together with a user id and connection id.
 */
using System.Collections.Generic;

namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class TemplateFieldsResponse
    {
        /// <summary>
        /// Starts as an empty list, so callers can Add without a null check.
        /// </summary>
        public List<TemplateResultModel> Fields { get; set; } = new List<TemplateResultModel>();
        public string UserId { get; set; }

        public string ConnectionId { get; set; }
    }
}
