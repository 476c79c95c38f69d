/*
 * The licence check. The activation code is stored as ActivationCode under
 * HKEY_CURRENT_USER\Software\SpyZooka; only the licence server can turn a code into a valid
 * licence. With no code the product runs free (NO_LICENSE_PROVIDED); with a code that the licence
 * server has not confirmed the answer is SERVER_ERROR, which no caller takes as a valid licence.
 */
using System;
using Microsoft.Win32;
using Services.Definitions;

namespace Services.Utils
{
    public class SubscriptionUtils
    {
        public string getActivationCode()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SpyZooka", false))
                {
                    return (key?.GetValue("ActivationCode") as string)?.Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The licence status of activationCode, or of the stored code when it is empty.
        /// </summary>
        public RegistrationResponseTypes getRegistrationStatus(string activationCode, bool checkOnline = true)
        {
            var code = string.IsNullOrWhiteSpace(activationCode) ? getActivationCode() : activationCode.Trim();
            if (string.IsNullOrEmpty(code))
            {
                return RegistrationResponseTypes.NO_LICENSE_PROVIDED;
            }
            // No licence server answer is had here: the code stays unconfirmed.
            return RegistrationResponseTypes.SERVER_ERROR;
        }
    }
}
