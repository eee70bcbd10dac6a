/*
 * Public form of a service key, exposing only the key string.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Public
{
    public class PublicServiceKeyDto
    {
        public string Key { get; set; }
    }
}
