/*
 * What the user did with a selectable item on the product selection page: nothing yet, ticked
 * it, or unticked it.
 */
namespace Xamarin.Web.Installer.Installer
{
	public enum UserSelectionState
	{
		NotSelected,
		Selected,
		Unselected
	}
}
