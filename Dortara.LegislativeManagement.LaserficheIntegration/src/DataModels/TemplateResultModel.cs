/*
 * Pairs a name with a list of field strings.
 */
using System.Collections.Generic;

namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class TemplateResultModel
    {
        public string Name { get; set; }

        /// <summary>
        /// Null unless assigned.
        /// </summary>
        public List<string> Fields { get; set; }
    }
}
