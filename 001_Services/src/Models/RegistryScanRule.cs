/*
 * A serializable rule that holds a registry path, its error category and an enabled flag.
 */
using Services.Definitions;
using System;

namespace Services.Models
{
    [Serializable]
    public class RegistryScanRule
    {
        public bool IsEnabled { get; set; }
        public string Path { get; set; }
        public ErrorTypes Category { get; set; }
    }
}
