/*
 * Holds a UI control, typed only as object, with the title and subtitle shown alongside it when
 * asking the user for input.
 */
namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// Used by various installation components to supply UI that can interact
	/// with the user to generate input necessary for the component to
	/// provide final content for installation.
	/// </summary>
	public class InteractionUI
	{
		public object Control { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
	}
}
