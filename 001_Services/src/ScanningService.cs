using Services.Interfaces;
using Services.Settings;

namespace Services
{
    public class ScanningService : IScanningService
    {
        #region Public Constructor
        /// <summary>
        /// The settings are built once here with the given logger and shared for this service's
        /// life.
        /// </summary>
        public ScanningService(ILog logger)
        {
            Settings = new ScannerSettings(logger);
        }
        #endregion Public Constructor

        public IScannerSettings Settings { get; private set; }
    }
}
