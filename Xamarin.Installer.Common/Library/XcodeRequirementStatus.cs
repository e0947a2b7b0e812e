/*
 * Whether the products chosen for installation need Xcode, as kept in the installation state.
 */
namespace Xamarin.Installer.Common
{
	public enum XcodeRequirementStatus
	{
		Unknown,
		NotRequired,
		Required
	}
}
