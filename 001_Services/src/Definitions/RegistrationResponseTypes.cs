/*
 * License registration outcomes. UNKNOWN is set to -1, so the others count up from LICENSE_EXPIRED
 * at 0 to NO_LICENSE_PROVIDED at 5.
 */
namespace Services.Definitions
{
	public enum RegistrationResponseTypes
	{
		UNKNOWN = -1, // To be used as a default
		LICENSE_EXPIRED, // From StealthRegEngine3: 0
		INVALID_CODE, // From StealthRegEngine3: 1
		CODE_ALREADY_USED, // From StealthRegEngine3: 2
		VALID_CODE, // From StealthRegEngine3: 3
		SERVER_ERROR, // From StealthRegEngine3: 4
		NO_LICENSE_PROVIDED // From StealthRegEngine3: 5
	}
}
