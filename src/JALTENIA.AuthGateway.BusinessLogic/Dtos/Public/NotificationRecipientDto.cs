/*
 * Describes a notification recipient by a display name plus one nullable id for each channel:
 * system, email, phone and instant messenger.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Public
{
    public class NotificationRecipientDto
    {
        public string DisplayName { get; set; }
        public string? SystemRecipientId { get; set; }
        public string? EmailRecipientId { get; set; }
        public string? PhoneRecipientId { get; set; }
        public string? InstantMessengerRecipientId { get; set; }
    }
}
