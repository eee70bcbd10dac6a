namespace JALTENIA.AuthGateway.Database.Shared.Entities.UAC.Constants
{
    /// <summary>
    /// Names of permissions checked in code; each is stored as UacPermission.Name (at most 32
    /// characters).
    /// </summary>
    public static class Permissions
    {
        public const string DevClearDatabase      = "UAC.Dev.ClearDatabase";
        public const string ConfigRead            = "UAC.Config.Read";
        public const string ConfigUpdate          = "UAC.Config.Update";
        public const string ConfigDelete          = "UAC.Config.Delete";
        public const string ConfigDownload        = "UAC.Config.Download";
        public const string ConfigDownloadForeign = "UAC.Config.DownloadForeign";
        public const string ConfigCheck           = "UAC.Config.Check";
    }
}
