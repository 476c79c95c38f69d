/*
 * Describes one registry change as a registry-type fix: the key, an optional value name, a
 * description, the error category, and flags for deleting the key or the value. All fields are
 * readonly and are set by one of two constructors.
 */
using Services.Definitions;
using Services.Interfaces;

namespace Services.Models
{
    public class RegistryFix : IFix
    {
        public FixTypes FixType => FixTypes.Registry;

        public readonly string KeyName;
        public readonly string ValueName;
        public readonly string Description;
        public readonly string NewValue;
        public readonly bool DeleteKey;
        public readonly bool DeleteValue;
        public readonly bool ChangeValue;
        public readonly ErrorTypes ErrorType;

        /// <summary>
        /// Key-level form: ValueName and NewValue stay null, and DeleteValue and ChangeValue stay
        /// false.
        /// </summary>
        public RegistryFix(ErrorTypes errorType, string keyName, string errDescription, bool deleteKey)
        {
            KeyName = keyName;
            ValueName = null;
            Description = errDescription;
            NewValue = null;
            DeleteKey = deleteKey;
            DeleteValue = false;
            ChangeValue = false;
            ErrorType = errorType;
        }

        /// <summary>
        /// Value-level form: both delete flags come from the caller, while NewValue stays null and
        /// ChangeValue stays false, as in the other constructor.
        /// </summary>
        public RegistryFix(ErrorTypes errorType, string keyName, string valueName, string errDescription,
            bool deleteKey, bool deleteValue)
        {
            KeyName = keyName;
            ValueName = valueName;
            Description = errDescription;
            NewValue = null;
            DeleteKey = deleteKey;
            DeleteValue = deleteValue;
            ChangeValue = false;
            ErrorType = errorType;
        }
    }
}
