namespace Services.Admin
{
	/// <summary>
	/// Why a scheduled task is not usable as-is.
	/// </summary>
	public enum TaskHealth
	{
		/// <summary>Present and loadable.</summary>
		Ok,

		/// <summary>No task under that name.</summary>
		Missing,

		/// <summary>The task exists but is unreadable.</summary>
		Corrupt,

		/// <summary>The scheduler refused access.</summary>
		AccessDenied
	}
}
