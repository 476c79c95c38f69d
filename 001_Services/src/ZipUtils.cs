/*
 * Zip archives of registry exports: unpacks an archive into a folder, where the backup service
 * imports the .reg files it holds.
 */
using System.IO.Compression;
using Services.Interfaces;

namespace Services
{
    public class ZipUtils
    {
        private readonly ILog _logger;

        public ZipUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Extracts every entry of the archive under the folder, keeping the entry paths. Errors
        /// (a damaged archive, an entry that is already there) are logged and reach the caller.
        /// </summary>
        public void UnZipFile(string zipFile, string targetFolder)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFile, targetFolder);
            }
            catch (System.Exception ex)
            {
                _logger?.Error("[UnZipFile] " + zipFile + ": " + ex.Message);
                throw;
            }
        }
    }
}
