/*
 * The product branding the installer shows: the name of the installed product and of the project
 * whose name the application's menu titles carry.
 */
namespace MacInstaller
{
	public abstract class MacBranding
	{
		public abstract string ProductName { get; }
		public abstract string ProjectName { get; }
	}

	/// <summary>
	/// The branding of the universal installer, which installs the whole product line.
	/// </summary>
	public class MacBrandingUniversal : MacBranding
	{
		public override string ProductName {
			get { return Platform.ProductName; }
		}

		public override string ProjectName {
			get { return "MacInstaller"; }
		}
	}
}
