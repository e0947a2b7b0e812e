/*
 * Enumerates the installer wizard's pages; Unknown, the first member, is the default value.
 */
namespace MacInstaller
{
	public enum WizardPages
	{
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
		Interactions,
	}
}
