/*
 * Programs the protection alerts leave alone although they are not rated: the file names or path
 * starts listed in the "alertSafelist" entry of the remote settings (features.json). A Suspicious
 * program is never skipped.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Services.TrustRating;

namespace Services.Utils
{
    public static class AlertSafelist
    {
        public static bool Skip(string path, TrustLevel trust)
        {
            if (string.IsNullOrEmpty(path) || trust == TrustLevel.Suspicious)
            {
                return false;
            }

            JArray list = FeatureFlags.Setting("alertSafelist") as JArray;
            if (list == null)
            {
                return false;
            }

            string name = Path.GetFileName(path);
            return list.Select(t => (string)t).Where(e => !string.IsNullOrEmpty(e)).Any(e =>
                string.Equals(e, name, StringComparison.OrdinalIgnoreCase) ||
                (e.IndexOf('\\') >= 0 && path.StartsWith(e, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
