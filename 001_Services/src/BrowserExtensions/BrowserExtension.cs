/*
 * One installed browser add-on, as BrowserExtensionsService reads it from a browser profile. The
 * readers fill identity, version, install time, where it came from and what it can do; GetAll then
 * adds BrowserId and Trust. Rate works only from the origin and change flags (FromStore,
 * ForcedByPolicy, InstalledByProgram, ChangesSearchOrHomepage, ChangesNewTab), and the remover and
 * toggler act on Browser and Id.
 */
using System;
using System.Collections.Generic;
using Services.TrustRating;

namespace Services.BrowserExtensions
{
    /// <summary>A browser extension, add-on or theme in one browser profile.</summary>
    public class BrowserExtension
    {
        /// <summary>The browser's display name, as the browser catalog spells it.</summary>
        public string Browser { get; set; }
        /// <summary>The browser catalog's id for that browser.</summary>
        public string BrowserId { get; set; }
        /// <summary>The profile's folder name, such as "Default" or "Profile 1".</summary>
        public string Profile { get; set; }
        /// <summary>The extension id: 32 letters for Chromium browsers, a GUID or name@domain for Firefox.</summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>Where the extension's files are; null when the browser doesn't say.</summary>
        public string FolderPath { get; set; }
        /// <summary>Local time it was installed; null when unknown.</summary>
        public DateTime? Installed { get; set; }
        public bool Enabled { get; set; }

        /// <summary>Installed from the browser's own store.</summary>
        public bool FromStore { get; set; }
        /// <summary>Installed by a policy, which also keeps the browser from removing it.</summary>
        public bool ForcedByPolicy { get; set; }
        /// <summary>Put there by another program rather than from the browser.</summary>
        public bool InstalledByProgram { get; set; }
        public bool ChangesSearchOrHomepage { get; set; }
        public bool ChangesNewTab { get; set; }
        /// <summary>Plain-language lines saying what the extension can do.</summary>
        public List<string> Permissions { get; set; }

        /// <summary>Set by GetAll once every browser has been read; null until then.</summary>
        public TrustResult Trust { get; set; }
    }
}
