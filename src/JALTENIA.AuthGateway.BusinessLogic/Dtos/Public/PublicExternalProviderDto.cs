namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Public
{
    /// <summary>
    /// What a login page may show of an external provider; client id and secret stay out.
    /// </summary>
    public class PublicExternalProviderDto
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string? DisplayIconCss { get; set; }
    }
}
