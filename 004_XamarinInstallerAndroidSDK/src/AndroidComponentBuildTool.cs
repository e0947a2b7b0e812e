/*
 * Represents the build tools package for one revision, installed under build-tools/<Revision> in
 * the SDK root. CreateComponent on a descriptor calls Init right after construction, and Init sets
 * the preview flag and the files that show the package exists on this platform. Install extracts
 * the archive with DoInstall and, only if that succeeds, writes source.properties into the same
 * folder. Detect reads that file back and compares the recorded revision with the catalogue
 * revision, so Install, Detect and UpdateSourceProperties must all use the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kajabity.Tools.Java;

using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using Xamarin.Installer.AndroidSDK.Properties;

namespace Xamarin.Installer.AndroidSDK
{
    class AndroidComponentBuildTool: AndroidComponentBase
    {
        #region Public Properties

        public override string Name {
            // The name includes Revision, so each revision gets its own name, and Detect passes
            // this name to GetPkgRevision.
            get { return String.Format (BUILD_TOOL_COMPONENT_NAME_FORMAT, Revision); }
        }

        public override string OS {
            get { return AndroidUtilities.GetPlatformOS (); }
        }

        public bool IsPreview { get; private set; }

        #endregion

        internal AndroidComponentBuildTool (AndroidSDKInstaller installer)
            : base (installer)
        {
        }

        internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
        {
            base.Init (descriptor, repositoryUrl);

            // Preview status comes only from the descriptor's PreviewRevision. The descriptor
            // fills that from sdk:preview in the Google catalogue layout and leaves it null in the
            // Xamarin layout.
            IsPreview = !String.IsNullOrEmpty (descriptor.PreviewRevision);
            string componentBasePath = Path.Combine ("build-tools", Revision);
            // The existence checks look for aapt and aidl, with .exe on Windows. Any other
            // platform throws here, and CreateComponent logs that exception and rethrows it.
            switch (AndroidSDKContext.Instance.Platform) {
            case AndroidSDKPlatform.Linux:
            case AndroidSDKPlatform.Mac:
                this.ExistenceCheckPaths = new List<string> {
                    Path.Combine (componentBasePath, "aapt"),
                    Path.Combine (componentBasePath, "aidl")
                };
                break;
            case AndroidSDKPlatform.Windows:
                this.ExistenceCheckPaths = new List<string> {
                    Path.Combine (componentBasePath, "aapt.exe"),
                    Path.Combine (componentBasePath, "aidl.exe")
                };
                break;
            default:
                throw new InvalidOperationException ("Unsupported platform");
            }
        }

        internal override void Install (string archivePath, string targetBasePath)
        {
            Logger.Info ("Installing Android SDK Build Tools component");

            // A false result from DoInstall and a thrown exception both end in one
            // InvalidOperationException, and only the exception case carries an inner exception.
            bool error = false;
            Exception installException = null;
            try {
                if (!DoInstall (archivePath, targetBasePath, new string [] { "build-tools", Revision })) {
                    Logger.Error ("Android SDK Build Tools component failed to install.");
                    error = true;
                } else {
                    UpdateSourceProperties (targetBasePath);
                }
            } catch (Exception ex) {
                Logger.Exception ("Failed to install Android SDK Build Tools component", ex);
                error = true;
                installException = ex;
            }

            if (error)
                throw new InvalidOperationException (Resources.ComponentInstallationFailed, installException);
        }

        protected override bool Detect (string androidSdkRoot)
        {
            if (String.IsNullOrEmpty (androidSdkRoot)) {
                return true;
            }

            JavaProperties properties = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, "build-tools", Revision, "source.properties"));

            string pkgRevision;
            Version pkgVersion;
            if (!properties.GetPkgRevision (out pkgRevision, out pkgVersion, Name)) {
                return true;
            }
            Present = true;

            // An update is flagged when the catalogue revision is newer than the installed one.
            // For example, catalogue 23.0.2 against installed 23.0.1 passes true.
            return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > pkgVersion);
        }

        protected override void UpdateSourceProperties (string androidSdkRoot)
        {
            var p = new JavaProperties ();

            p.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
            p.SetProperty ("Archive.HostOs", OS.ToUpperInvariant ());
            p.SetProperty ("Pkg.Revision", Revision);
            SaveLicenseInProperties (p);
            SaveUrlInProperties (p, RepositoryUrl, "Pkg.SourceUrl");

            SaveProperties (p, androidSdkRoot, new string [] { "build-tools", Revision });
        }
    }
}
