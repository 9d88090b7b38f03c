/*
 * Carries a user id and connection id, nothing else.
 */
namespace Dortara.LegislativeManagement.LaserficheIntegration.DataModels
{
    public class LaserficheRequestFieldsModel
    {
        public string UserId { get; set; }
        public string ConnectionId { get; set; }
    }
}
