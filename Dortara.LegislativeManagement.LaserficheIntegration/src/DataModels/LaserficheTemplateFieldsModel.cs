/*
 * One template field as a name and value string pair.
 */
namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class LaserficheTemplateFieldsModel
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
