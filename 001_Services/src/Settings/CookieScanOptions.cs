/*
 * Holds one switch for cleaning all cookies, off unless the second constructor is given true.
 */
using Services.Interfaces;

namespace Services.Settings
{
    public class CookieScanOptions : ICookieScanOptions
    {
        public CookieScanOptions()
        {
            this.IsAllCookiesEnabled = false;
        }

        public CookieScanOptions(bool defaultValue)
        {
            this.IsAllCookiesEnabled = defaultValue;
        }

        public bool IsAllCookiesEnabled { get; set;  }
    }
}
