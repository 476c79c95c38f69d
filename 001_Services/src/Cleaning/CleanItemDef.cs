/*
 * Describes one clean rule: Id builds its name and warning text keys, Processes names owners that
 * block it, and Find turns a CleanEnv into targets.
 */
using System;
using System.Collections.Generic;

namespace Services.Cleaning
{
    public sealed class CleanItemDef
    {
        public string Id = "", Setting = "";
        public CleanGroup Group;
        public bool Default, ExistingSetting, Undo, Warn;
        public string Processes;
        public string NameKey => "Clean.Item." + Id + ".Name";
        public string WarnKey => "Clean.Item." + Id + ".Warn";
        public Func<CleanEnv, IEnumerable<CleanTarget>> Find;

        public override string ToString() => Id;
    }
}
