/*
 * Unknown is listed first, so it is the value 0 that an unset WizardPages holds.
 */
namespace MacInstaller {

	/// <summary>
	/// All the supported Wizard Pages in the order they are to be presented.
	/// </summary>
	public enum WizardPages {
		Unknown,
		Introduction,
		Licenses,
		Detection,
		Prerequisites,
		Installation,
		Summary,
		PrerequisitesNoXCode,
		ErrorPage,
		InstallationFailure,
		ProductSelection,
		Interactions
	}
}
