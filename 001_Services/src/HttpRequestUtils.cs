using System;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using System.Text;

namespace Services
{
    public class HttpRequestUtils
    {
        private string _remoteVersion = "";
        private string _remoteFileName = "";
        private string _remoteDownloadLink = "";
        private string _remoteVersionDate = "";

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

                WebRequest request = WebRequest.Create("http://registration.fennolin.com/fennolin/updates.ini");
                request.Method = "HEAD";
                response = request.GetResponse();

                if (!Directory.Exists  (System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update"))
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar +    "Update");
                }

                if (Int32.TryParse(response.Headers.Get("Content-Length"), out iSize))
                {
                    SIZE = iSize.ToString();
                    Console.Out.WriteLine("Length: " + SIZE);
                    response.Close();

                    response = null;
                    if (iSize > 0)
                    {
                        request = WebRequest.Create("http://registration.fennolin.com/fennolin/updates.ini");

                        response = request.GetResponse();

                        Stream stream = response.GetResponseStream();

                        System.IO.File.Delete(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update" + System.IO.Path.DirectorySeparatorChar + "updates.ini");
                        FileStream fs = new FileStream(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update" + System.IO.Path.DirectorySeparatorChar + "updates.ini", FileMode.Create);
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
                        fs.Close();

                        response.Close();
                    }
                }

                String iniFile = System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update" + System.IO.Path.DirectorySeparatorChar + "updates.ini";
                if (!System.IO.File.Exists(iniFile)) return result;

                IniFile ini = new IniFile(iniFile);


                this._remoteVersion = ini.Read("Version", "File01");
                this._remoteFileName = ini.Read("Filename", "File01");
                this._remoteDownloadLink = ini.Read("Source", "File01") + "/" + this._remoteFileName;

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
             String iniFile = System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + "Update" + System.IO.Path.DirectorySeparatorChar + "updates.ini";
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

    }


}
