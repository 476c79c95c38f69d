/*
 * Runs one update cycle. GetLatestVersion, or its async wrapper that first applies an online
 * subscription check, fetches the offer and records the force flag, validity, link, file name and
 * md5 in fields, dropping a non-https link or an unsafe file name. Decide weighs that offer
 * against the installed version, DownloadUpdateAsync saves the linked file into the update folder,
 * and TryInstallUpdate verifies it through UpdateSecurity before starting it. These calls share
 * the fields, so a check must come before download or install, and each new check replaces the
 * previous offer.
 */
using Services.Definitions;
using Services.Interfaces;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Services.AppUpdate
{
  /// <summary>
  /// Checks for, downloads and installs application updates.
  /// </summary>
  public class AppUpdateEngine : IAppUpdateEngine
  {
    readonly ILog _logger;
    /// <summary>
    /// Raw version text of the last answer; it is reset to empty at the start of every check.
    /// </summary>
    private string strVersion = "";

    // Everything the update offer yields is untrusted data; the installer is only
    // started after UpdateSecurity has checked its signature, publisher and md5.
    private string updateURL = "";
    private string updateFileName = "";
    /// <summary>
    /// Expected checksum from the offer; when it is empty or whitespace, the install check skips
    /// the md5 comparison.
    /// </summary>
    private string updateMd5 = "";
    
    public AppUpdateEngine(ILog logger)
      => this._logger = logger;

    #region Properties

    public Version CurrentVersion
    {
      get
      {
        VersionUtils versionUtils = new VersionUtils(this._logger);
        return versionUtils.getCurrentVersion();
      }
    }

    #endregion //Properties

    public System.Version GetLatestVersion()
    {
      strVersion = "";
      Version latestVersion = new Version(1, 0, 0, 0);
      HttpRequestUtils httpUtils = new HttpRequestUtils();
      bool checkFailed = !httpUtils.CheckForUpdates();
      // Cleared first, so a retry never acts on the last cycle's flags. A body that
      // isn't a parsable version is no valid answer.
      OfferedForceUpdate = false;
      ValidAnswer = false;
      if (!checkFailed)
      {
        strVersion = httpUtils.getUpdatePackageRemoteVersion();
        OfferedForceUpdate = httpUtils.getUpdatePackageForceUpdate();
        ValidAnswer = httpUtils.hasFreshUpdateAnswer()
          && UpdateDecision.ParseOfferedVersion(strVersion) != null;

        VersionUtils versionUtils = new VersionUtils(this._logger);
        latestVersion = versionUtils.StringToVersion(strVersion);
        this.updateURL = httpUtils.getUpdatePackageDownloadLink();
        this.updateFileName = httpUtils.getUpdatePackageFileName();
        this.updateMd5 = httpUtils.getUpdatePackageMd5();
        // A package link must be https, or stay under the developer override base that
        // EndedOnAllowedUpdateHost allows; refuse to offer it otherwise.
        string overrideBase = DevOverrides.ServerBase;
        if (!UpdateSecurity.IsHttps(this.updateURL)
          && !(overrideBase != null && this.updateURL.StartsWith(overrideBase + "/", StringComparison.OrdinalIgnoreCase)))
        {
          this._logger?.Error("[AppUpdateEngine] update link is not https, ignored: " + this.updateURL);
          // Clearing both fields stops the later steps: DownloadUpdateAsync needs both to be
          // non-empty and TryInstallUpdate needs a file name.
          this.updateURL = "";
          this.updateFileName = "";
        }
        // The file name feeds Process.Start - never let it escape the update folder.
        if (!String.IsNullOrEmpty(this.updateFileName)
          && (this.updateFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
              || this.updateFileName.Contains("..")
              || !this.updateFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
        {
          this._logger?.Error("[AppUpdateEngine] bad update file name, ignored: " + this.updateFileName);
          // For example "..\setup.exe" fails on the path separator and the "..", and "setup.msi"
          // fails the .exe test; either way the offer is dropped as if no link had come.
          this.updateURL = "";
          this.updateFileName = "";
        }
      }
      return latestVersion;
    }


    /// <summary>
    /// Whether the last update check marked the offered release as a forced update.
    /// </summary>
    public bool OfferedForceUpdate { get; private set; } = false;

    /// <summary>
    /// Whether the last check got a fresh answer with a parsable version.
    /// </summary>
    public bool ValidAnswer { get; private set; } = false;

    /// <summary>
    /// Decides how to handle the offered update and logs the decision.
    /// </summary>
    public UpdateAction Decide(Version offered, bool silentPath)
    {
      Version installed = this.CurrentVersion;
      // The rules live in UpdateDecision.Decide; this wrapper only supplies the installed version
      // and the flags stored by the last check, so calling it before any check passes ValidAnswer
      // false and yields None.
      UpdateAction action = UpdateDecision.Decide(installed, offered, this.OfferedForceUpdate, silentPath, this.ValidAnswer);
      UpdateDecision.Log(this._logger, UpdateDecision.Describe(installed, offered, this.OfferedForceUpdate,
        silentPath, this.ValidAnswer, action));
      return action;
    }

    public async Task<System.Version> GetLatestVersionAsync()
    {
      return await Task.Run(() =>
      {
        // Both the subscription check and the version request run on a pool thread, the
        // subscription result being applied first.
        SubscriptionUtils su = new SubscriptionUtils();
        Services.Definitions.RegistrationResponseTypes answer = su.DoOnlineCheck();
        su.ApplyBackgroundOnlineCheckResult(answer);
        return GetLatestVersion();
      });
    }

    public async Task<bool> DownloadUpdateAsync(Action<double> onProgress)
    {
      WebResponse resp = null;
      int ContentLength = 0;
      FileStream fs = null;
      bool result = true;

      if (!Directory.Exists(FileUtils.GetUpdateFolder()))
      {
        Directory.CreateDirectory(FileUtils.GetUpdateFolder());
      }

      try
      {
        if (updateFileName != "" && updateURL != "")
        {
          // A HEAD request learns the size first; when Content-Length is missing, unparsable or
          // zero, no body is fetched and result stays true.
          WebRequest req = WebRequest.Create(updateURL);
          req.Method = "HEAD";
          resp = req.GetResponse();
          if (int.TryParse(resp.Headers.Get("Content-Length"), out ContentLength))
          {
            resp.Close();
            resp = null;

            if (ContentLength > 0)
            {
              string updateFile = this.updateFileName;
              req = WebRequest.Create(this.updateURL);
              resp = req.GetResponse();
              // The redirect check comes before any byte is read or any file is touched, so a
              // download that ended off https throws into the catch and returns false.
              if (!UpdateSecurity.EndedOnAllowedUpdateHost(resp))
                throw new System.Security.SecurityException("the update download was redirected off the update host");
              Stream s = resp.GetResponseStream();

              File.Delete(FileUtils.GetUpdateFolder() + Path.DirectorySeparatorChar + updateFile);

              fs = new FileStream(FileUtils.GetUpdateFolder() + Path.DirectorySeparatorChar + updateFile, FileMode.Create);

              // A 1 MiB buffer; each chunk reports nReadBytes / ContentLength, for example
              // 3,145,728 bytes of a 6,291,456-byte file reports 0.5.
              byte[] read = new byte[1048576];
              int nReadBytes = 0;
              int count = s.Read(read, 0, read.Length);
              nReadBytes += count;
              while (count > 0)
              {
                fs.Write(read, 0, count);
                count = s.Read(read, 0, read.Length);
                nReadBytes += count;
                onProgress.Invoke((double)nReadBytes / ContentLength);
                await Task.Delay(TimeSpan.FromSeconds(0.01));
              }
            }
          }
        }
        result = true;
      }
      catch (Exception)
      {
        // Any network, file or security exception ends here as false; a partly written file stays
        // on disk until a failed install check deletes it.
        result = false;
      }
      finally
      {
        fs?.Close();
        resp?.Close();
      }

      // Progress is set to 1 on success and on a caught failure alike.
      onProgress.Invoke(1);
      await Task.Delay(TimeSpan.FromSeconds(0.5));

      return result;
    }

    public void InstallUpdate(bool startAfterInstall)
      => this.TryInstallUpdate(startAfterInstall);

    /// <summary>
    /// Verifies the downloaded installer and starts it; a refused installer is not run.
    /// Returns whether anything ran.
    /// </summary>
    public bool TryInstallUpdate(bool startAfterInstall)
    {
      if (string.IsNullOrEmpty(this.updateFileName))
        return false; // GetLatestVersion refused the link/name - nothing downloaded

      string path = FileUtils.GetUpdateFolder() + Path.DirectorySeparatorChar + this.updateFileName;
      // Check returns null only when the file exists, its signature verifies, the signer is an
      // accepted publisher and, if an md5 was offered, the hash matches; any refusal has already
      // deleted the file.
      string reason = UpdateSecurity.Check(path, this.updateMd5);
      if (reason != null)
      {
        this._logger?.Error("[AppUpdateEngine] update refused (" + reason + "): " + this.updateFileName);
        // Telemetry errors are swallowed, so reporting cannot turn a refusal into an exception.
        try
        {
          Telemetry.Event("update_refused", reason, new Dictionary<string, string>
          {
            { "file", this.updateFileName }
          }, null);
        }
        catch (Exception) { }
        return false;
      }

      // With startAfterInstall false the installer gets the "/start=false" argument; with true it
      // starts with no arguments.
      if (startAfterInstall)
        System.Diagnostics.Process.Start(path);
      else
        System.Diagnostics.Process.Start(path, "/start=false");
      return true;
    }
  }
}
