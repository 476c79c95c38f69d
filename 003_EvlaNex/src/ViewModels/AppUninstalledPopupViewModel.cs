/*
 * Backs the popup shown after an app is uninstalled. The constructor reads a record of the removed
 * app and its leftover files from a "leftovers" file in the install folder, deletes that file, and
 * shuts the application down if any step fails. The Complete command then starts the main
 * application file in one of two ways: a clean run, when files are left, with the file list passed
 * through a data file and the name and version as quoted arguments, or a scan otherwise. After
 * starting it, this process ends. The other commands toggle the details view, store the
 * popup-enabled setting and open a help page in the browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Prism.Commands;
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Interfaces;
using Services.Models;
using Services.Interfaces.Antispyware;
using Services.Interfaces.Uninstaller;
using Services.Utils;
using Services.Definitions;
using Services;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using FennoLin.Utils;

namespace EvlaNex.ViewModels
{
    public class AppUinstalledPopupViewModel : BindableBase
    {
        ILog _logger;
        IFileSpywareFixer _fileSpywareFixe;
        IApplicationSettings _applicationSetting;
        IUninstallerService _uninstallerService;
        UninstalledAppVM uninstalledApp;
        bool shouldShowPopup;
        bool showDetails = false;
        bool hasLeftovers;
        bool isActive = false;

        public AppUinstalledPopupViewModel(IUninstallerService uninstallerService,
         ILog logger,
         IFileSpywareFixer fileSpywareFixer,
         IApplicationSettings applicationSetting)
        {
            _uninstallerService = uninstallerService;
            _logger = logger;
            _applicationSetting = applicationSetting;
            _fileSpywareFixe = fileSpywareFixer;

            try
            {
                // The leftovers file holds Base64 text whose bytes are UTF-8 JSON for an
                // UninstalledAppVM.
                var path = Path.Combine(RegistryUtils.GetFennoLinInstallPath(), "leftovers");

                var dataBytes = Convert.FromBase64String(File.ReadAllText(path));
                var jsonData = Encoding.UTF8.GetString(dataBytes);
                UninstalledApp = JsonConvert.DeserializeObject<UninstalledAppVM>(jsonData);
                // HasLeftovers decides the Complete path later: true runs a clean, false a scan. A
                // record with no FilesLeft makes Count throw and falls into the shutdown below.
                HasLeftovers = UninstalledApp.FilesLeft.Count > 0;
                // The file is deleted only after a successful parse, so each record is consumed
                // once and a later start finds no file.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                // Any failure to read, decode or parse the record shuts the application down,
                // including a missing file or invalid Base64.
                Application.Current.Shutdown();
            }

            var subscriptionUtils = new Services.Utils.SubscriptionUtils();
            var status = subscriptionUtils.getRegistrationStatus("",false);
            // IsActive is true only when the registration status equals VALID_CODE.
            IsActive = status == RegistrationResponseTypes.VALID_CODE;

            CompleteCommand = new DelegateCommand(Complete);
            ToggleShowDetails = new DelegateCommand(ShowHideDetails);
            ToggleUninstallService = new DelegateCommand(ExecuteToggleUninstallService);
            OpenLinkCommand = new DelegateCommand(ExecuteOpenLinkCommand);

            // ShouldShowPopup holds the negation of the stored IsUninsatllAppPopupEnabled setting.
            // ExecuteToggleUninstallService writes it back with the same negation, so the two stay
            // inverse.
            ShouldShowPopup = !RegistryUtils.GetRegistrySettingValue("IsUninsatllAppPopupEnabled", true, true);
        }

        public UninstalledAppVM UninstalledApp
        {
            set
            {
                SetProperty(ref uninstalledApp, value);
            }
            get
            {
                return uninstalledApp;
            }
        }

        public bool ShouldShowPopup
        {
            set
            {
                SetProperty(ref shouldShowPopup, value);
            }
            get
            {
                return shouldShowPopup;
            }
        }

        public bool ShowDetails
        {
            set
            {
                SetProperty(ref showDetails, value);
            }
            get
            {
                return showDetails;
            }
        }

        public bool HasLeftovers
        {
            set
            {
                SetProperty(ref hasLeftovers, value);
            }
            get
            {
                return hasLeftovers;
            }
        }

        public bool IsActive
        {
            set
            {
                SetProperty(ref isActive, value);
            }
            get
            {
                return isActive;
            }
        }

        public ICommand ToggleUninstallService { get; private set; }
        public ICommand CompleteCommand { get; private set; }
        public ICommand ToggleShowDetails { get; private set; }

        public ICommand OpenLinkCommand { get; private set; }

        /// <summary>
        /// Starts the main application file from this program's folder with a scan request marked
        /// as coming from the uninstall popup, then ends this process. A Win32Exception is ignored
        /// and shutdown still runs. Any other exception is rethrown and skips the shutdown.
        /// </summary>
        void StartScan()
        {
            var processStartInfo = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "/startscan --popup uninstall");

            try
            {
                Process.Start(processStartInfo);
            }
            catch (Win32Exception)
            {
                //This means that privilege could not be elevated
            }
            catch (Exception)
            {
                throw;
            }

            Application.Current.Shutdown();
        }

        void StartClean()
        {
            // The file list goes to the main application as Base64 of UTF-8 JSON in
            // LocalApplicationData\FennoLin\data; any file already there is replaced.
            var leftOvers = JsonConvert.SerializeObject(UninstalledApp.FilesLeft);
            var data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(leftOvers));

            var folder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoLin");
            Directory.CreateDirectory(folder);

            var path = Path.Combine(folder, "data");
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // The data file is fully written before the process is started.
            File.WriteAllText(path, data);

            // Name and version go through QuoteArgument, so spaces, quotes or trailing backslashes
            // keep each one as a single argument. A null version becomes an empty quoted argument.
            var processStartInfo = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "/clean --popup uninstall --leftovererrors --appname " + QuoteArgument(UninstalledApp.Name) + " --appversion " + QuoteArgument(UninstalledApp.Version));

            try
            {
                Process.Start(processStartInfo);
            }
            catch (Win32Exception)
            {
                //This means that privilege could not be elevated
            }
            catch (Exception)
            {
                throw;
            }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line so that the standard argument
        /// parsing returns the original text. Null is treated as empty, giving "".
        /// </summary>
        static string QuoteArgument(string value)
        {
            // Each run of backslashes directly before a quote is doubled and the quote is escaped.
            // So 5"x becomes 5\"x, and a\"b (one backslash, then a quote) becomes a\\\"b.
            var text = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because the closing quote added next would
            // otherwise be escaped by them. C:\dir\ ends up as "C:\dir\\".
            text = Regex.Replace(text, @"(\\+)$", @"$1$1");
            return "\"" + text + "\"";
        }

        /// <summary>
        /// Either branch starts the main application file and shuts this process down. Only an
        /// exception other than Win32Exception stops the shutdown.
        /// </summary>
        void Complete()
        {
            if (HasLeftovers)
            {
                StartClean();
            }
            else
            {
                StartScan();
            }
        }

        void ShowHideDetails()
        {
            ShowDetails = !ShowDetails;
        }

        void ExecuteToggleUninstallService()
        {
            // Only the stored setting changes here; the ShouldShowPopup property itself is not set
            // by this method.
            RegistryUtils.SetRegistrySettingValue("IsUninsatllAppPopupEnabled", !ShouldShowPopup);
        }

        void ExecuteOpenLinkCommand()
        {
            try
            {
                var Link = "https://fennolin.example/automate-uninstaller";
                // Opens a fixed help page in the default browser; the second argument is a message
                // text built around the same address. Any exception is caught and ignored.
                ProcessUtils.StartDefaultBrowser(Link, "Please go to " + Link, true);
            }
            catch(Exception ex)
            {
                
            }
        }
    }

    /// <summary>
    /// Bindable record of the uninstalled app, filled from the leftovers JSON. FilesLeft is also
    /// the list serialized into the data file for the clean run.
    /// </summary>
    public class UninstalledAppVM : BindableBase
    {
        string name;
        ulong size;
        string version;
        List<FileErrorItem> filesLeft;

        public string Name
        {
            set
            {
                SetProperty(ref name, value);
            }
            get
            {
                return name;
            }
        }

        public ulong Size
        {
            set
            {
                SetProperty(ref size, value);
            }
            get
            {
                return size;
            }
        }

        public string Version
        {
            set
            {
                SetProperty(ref version, value);
            }
            get
            {
                return version;
            }
        }

        public List<FileErrorItem> FilesLeft
        {
            set
            {
                SetProperty(ref filesLeft, value);
            }
            get
            {
                return filesLeft;
            }
        }
    }
}
