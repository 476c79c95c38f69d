/*
 * Carries one finding as string fields, all empty by default, and ToString joins the browser,
 * setting, last segment of the profile path and value into one line.
 */
using System.IO;

namespace Services.Browsers
{
	/// <summary>One piece of evidence that something else has been configuring this browser.</summary>
	public sealed class HijackFinding
	{
		public string BrowserId = "";
		public string BrowserName = "";
		public string Profile = "";
		public string Setting = "";
		public string Value = "";
		public string File = "";

		public override string ToString() =>
			BrowserName + " " + Setting + " (" + Path.GetFileName(Profile) + "): " + Value;
	}
}
