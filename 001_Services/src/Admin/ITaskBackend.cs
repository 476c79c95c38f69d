/*
 * Puts the task scheduler behind one seam. Callers can check SchedulerRunning, Probe a named task,
 * then Delete it, Register it from its full XML definition, or Relocate its action. Relocate
 * reports failure as a non-empty diagnostic string rather than as a flag.
 */
namespace Services.Admin
{
	public interface ITaskBackend
	{
		/// <summary>True when the scheduler service itself is running.</summary>
		bool SchedulerRunning { get; }

		/// <summary>Live state of one named task.</summary>
		TaskProbe Probe(string name);

		/// <summary>Removes an existing task by its exact name. True once the task is gone.</summary>
		bool Delete(string name);

		/// <summary>Registers the task from its full XML definition.</summary>
		string Register(string name, string xml, string account, string sid);

		/// <summary>Re-points an existing task's action at <paramref name="newExe"/>.
		/// Empty string means success; otherwise a diagnostic.</summary>
		string Relocate(string name, string newExe);
	}
}
