/*
 * Rescue abstractions: IRegistryAccess reads, writes, deletes and lists registry values addressed
 * by root, key and name, and IRescueHives checks and undoes rescue entries and steps within a
 * folder, returning strings, and reports DoneText.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Services.Rescue
{
    public interface IRegistryAccess
    {
        bool TryGet(string root, string key, string name, out object value, out RegistryValueKind kind);
        void Set(string root, string key, string name, object value, RegistryValueKind kind);
        void Delete(string root, string key, string name);
        IEnumerable<string> ValueNames(string root, string key);
    }

    public interface IRescueHives
    {
        string CanUndo(RescueEntry e, string folder);
        string Undo(RescueStep s, string folder);
        string DoneText { get; }
    }

    public enum RescueStepKind { RegistryValue, File, PowerPlan, Note, Command, RegistryHive }
}
