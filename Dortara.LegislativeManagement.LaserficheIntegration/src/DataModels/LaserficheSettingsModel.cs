/*
 * Mutable settings holder for Laserfiche login credentials and domain, publish path, template,
 * error email, attachment settings, container, server and repository names, and a flag for
 * temporary files.
 */
namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class LaserficheSettingsModel
    {
        public string LoginLaserfiche { get; set; }
        public string PasswordLaserfiche { get; set; }
        public string PublishPathLaserfiche { get; set; }
        public string TemplateLaserfiche { get; set; }
        public string IntegrationEmailErrorLaserfiche { get; set; }
        public string AttachmentSettingsLaserfiche { get; set; }
        public string DomainForLaserficheLogin { get; set; }

        public string CustomerContainerName { get; set; }

        public string CustomerServerLaserfiche { get; set; }

        public string CustomerRepositoryLaserfiche { get; set; }
        /// <summary>
        /// Defaults to false, so temporary files are kept unless this is set to true.
        /// </summary>
        public bool DeleteTempFiles { get; set; }
    }
}
