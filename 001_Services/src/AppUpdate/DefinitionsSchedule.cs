/*
 * Decides when an install should fetch definition data next. It uses only time arithmetic: a
 * per-install minute offset picks an hourly slot, a per-slot jitter delays the run inside that
 * slot, and a minimum gap blocks back-to-back runs. LastSlotUtc anchors both NextSlotUtc and Due,
 * and the two hashes keep every result repeatable for the same install id.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Services.AppUpdate
{
	/// <summary>
	/// Sub-daily cadence for software-free definition updates, staggered per
	/// install. Pure time math: every 1h at a stable per-install offset within
	/// the hour, plus a 0-7 minute deterministic jitter per install-id,
	/// re-keyed per slot, with a 20-minute floor so a late or clock-jumped wake
	/// can't double-run.
	/// </summary>
	public static class DefinitionsSchedule
	{
		/// <summary>Data cadence.</summary>
		public static readonly TimeSpan Every = TimeSpan.FromHours(1);

		/// <summary>Floor: never a second run within this window.</summary>
		public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(20);

		/// <summary>
		/// The modulo in JitterMinutes makes this an exclusive bound, so jitter is always 0 to 7
		/// minutes.
		/// </summary>
		public const int MaxJitterMinutes = 8;

		/// <summary>Stable per-install offset within the window (0..window-1).</summary>
		public static int OffsetMinutes(string installId)
		{
			using (var sha = SHA256.Create())
			{
				var h = sha.ComputeHash(Encoding.UTF8.GetBytes("defs-schedule:" + installId));
				// Every.TotalMinutes is 60, so the first four hash bytes reduced mod 60 give a
				// fixed minute 0..59 for each install id.
				return (int)(BitConverter.ToUInt32(h, 0) % (uint)Every.TotalMinutes);
			}
		}

		/// <summary>Stable 0..7 minute jitter per install per slot.</summary>
		public static int JitterMinutes(string installId, DateTime slotUtc)
		{
			using (var sha = SHA256.Create())
			{
				// The slot's ticks are part of the hashed text, so each hourly slot gets its own
				// jitter while repeated calls for one slot agree.
				var h = sha.ComputeHash(Encoding.UTF8.GetBytes("defs-jitter:" + installId + ":" + slotUtc.Ticks));
				return (int)(BitConverter.ToUInt32(h, 0) % (uint)MaxJitterMinutes);
			}
		}

		/// <summary>Latest slot at or before <paramref name="nowUtc"/> (date + offset).</summary>
		public static DateTime LastSlotUtc(DateTime nowUtc, int offsetMinutes)
		{
			var day = nowUtc.Date.AddMinutes(offsetMinutes);
			// Example with offset 17: at 00:05 the anchor 00:17 is still ahead, so it steps back
			// to 23:17 of the previous day.
			if (day > nowUtc) day -= Every; // still in yesterday's pattern
			while (day + Every <= nowUtc) day += Every;
			return day;
		}

		/// <summary>The next slot a full-interval delay would land on (status display).</summary>
		public static DateTime NextSlotUtc(DateTime nowUtc, int offsetMinutes)
		{
			return LastSlotUtc(nowUtc, offsetMinutes) + Every;
		}

		/// <summary>
		/// Due when: this slot has not been attempted, it has been at least
		/// <see cref="MinGap"/> since the last attempt, and now is past the
		/// slot's jitter.
		/// </summary>
		public static bool Due(DateTime lastCheckUtc, DateTime nowUtc, int offsetMinutes, string installId)
		{
			var slot = LastSlotUtc(nowUtc, offsetMinutes);
			// A check at or after the slot start means this slot was already attempted.
			if (lastCheckUtc >= slot) return false;
			if (nowUtc - lastCheckUtc < MinGap) return false;
			// Runs once now reaches slot start plus jitter; with slot 09:17 and jitter 5, the run
			// becomes due from 09:22.
			return nowUtc >= slot.AddMinutes(JitterMinutes(installId, slot));
		}
	}
}
