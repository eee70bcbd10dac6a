/*
 * Describes one downloadable config file by its type, GUID and file name.
 */
using System;

namespace JALTENIA.AuthGateway.BusinessLogic.Dtos
{
    public class DownloadableConfigFileEntry
    {
        public DownloadableConfigFileType EntryType { get; set; }
        public Guid FileGuid { get; set; }
        public string FileName { get; set; }
    }
}
