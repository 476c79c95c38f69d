namespace Services.Admin
{
	/// <summary>
	/// Read-only access to the Service Control Manager database.
	/// </summary>
	public interface IServiceProbe
	{
		/// <summary>Current state of the service.</summary>
		string Status();

		/// <summary>Configured start type; null when it cannot be read.</summary>
		int? StartType();

		/// <summary>The registered image path; null when it cannot be read.</summary>
		string ImagePath();
	}
}
