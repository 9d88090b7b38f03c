/*
 * Carries a user id, path, first-load flag, connection id and hub.
 */
namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class LaserficheRequestFilesModel
    {
        public string UserId { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool FirstLoad { get; set; }

        public string ConnectionId { get; set; }
        public string Hub { get; set; }
    }
}
