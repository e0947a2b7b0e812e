/*
 * Represents the documentation package, installed under the folder named by DOCS_COMPONENT_NAME in
 * the SDK root. CreateComponent calls Init right after construction, and Init copies the code name
 * and API level from the documentation descriptor. Install extracts the archive and, on success,
 * writes source.properties, including that API level. Detect reads the file back and treats docs
 * for the same or a newer API level as current before it compares revisions.
 */
using System;
using System.IO;

using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using Xamarin.Installer.AndroidSDK.Properties;
using Kajabity.Tools.Java;

namespace Xamarin.Installer.AndroidSDK
{
    class AndroidComponentDoc : AndroidComponentBase
    {
        #region Public Properties

        public override string Name {
            get { return DOCS_COMPONENT_NAME; }
        }

        /// <summary>
        /// Overridden to true here, while the build tools component keeps the base value.
        /// </summary>
        public override bool IgnoreFailure {
            get { return true; }
        }

        public string CodeName { get; private set; }
        public uint ApiLevel { get; private set; }

        #endregion

        internal AndroidComponentDoc (AndroidSDKInstaller installer)
            : base (installer)
        {
        }

        internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
        {
            base.Init (descriptor, repositoryUrl);

            // Only an AndroidDocDescriptor carries CodeName and ApiLevel, so any other descriptor
            // throws, after base.Init has already run.
            var docDescriptor = descriptor as AndroidDocDescriptor;
            if (docDescriptor == null)
                throw new InvalidOperationException ("Unexpected descriptor type");

            CodeName = docDescriptor.CodeName;
            ApiLevel = docDescriptor.ApiLevel;
        }

        internal override void Install (string archivePath, string androidSdkRoot)
        {
            Logger.Info ("Installing Android Documentation component");

            // A false result from DoInstall and an exception both end in one
            // InvalidOperationException, and only the exception case keeps an inner exception.
            bool error = false;
            Exception installException = null;

            try {
                if (!DoInstall (archivePath, androidSdkRoot, new string [] { DOCS_COMPONENT_NAME })) {
                    Logger.Error ("Android Documentation component failed to install.");
                    error = true;
                } else {
                    UpdateSourceProperties (androidSdkRoot);
                }
            } catch (Exception ex) {
                Logger.Exception ("Failed to install Android SDK Tools component. Exception was thrown.", ex);
                installException = ex;
                error = true;
            }

            if (error)
                throw new InvalidOperationException (Resources.ComponentInstallationFailed, installException);
        }

        protected override bool Detect (string androidSdkRoot)
        {
            if (String.IsNullOrEmpty (androidSdkRoot)) {
                return true;
            }

            JavaProperties properties = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, DOCS_COMPONENT_NAME, "source.properties"));

            string pkgRevision;
            Version pkgVersion;
            if (!properties.GetPkgRevision (out pkgRevision, out pkgVersion, Name)) {
                return true;
            }
            Present = true;

            uint apiLevel;
            // A missing or unreadable API level counts as 0, so the check below passes only when
            // the catalogue API level is also 0.
            if (!properties.GetProperty<uint> ("AndroidVersion.ApiLevel", out apiLevel))
                apiLevel = 0;

            // For example, installed level 23 against catalogue level 22 is reported as current
            // whatever the revision. Installed 22 against catalogue 23 falls through to the
            // revision comparison.
            if (apiLevel >= ApiLevel) {
                NeedsUpdate = false;
                return false;
            }

            return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > pkgVersion);
        }

        protected override void UpdateSourceProperties (string androidSdkRoot)
        {
            var p = new JavaProperties ();

            p.SetProperty ("Pkg.Desc", Description);
            p.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
            // Detect reads this key back, so after a successful install the API-level check treats
            // the docs as current.
            p.SetProperty ("AndroidVersion.ApiLevel", ApiLevel.ToString ());
            p.SetProperty ("Pkg.Revision", Revision.ToString ());

            p.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());
            SaveUrlInProperties (p, DescriptionUrl, "Pkg.DescUrl");
            SaveUrlInProperties (p, RepositoryUrl, "Pkg.SourceUrl");
            SaveLicenseInProperties (p);

            SaveProperties (p, androidSdkRoot, new string [] { DOCS_COMPONENT_NAME });
        }
    }
}
