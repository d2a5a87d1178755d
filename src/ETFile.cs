/*
 * Holds one file entry: its path, a thumbnail string and a flag to skip it.
 */
using System.Windows;
using System.Management;

namespace PELSARA.EncryptionTool
{
    public class ETFile
    {
        public string ETFilePath { get; set; } = string.Empty;
        public string ETFileThumbnail { get; set; } = string.Empty;
        public bool ETFileIgnore { get; set; } = false;
    }
}
