namespace Services.Admin
{
	/// <summary>
	/// A narrow seam over the Service Control Manager.
	/// </summary>
	public interface IServiceControl
	{
		/// <summary>True when the service is present in the SCM database.</summary>
		bool Exists();

		/// <summary>Creates the service. Returns the Win32 error code.</summary>
		int Create(string binaryPath);

		/// <summary>Changes the service's binary path. Returns the Win32 error code.</summary>
		int SetBinaryPath(string binaryPath);

		/// <summary>Sets the service to start automatically. Returns the Win32 error code.</summary>
		int SetAutomatic();

		/// <summary>Applies the recovery actions. Returns the Win32 error code.</summary>
		int SetRecovery();

		/// <summary>Starts the service and waits up to <paramref name="wait"/> for it.</summary>
		bool StartAndWait(System.TimeSpan wait);
	}
}
