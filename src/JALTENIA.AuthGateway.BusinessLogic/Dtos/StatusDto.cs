/*
 * Simple status reply: a success flag that stays false unless set, plus a message.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Dtos
{
    public class StatusDto
    {
        public bool IsSuccess { get; set; } = false;
        public string Message { get; set; }
    }
}
