/*
 * Describes one device's problem for display: its name, class, maker and raw problem code,
 * optional text about the problem and graphics driver advice, and the update matched to it, if
 * any. It holds data only. IsGraphics is the one computed member, true when DeviceClass is
 * "Display" in any letter case.
 */
using System;
using System.Collections.Generic;

namespace Services.DriversUpdater
{
    /// <summary>
    /// A CM_PROB_* code a device carries, and the driver update addressing it where one is
    /// known.
    /// </summary>
    public class DriverProblem
    {
        /// <summary>The device's name, or null when it could not be named.</summary>
        public string DeviceName { get; set; }

        /// <summary>PnP class, e.g. "Display".</summary>
        public string DeviceClass { get; set; }

        /// <summary>The maker's publisher name, e.g. "NVIDIA".</summary>
        public string Manufacturer { get; set; }

        /// <summary>CM_PROB_*, verbatim.</summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// What is known about the problem, or null.
        /// </summary>
        public string Problem { get; set; }

        /// <summary>
        /// True when the device is a display adapter.
        /// </summary>
        public bool IsGraphics => string.Equals(DeviceClass, "Display", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// What to say about reinstalling the manufacturer's own graphics driver, or null.
        /// </summary>
        public string GraphicsVendorAdvice { get; set; }

        /// <summary>Title of the driver update addressing the problem, if any.</summary>
        public string UpdateTitle { get; set; }

        /// <summary>Identifier of the driver update addressing the problem, if any.</summary>
        public string UpdateId { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check unless a
        /// caller assigns null.
        /// </summary>
        public List<string> HardwareIds { get; set; } = new List<string>();
    }
}
