/*
 * Works out when the service's licence check is due. Hashing the install id fixes one minute of
 * the UTC day as the daily slot. BlockerHost calls OffsetMinutes once, then calls Due on every
 * poll and NextSlotUtc for its log line.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Services.Utils;

namespace Services.Blocker
{
    // When the service checks the licence: shortly after the service starts, then
    // once a day at a fixed per-install offset into the day, so machines don't all
    // check at once.
    public static class ServiceLicenseSchedule
    {
        public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan Every = TimeSpan.FromDays(1);
        public static readonly TimeSpan MinGap = TimeSpan.FromHours(12);
        public static readonly TimeSpan Poll = TimeSpan.FromMinutes(5);

        // Minutes into the day, fixed per install id.
        public static int OffsetMinutes(string installId)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("service-license-check:" + installId));
                // The first four hash bytes, read as an unsigned number and taken modulo 1440,
                // give an offset from 0 to 1439 minutes.
                return (int)(BitConverter.ToUInt32(hash, 0) % (uint)Every.TotalMinutes);
            }
        }

        // The latest scheduled slot at or before now.
        public static DateTime LastSlotUtc(DateTime nowUtc, int offsetMinutes)
        {
            // Example with offset 600, that is 10:00. At 08:00 today's 10:00 is still ahead, so
            // the loop steps back to yesterday's 10:00; at 14:00 today's 10:00 is kept.
            var slot = nowUtc.Date.AddMinutes(offsetMinutes);
            while (slot > nowUtc) slot -= Every;
            while (slot + Every <= nowUtc) slot += Every;
            return slot;
        }

        // The slot after the current one.
        public static DateTime NextSlotUtc(DateTime nowUtc, int offsetMinutes)
            => LastSlotUtc(nowUtc, offsetMinutes) + Every;

        // Whether the check is due: the first one after StartDelay, then once per slot,
        // never within MinGap of the last check.
        public static bool Due(DateTime? lastCheckUtc, DateTime nowUtc, DateTime serviceStartUtc, int offsetMinutes)
        {
            if (lastCheckUtc == null)
                return nowUtc - serviceStartUtc >= StartDelay;
            var slot = LastSlotUtc(nowUtc, offsetMinutes);
            // Example: the service starts at 09:00 and the first check runs at 09:00:30. At 10:05
            // the 10:00 slot is newer than that check but only 59.5 minutes after it, short of
            // MinGap, so the next check waits for tomorrow's 10:00.
            return lastCheckUtc.Value < slot && slot - lastCheckUtc.Value >= MinGap;
        }

        // The machine's unique id, or its name when that is not available.
        public static string InstallId()
        {
            string id = null;
            try
            {
                id = PCUtils.GetMachineUniqueId();
                if (!string.IsNullOrEmpty(id)) return id;
            }
            catch { }
            try
            {
                // Empty when neither the id nor the name can be read; OffsetMinutes still hashes
                // that to a fixed offset.
                return Environment.MachineName ?? "";
            }
            catch { return ""; }
        }
    }
}
