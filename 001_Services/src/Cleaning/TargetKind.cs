/*
 * Kinds of target that a cleaning rule can act on.
 */
namespace Services.Cleaning
{
	public enum TargetKind
	{
		Files,
		RegistryValues,
		PathEntries,
		Sql,
		TextEdit,
		Action
	}
}
