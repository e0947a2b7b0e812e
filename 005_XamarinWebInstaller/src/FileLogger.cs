/*
 * Writes error contexts to one file through BaseLogger's WriteContextToFile, creating the file's
 * missing parent directory at construction unless asked not to.
 */
using System;
using System.IO;

namespace Xamarin.Web.Installer
{
	public class FileLogger : BaseLogger
	{
		string outputPath;
		bool loggingImpossible;

		public FileLogger (string outputPath, bool createParentDirectory = true)
		{
			if (string.IsNullOrEmpty (outputPath))
				throw new ArgumentException ("outputPath");

			this.outputPath = outputPath;

			// Parent creation is skipped when the file already exists.
			if (createParentDirectory && !File.Exists (outputPath)) {
				var parent = Path.GetDirectoryName (outputPath);
				if (!string.IsNullOrEmpty (parent) && !Directory.Exists (parent))
					Directory.CreateDirectory (parent);
			}
		}

		protected override void Write (IErrorContext context)
		{
			if (this.loggingImpossible) {
				return;
			}

			try {
				WriteContextToFile (context, this.outputPath);
			} catch (BaseLogger.CannotWriteLogFileException) {
				// Once set, this flag makes every later Write return at once.
				this.loggingImpossible = true;
			} catch {
				// Since we have nobody to report to, we have to ignore the rest.
			}
		}
	}
}
