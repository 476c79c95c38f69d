/*
 * Checks a remote source for a newer app version, downloads the installer into an Update folder
 * beside the executable and launches it. GetLatestVersion, or its async form that first runs an
 * online subscription check, fills the link, file name and md5 fields. DownloadUpdateAsync and
 * InstallUpdate read those fields later, so the lookup has to run before them on the same
 * instance. Until then the fields are empty and the download is skipped. InstallUpdate hands the
 * file to UpdateSecurity before starting it.
 */
using System;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Utils;

namespace Services.AppUpdate
{
    public class AppUpdateEngine : IAppUpdateEngine
    {
        private readonly ILog _logger;
        /// <summary>
        /// Set by GetLatestVersion and emptied there when the link is not https; an empty link
        /// makes DownloadUpdateAsync skip the transfer.
        /// </summary>
        string updateURL = "";
        /// <summary>
        /// Name of the installer within the Update folder; GetUpdateFilePath refuses names that
        /// resolve anywhere else.
        /// </summary>
        string updateFileName = "";
        string strVersion = "";
        /// <summary>
        /// Expected hash of the installer, passed to UpdateSecurity.Check in InstallUpdate.
        /// </summary>
        string updateMd5 = "";
        public AppUpdateEngine(Services.Interfaces.ILog logger)
        {
            this._logger = logger;
        }

        public Version CurrentVersion
        {
            get
            {
                // A new VersionUtils is built on every read of this property.
                Services.Utils.VersionUtils vU = new Services.Utils.VersionUtils(_logger);
                return vU.getCurrentVersion();
            }
        }

        public Version GetLatestVersion()
        {
            strVersion = "";
            
            int major = 1;
            int minor = 0;
            int micro = 0;
            int subMicro = 0;
            Version v = new Version(major, minor, micro, subMicro);
            
            Utils.HttpRequestUtils hU = new Utils.HttpRequestUtils();
            if (hU.CheckForUpdates())
            {
                strVersion = hU.getUpdatePackageRemoteVersion();
                Services.Utils.VersionUtils vU = new Services.Utils.VersionUtils(_logger);
                v = vU.StringToVersion(strVersion);
                updateURL = hU.getUpdatePackageDownloadLink();
                updateFileName = hU.getUpdatePackageFileName();
                updateMd5 = hU.getUpdatePackageMd5();
                // Only an https link is downloaded.
                if (!UpdateSecurity.IsHttps(updateURL))
                {
                    updateURL = "";
                }
            }
            return v;
        }

        public async Task<Version> GetLatestVersionAsync()
        {
            return await Task.Run(() =>
            {
                // do an online check to see if the merchant registration has been revoked
                Utils.SubscriptionUtils subUtils = new Utils.SubscriptionUtils();
                // Runs on a thread-pool thread through Task.Run; statuses other than the four
                // handled below leave the stored subscription untouched.
                RegistrationResponseTypes status = subUtils.DoOnlineCheck();
                if (status == RegistrationResponseTypes.CODE_ALREADY_USED || status == RegistrationResponseTypes.INVALID_CODE)
                {
                    // anythings other than a VALID_CODE result we revoke the scan
                    subUtils.RemoveSubscriptionInfromation(false);
                }

                if (status == RegistrationResponseTypes.INTERNET_CONNECTION_NOT_AVAILABLE)
                {
                    // anythings other than a VALID_CODE result we revoke the scan
                    subUtils.RemoveSubscriptionInfromation(true);
                }

                if (status == RegistrationResponseTypes.VALID_CODE)
                {
                    subUtils.UpdateSubscriptionInfromation();
                }

                // The version lookup runs whatever the subscription status turned out to be.
                return GetLatestVersion();
            });
        }

        public async Task<bool> DownloadUpdateAsync(Action<double> onProgress)
        {
            System.Net.WebResponse resp = null;
            int ContentLength = 0;
            System.IO.FileStream fs = null;
            bool result = true;

            // Ensure update directory exists
            string updateDirectory = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update";
            if (!System.IO.Directory.Exists(updateDirectory))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update");
            }

            try
            {
                // With no link or no file name nothing is fetched, and the result stays true.
                if (updateFileName != "" && updateURL != "")
                {
                    // determine the file size first.
                    System.Net.WebRequest webRequest = System.Net.WebRequest.Create(updateURL);
                    webRequest.Method = "HEAD";
                    resp = webRequest.GetResponse();
                    // A missing or non-numeric Content-Length, or a size of zero, also ends
                    // without a download and with true.
                    if (int.TryParse(resp.Headers.Get("Content-Length"), out ContentLength)) // get the total file size so we can track progress
                    {
                        ContentLength.ToString();
                        resp.Close();
                        resp = null;
                        if (ContentLength > 0)
                        {
                            // Throws InvalidOperationException for a file name outside the Update
                            // folder, which the catch turns into false.
                            string filePath = GetUpdateFilePath();
                            webRequest = System.Net.WebRequest.Create(updateURL);
                            resp = webRequest.GetResponse(); //the handle to the file that will be downloaded.

                            System.IO.Stream stream = resp.GetResponseStream(); // mount file stream

                            // delete the file if it already exists
                            System.IO.File.Delete(filePath);

                            // create a fileStream
                            fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create);

                            byte[] read = new byte[1048576]; //chunk size = 1MB               
                            int nReadBytes = 0;
                            // The first chunk is read before the loop, so each progress report
                            // counts one chunk ahead of what has been written: with full 1 MB
                            // reads of a 3 MB file the reports are 2/3, 1 and 1.
                            int count = stream.Read(read, 0, read.Length);
                            nReadBytes += count;

                            while (count > 0) // read using chunks and write to file
                            {
                                fs.Write(read, 0, count);
                                count = stream.Read(read, 0, read.Length);
                                nReadBytes += count;

                                // show the progress outside.
                                onProgress.Invoke((double)nReadBytes / (double)ContentLength);

                                // Awaiting the 10 ms delay frees the calling thread between
                                // chunks.
                                await Task.Delay(TimeSpan.FromSeconds(0.01));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception inside the try is reported only as false.
                result = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
                if (resp != null)
                {
                    resp.Close();
                }

            }

            // Progress is reported as complete on every path, failed or not, so onProgress must be
            // non-null.
            onProgress.Invoke(1.0);
            await Task.Delay(TimeSpan.FromSeconds(0.5));

            return result;
        }

        public void InstallUpdate(bool startAfterInstall)
        {
            string installer = GetUpdateFilePath();
            // The installer runs only when its signature, publisher and md5 check out; a refused
            // one is deleted.
            if (UpdateSecurity.Check(installer, updateMd5) != null)
            {
                return;
            }
            // Process.Start returns once the installer is launched; this method does not wait for
            // it to finish.
            if (startAfterInstall)
            {
                System.Diagnostics.Process.Start(installer);
            }
            else
            {
                System.Diagnostics.Process.Start(installer,"/start=false");
            }
        }

        private string GetUpdateFilePath()
        {
            // The trailing separator keeps a sibling folder such as UpdateX from passing the
            // prefix test below.
            string updateDirectory = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update") + System.IO.Path.DirectorySeparatorChar;
            string filePath = System.IO.Path.GetFullPath(updateDirectory + updateFileName);
            // Rejects names that climb out, e.g. "..\\setup.exe" resolving into the executable's
            // own folder. It also rejects an empty name, whose full path equals the folder itself.
            if (!filePath.StartsWith(updateDirectory, StringComparison.OrdinalIgnoreCase) || filePath.Length == updateDirectory.Length)
            {
                throw new InvalidOperationException("The update file name does not refer to a file in the update folder.");
            }
            return filePath;
        }
    }
}
