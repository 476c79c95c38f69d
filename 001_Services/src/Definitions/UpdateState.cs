/*
 * Outcome of a definitions update run, including an in-progress state.
 */
namespace Services.Definitions
{
	public enum UpdateState
	{
		Updated,
		Failed,
		UpToDate,
		UpdateInProgress
	}
}
