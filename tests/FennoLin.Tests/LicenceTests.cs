/*
 * Checks that the licence status stays unlicensed with no activation code and with a code that was
 * only written to the registry. The constructor saves the current user's ActivationCode value and
 * deletes it, so each test starts without one. Dispose then puts the saved value back, or removes
 * the one the test wrote.
 */
using System;
using Microsoft.Win32;
using Services.Definitions;
using Services.Utils;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>The licence check the service's silent delete and the popups rest on.</summary>
    [Collection("registry")]
    public class LicenceTests : IDisposable
    {
        private readonly object _oldCode;

        public LicenceTests()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka"))
            {
                // GetValue gives null when no code was stored, and Dispose reads that null as
                // "delete" rather than "restore".
                _oldCode = key.GetValue("ActivationCode");
                key.DeleteValue("ActivationCode", false);
            }
        }

        public void Dispose()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka"))
            {
                if (_oldCode != null) key.SetValue("ActivationCode", _oldCode); else key.DeleteValue("ActivationCode", false);
            }
        }

        [Fact]
        public void WithoutACodeTheProductIsFreeAndAnUnconfirmedCodeIsNotALicence()
        {
            var subscription = new SubscriptionUtils();
            Assert.Equal(RegistrationResponseTypes.NO_LICENSE_PROVIDED, subscription.getRegistrationStatus("", false));

            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka"))
            {
                key.SetValue("ActivationCode", "TEST-1234-5678");
            }
            // A code present in the registry but never confirmed must not come back as VALID_CODE;
            // the test does not pin which other status is returned.
            Assert.NotEqual(RegistrationResponseTypes.VALID_CODE, subscription.getRegistrationStatus("", false));
        }
    }
}
