namespace Services.Admin
{
	/// <summary>
	/// What a check-and-repair pass achieved.
	/// </summary>
	public enum ServiceRepairResult
	{
		/// <summary>The service was broken and is now healthy.</summary>
		Repaired,

		/// <summary>Nothing needed doing — the service was already healthy.</summary>
		AlreadyOk,

		/// <summary>The binary is missing on disk, so repair cannot proceed.</summary>
		BinaryMissing,

		/// <summary>A repair step ran but did not achieve its goal.</summary>
		Failed,

		/// <summary>The caller lacked the right to touch the SCM; nothing was attempted.</summary>
		NotElevated,

		/// <summary>The caller cancelled; the service was not changed.</summary>
		Cancelled,

		/// <summary>The service is set up but did not reach Running in time.</summary>
		StartFailed
	}
}
