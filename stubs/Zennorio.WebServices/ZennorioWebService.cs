// Stand-in for the maker's web services (error reports, project upload): these are servers that
// are not rebuilt. The stand-in keeps what it is sent in a local folder, one file for each item.
using System;
using System.IO;

namespace Zennorio.WebServices
{
    public static class ZennorioWebService
    {
        private static readonly string ReceivedDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZennorioWebService");

        public static void SendErrorReport(string reportName, string reportText)
        {
            var dirPath = Path.Combine(ReceivedDirPath, "reports");
            Directory.CreateDirectory(dirPath);
            File.WriteAllText(Path.Combine(dirPath, Path.GetFileName(reportName)), reportText);
        }

        public static void UploadProject(string fileName, byte[] content)
        {
            var dirPath = Path.Combine(ReceivedDirPath, "uploads");
            Directory.CreateDirectory(dirPath);
            File.WriteAllBytes(Path.Combine(dirPath, Path.GetFileName(fileName)), content);
        }
    }
}
