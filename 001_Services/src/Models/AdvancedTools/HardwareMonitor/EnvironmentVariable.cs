/*
 * Groups environment variables into a user list and a machine list, where each entry pairs a name
 * with its ordered list of values.
 */
using System.Collections.Generic;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class EnvironmentVariable
    {
        public List<Variable> UserVariables { get; set; }

        public List<Variable> MachineVariables { get; set; }
    }

    public class Variable
    {
        public string Name { get; set; }

        public List<string> Values { get; set; }
    }
}
