/*
 * Whether an option takes no value, may take one, or must take one.
 */
namespace Mono.Options
{
	// Indicates whether an Option requires a value or not
	public enum OptionValueType
	{
		None,
		Optional,
		Required
	}
}
