/*
 * Plain HTTP requests of the library: the advanced tools report upload, and the update check.
 * CheckForUpdates fetches updates.ini from the update hosts that UpdateSecurity lists (built on
 * the bases of Constants, so DevOverrides.ServerBase points them at this machine), primary first,
 * into the update folder of FileUtils, where the engine downloads the package and UpdateNotice
 * reads the what's-new points. The offer is read from its [File01] section: Version, Filename,
 * Source (the folder of the package), Released, Force_Update and MD5. When no host sends a file the
 * copy left by an earlier check is read, and hasFreshUpdateAnswer tells the two apart.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using System.Text;
using Services.AppUpdate;
using Services.Utils;

namespace Services
{
    public class HttpRequestUtils
    {
        private string _remoteVersion = "";
        private string _remoteFileName = "";
        private string _remoteDownloadLink = "";
        private string _remoteVersionDate = "";
        private string _remoteForceUpdate = "";
        private string _remoteMd5 = "";
        private bool _freshAnswer = false;

        public HttpRequestUtils()
        {
        }

        public string sendAdvancedToolsReport(string host , string script , string email , string comments , string text, string remotefilename)
        {
            string result = "";
            try
            {

                string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(host + script);
                webrequest.ContentType = "multipart/form-data";
                webrequest.Method = "POST";
                webrequest.KeepAlive = true;

                string strFormData = "";
                strFormData += "--" + boundary + "\r\n";
                strFormData = strFormData + "Content-Disposition: form-data; name=\"email\"\r\n\r\n";
                strFormData = strFormData + email + "\r\n";
                strFormData += "--" + boundary + "\r\n";
                strFormData = strFormData + "Content-Disposition: form-data; name=\"comments\"\r\n\r\n";
                strFormData = strFormData + comments + "\r\n";
                strFormData += "--" + boundary + "\r\n";
                strFormData = strFormData + "Content-Disposition: form-data; name=\"data\"; filename=\"" + remotefilename + "\"";
                strFormData = strFormData + "\r\nContent-Type: application/octet-stream";
                strFormData = strFormData + "\r\n\r\n" + text + "\r\n";
                strFormData += "--" + boundary + "--\r\n";

                webrequest.UserAgent = "Report Sender";
                webrequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

                webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webrequest.KeepAlive = true;
                byte[] formItemBytes = System.Text.Encoding.UTF8.GetBytes(strFormData);
                webrequest.ContentLength = formItemBytes.Length;
                Stream requestStream = webrequest.GetRequestStream();
                requestStream.Write(formItemBytes, 0, formItemBytes.Length);
                requestStream.Close();

                HttpWebResponse httpWebResponse = (HttpWebResponse)webrequest.GetResponse();
                using (Stream responseStream = httpWebResponse.GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(responseStream))
                    {
                        StringBuilder outPut = new StringBuilder(streamReader.ReadToEnd());
                        httpWebResponse.Close();
                        result = outPut.ToString();
                    }
                }
                string stdes = httpWebResponse.StatusDescription;
            }
            catch (Exception )
            {
            }

            
            return result;
        }

        public bool CheckForUpdates()
        {
            bool result = true;
            WebResponse response = null;
            int iSize = 0;
            String SIZE = "";
            try
            {
                // Blank internal variable values
                _remoteVersion = "";
                _remoteFileName = "";
                _remoteDownloadLink = "";
                _remoteForceUpdate = "";
                _remoteMd5 = "";
                _freshAnswer = false;

                if (!Directory.Exists(FileUtils.GetUpdateFolder()))
                {
                    Directory.CreateDirectory(FileUtils.GetUpdateFolder());
                }
                String iniFile = FileUtils.GetUpdateFolder() + System.IO.Path.DirectorySeparatorChar + "updates.ini";

                // The next host is asked only when the one before fails; when the last one fails
                // too, the check fails.
                UpdateSecurity.EnableModernTls();
                string[] urls = UpdateSecurity.UpdateIniUrlsForThisInstall();
                bool fresh = false;
                for (int i = 0; i < urls.Length; i++)
                {
                    try
                    {
                        WebRequest request = WebRequest.Create(urls[i]);
                        request.Method = "HEAD";
                        response = request.GetResponse();

                        if (Int32.TryParse(response.Headers.Get("Content-Length"), out iSize))
                        {
                            SIZE = iSize.ToString();
                            Console.Out.WriteLine("Length: " + SIZE);
                            response.Close();

                            response = null;
                            if (iSize > 0)
                            {
                                request = WebRequest.Create(urls[i]);

                                response = request.GetResponse();
                                // Redirects are followed; the file is taken only from https or
                                // from the developer server.
                                if (!UpdateSecurity.EndedOnAllowedUpdateHost(response))
                                    throw new System.Security.SecurityException("updates.ini was redirected off the update host");

                                Stream stream = response.GetResponseStream();

                                // Written beside the old copy and moved over it when complete, so
                                // a broken transfer leaves the old copy as it was.
                                String partFile = iniFile + ".part";
                                System.IO.File.Delete(partFile);
                                using (FileStream fs = new FileStream(partFile, FileMode.Create))
                                {
                                    byte[] read = new byte[256];

                                    int total = 0;

                                    int count = stream.Read(read, 0, read.Length);
                                    total += count;
                                    while (count > 0)
                                    {
                                        fs.Write(read, 0, count);
                                        count = stream.Read(read, 0, read.Length);
                                        total += count;
                                    }
                                }
                                System.IO.File.Delete(iniFile);
                                System.IO.File.Move(partFile, iniFile);
                                fresh = true;
                            }
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        if (i == urls.Length - 1)
                            throw;
                    }
                    finally
                    {
                        if (response != null)
                        {
                            response.Close();
                            response = null;
                        }
                    }
                }

                if (!System.IO.File.Exists(iniFile)) return result;

                IniFile ini = new IniFile(iniFile);


                this._remoteVersion = ini.Read("Version", "File01");
                this._remoteFileName = ini.Read("Filename", "File01");
                this._remoteDownloadLink = ini.Read("Source", "File01") + "/" + this._remoteFileName;
                this._remoteForceUpdate = ini.Read("Force_Update", "File01");
                this._remoteMd5 = ini.Read("MD5", "File01");
                this._freshAnswer = fresh;

                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public void LoadLocalIniFile()
        {
             String iniFile = FileUtils.GetUpdateFolder() + System.IO.Path.DirectorySeparatorChar + "updates.ini";
             if (System.IO.File.Exists(iniFile))
             {
                    IniFile ini = new IniFile(iniFile);
                    
                    this._remoteVersion = ini.Read("Version", "File01");
                    this._remoteFileName = ini.Read("Filename", "File01");
                    this._remoteDownloadLink = ini.Read("Source", "File01") + "/" + this._remoteFileName;
                    this._remoteVersionDate = ini.Read("Released", "File01");
             }             
        }

        public string getUpdatePackageFileName()
        {
            return this._remoteFileName;
        }

        public String getUpdatePackageDownloadLink()
        {
            return this._remoteDownloadLink;
        }

        public string getUpdatePackageRemoteVersion()
        {
            return this._remoteVersion;
        }

        public string getUpdatePackageRemoteVersionDate()
        {
            return _remoteVersionDate;
        }

        /// <summary>
        /// Whether the last check marked the offer as forced (Force_Update=1).
        /// </summary>
        public bool getUpdatePackageForceUpdate()
        {
            return UpdateDecision.ParseForceUpdate(this._remoteForceUpdate);
        }

        /// <summary>
        /// The md5 of the package that the last check read, "" when updates.ini gave none.
        /// </summary>
        public string getUpdatePackageMd5()
        {
            return this._remoteMd5;
        }

        /// <summary>
        /// True when the last check read an updates.ini that a server sent in that check, false
        /// when it read the copy of an earlier check or failed.
        /// </summary>
        public bool hasFreshUpdateAnswer()
        {
            return this._freshAnswer;
        }

    }


}
