/*
 * The user's setting for sending files: ask each time, always, or never.
 */
namespace Services.FileSubmission
{
	public enum AutoSendChoice
	{
		Ask,
		Always,
		Never
	}
}
