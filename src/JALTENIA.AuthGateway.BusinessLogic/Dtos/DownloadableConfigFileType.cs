/*
 * Names the two kinds of configuration file that can be offered for download.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Dtos
{
    public enum DownloadableConfigFileType
    {
        ProjectConfig,
        JsonTemplate,
    }
}
