#!/usr/bin/env python3
"""
Builds the folder the stand-in download server serves (stands in for the installer's asset
server, its download hosts and the Android SDK catalogue host). Everything comes from text: the
manifest embedded in the program (001_MacInstaller/Resources/InstallationManifest.xml, its
http://127.0.0.1:8765/ address replaced by the given port), the Android catalogue next to this
script, and the archive contents listed below. Archives are made reproducibly (fixed times and
owners, stored zip entries), so their sizes, and so the sizes file, never change.

Layout of OUTDIR:
  Mac/Universal/InstallationManifest.xml   manifest (what Utilities.GetInstallerManifest asks for)
  Mac/Universal/InstallationSizes.xml      sizes (Utilities.GetInstallationSizes)
  welcome.html                             Global/WelcomeUrl
  downloads/*.pkg *.dmg *.zip              product archives named in the manifest
  android/android-sdk.xml, android/*.zip   Android SDK catalogue and component archives

Archive kinds (what the mactools stand-ins understand):
  .pkg  tar archive holding Payload/ (files laid out from the target volume's root, e.g.
        Payload/Library/Frameworks/...), optional PackageInfo and Scripts/preinstall|postinstall
  .dmg  tar archive holding the volume's top level (here one .app bundle)
  .zip  zip archive with one top folder (Android SDK parts)

Usage: make_site.py OUTDIR PORT [--write-sizes FILE]
"""
import io
import os
import re
import sys
import tarfile
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
REPO = os.path.normpath(os.path.join(HERE, "..", ".."))
EMBEDDED = os.path.join(REPO, "001_MacInstaller", "Resources")
EMBEDDED_BASE = "http://127.0.0.1:8765/"

MTIME = 1500000000              # 2017-07-14, any fixed time will do
ZIP_TIME = (2017, 7, 14, 0, 0, 0)


def script(text):
    return ("#!/bin/sh\n" + text + "\n", 0o755)


def data(text):
    return (text, 0o644)


def link(target):
    return ("->", target)


# ---------------------------------------------------------------- product packages (.pkg/.dmg)

MONO_FW = "Library/Frameworks/Mono.framework"
MACSDK_FW = "Library/Frameworks/Xamarin.Mac.framework"       # path MacSDK item checks
BINDINGS = "Developer/MonoAndroid"                            # path Android bindings item checks
XBUILD = MONO_FW + "/External/xbuild/Xamarin/Android"
IDE_APP = "Visual Studio.app"                                 # bundle name the IDE item checks

PACKAGES = {
    "downloads/mono-6.12.0.pkg": {
        "PackageInfo": data("identifier=com.example.standin.mono\nversion=6.12.0\n"),
        "Payload/" + MONO_FW + "/Versions/6.12.0/bin/mono": script('echo "Mono stand-in 6.12.0 $*"'),
        "Payload/" + MONO_FW + "/Versions/6.12.0/VERSION": data("6.12.0\n"),
        "Payload/" + MONO_FW + "/Versions/Current": link("6.12.0"),
    },
    "downloads/macsdk-6.0.0.pkg": {
        "PackageInfo": data("identifier=com.example.standin.macsdk\nversion=6.0.0\n"),
        "Payload/" + MACSDK_FW + "/Versions/6.0.0/Version": data("6.0.0"),
        "Payload/" + MACSDK_FW + "/Versions/6.0.0/bin/bmac": script('echo "bmac stand-in $*"'),
        "Payload/" + MACSDK_FW + "/Versions/6.0.0/bin/mmp": script('echo "mmp stand-in $*"'),
        "Payload/" + MACSDK_FW + "/Versions/Current": link("6.0.0"),
    },
    "downloads/android-bindings-7.0.0.18.pkg": {
        "PackageInfo": data("identifier=com.example.standin.androidbindings\nversion=7.0.0.18\n"),
        "Payload/" + BINDINGS + "/Version": data("7.0.0"),
        "Payload/" + BINDINGS + "/Version.rev": data("18"),
        "Payload/" + BINDINGS + "/usr/bin/generator": script('echo "generator stand-in $*"'),
        "Payload/" + BINDINGS + "/usr/bin/cross-arm": script('echo "cross runtime stand-in $*"'),
        "Payload/" + BINDINGS + "/usr/bin/mandroid": script('echo "mandroid 7.0.0.18 (stand-in)"'),
        "Payload/" + BINDINGS + "/usr/lib/mandroid/Mono.Android.DebugRuntime-debug.apk": data("stand-in runtime\n"),
        "Payload/" + BINDINGS + "/usr/lib/mandroid/Mono.Android.DebugRuntime-armeabi.apk": data("stand-in runtime\n"),
        "Payload/" + XBUILD + "/Xamarin.Android.Bindings.targets": data("<Project/>\n"),
        "Payload/" + XBUILD + "/Xamarin.Android.Build.Tasks.dll": data("stand-in tasks\n"),
        "Payload/" + XBUILD + "/Xamarin.Android.CSharp.targets": data("<Project/>\n"),
        "Payload/" + XBUILD + "/Xamarin.Android.Common.targets": data("<Project/>\n"),
        "Scripts/postinstall": script('echo "postinstall: bindings stand-in installed under $3"'),
    },
}

IDE_PLIST = """<?xml version="1.0" encoding="UTF-8"?>
<!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
<plist version="1.0">
<dict>
	<key>CFBundleExecutable</key>
	<string>VisualStudio</string>
	<key>CFBundleIdentifier</key>
	<string>com.example.standin.ide</string>
	<key>CFBundleShortVersionString</key>
	<string>8.0.0</string>
	<key>ReleaseId</key>
	<string>800000001</string>
</dict>
</plist>
"""

DMGS = {
    "downloads/ide-8.0.0.dmg": {
        IDE_APP + "/Contents/Info.plist": data(IDE_PLIST),
        IDE_APP + "/Contents/MacOS/VisualStudio": script('echo "IDE stand-in 8.0.0 $*"'),
    },
}

# ---------------------------------------------------------------- Android SDK archives (.zip)

def props(**kv):
    return data("".join("%s=%s\n" % (k.replace("_", "."), v) for k, v in kv.items()))


ZIPS = {
    # Main SDK: the contents of its top folder go into the SDK folder.
    "downloads/android-sdk-macosx-r25.zip": {
        "android-sdk-macosx/tools/source.properties": props(Pkg_Revision="25.2.5", Pkg_Desc="Stand-in SDK tools"),
        "android-sdk-macosx/tools/android": script('echo "android stand-in $*"'),
        "android-sdk-macosx/tools/emulator": script('echo "emulator stand-in $*"'),
        "android-sdk-macosx/tools/mksdcard": None,      # filled below
    },
    "android/tools_r25.2.5-macosx.zip": {
        "tools/source.properties": props(Pkg_Revision="25.2.5", Pkg_Desc="Stand-in SDK tools"),
        "tools/android": script('echo "android stand-in $*"'),
        "tools/emulator": script('echo "emulator stand-in $*"'),
        "tools/mksdcard": None,
    },
    "android/platform-tools_r25.0.3-macosx.zip": {
        "platform-tools/source.properties": props(Pkg_Revision="25.0.3"),
        "platform-tools/adb": script('echo "adb stand-in $*"'),
    },
    "android/build-tools_r25.0.2-macosx.zip": {
        "android-7.1.1/source.properties": props(Pkg_Revision="25.0.2"),
        "android-7.1.1/aapt": script('echo "aapt stand-in $*"'),
        "android-7.1.1/aidl": script('echo "aidl stand-in $*"'),
    },
    "android/platform-25_r03.zip": {
        "android-7.1.1/source.properties": props(Pkg_Revision="3", Platform_Version="7.1.1", AndroidVersion_ApiLevel="25"),
        "android-7.1.1/android.jar": data("stand-in android.jar\n"),
    },
    "android/sysimg-25-x86-default_r04.zip": {
        "x86/source.properties": props(Pkg_Revision="4", AndroidVersion_ApiLevel="25", SystemImage_Abi="x86", SystemImage_TagId="default"),
        "x86/kernel-qemu": data("stand-in kernel\n"),
        "x86/system.img": data("stand-in system image\n"),
        "x86/ramdisk.img": data("stand-in ramdisk\n"),
        "x86/userdata.img": data("stand-in user data\n"),
    },
    "android/addon-google_apis-google-25_r01.zip": {
        "addon-google_apis-google-25/source.properties": props(Pkg_Revision="1", Addon_NameId="google_apis", Addon_NameDisplay="Stand-in APIs", Addon_VendorId="google", Addon_VendorDisplay="Stand-in Vendor", AndroidVersion_ApiLevel="25"),
        "addon-google_apis-google-25/manifest.ini": data("name=Stand-in APIs\nvendor=Stand-in Vendor\napi=25\nrevision=1\n"),
        "addon-google_apis-google-25/libs/maps.jar": data("stand-in library\n"),
    },
    "android/android-ndk-r13b-darwin-x86_64.zip": {
        "android-ndk-r13b/source.properties": data("Pkg.Desc = Stand-in NDK\nPkg.Revision = 13.1.3345770\n"),
        "android-ndk-r13b/ndk-build": script('echo "ndk-build stand-in $*"'),
    },
}

# mksdcard [-l LABEL] SIZE FILE: the installer passes "-l X.A" as one argument.
MKSDCARD = script('''# Stand-in for the SDK's mksdcard: makes an empty (sparse) card image of the given size.
for last; do :; done
size=""; prev=""
for a; do [ "$a" = "$last" ] && size="$prev"; prev="$a"; done
[ -n "$size" ] && [ -n "$last" ] || { echo "usage: mksdcard [-l label] SIZE FILE" >&2; exit 1; }
truncate -s "$size" "$last"''')
for _name, _files in ZIPS.items():
    for _path in list(_files):
        if _files[_path] is None:
            _files[_path] = MKSDCARD

WELCOME = "<html><body><p>Stand-in welcome page.</p></body></html>\n"


# ---------------------------------------------------------------- writers

def parents(paths):
    """Every folder above the given paths, shortest first."""
    dirs = set()
    for p in paths:
        parts = p.split("/")[:-1]
        for i in range(1, len(parts) + 1):
            dirs.add("/".join(parts[:i]))
    return sorted(dirs, key=lambda d: (d.count("/"), d))


def make_tar(files):
    buf = io.BytesIO()
    with tarfile.open(fileobj=buf, mode="w", format=tarfile.GNU_FORMAT) as tar:
        for d in parents(files):
            ti = tarfile.TarInfo(d)
            ti.type, ti.mode, ti.mtime = tarfile.DIRTYPE, 0o755, MTIME
            tar.addfile(ti)
        for path in sorted(files):
            body, mode = files[path]
            ti = tarfile.TarInfo(path)
            ti.mtime = MTIME
            if body == "->":
                ti.type, ti.linkname, ti.mode = tarfile.SYMTYPE, mode, 0o755
                tar.addfile(ti)
            else:
                raw = body.encode("utf-8")
                ti.size, ti.mode = len(raw), mode
                tar.addfile(ti, io.BytesIO(raw))
    return buf.getvalue()


def make_zip(files):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_STORED) as zf:
        for d in parents(files):
            zi = zipfile.ZipInfo(d + "/", ZIP_TIME)
            zi.create_system, zi.external_attr = 3, (0o40755 << 16) | 0x10
            zf.writestr(zi, b"")
        for path in sorted(files):
            body, mode = files[path]
            zi = zipfile.ZipInfo(path, ZIP_TIME)
            zi.create_system, zi.external_attr = 3, (0o100000 | mode) << 16
            zf.writestr(zi, body.encode("utf-8"))
    return buf.getvalue()


def install_size(files):
    return sum(len(b.encode("utf-8")) for b, m in files.values() if b != "->")


def write(outdir, rel, raw):
    path = os.path.join(outdir, rel)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(raw if isinstance(raw, bytes) else raw.encode("utf-8"))
    return path


def sizes_xml(sizes):
    """The sizes file: address patterns hold only the file name, so it does not depend on the port."""
    total_dl = sum(d for d, i in sizes.values())
    total_in = sum(i for d, i in sizes.values())
    lines = ['<?xml version="1.0" encoding="utf-8"?>',
             '<!-- Download and install sizes of the stand-in archives (bytes), made by',
             '     stubs/server/make_site.py; address is a regular expression matched against the URL. -->',
             '<sizes fullDownloadSize="%d" fullInstallSize="%d" totalDiskSize="%d">' % (total_dl, total_in, total_dl + total_in)]
    for rel in sorted(sizes):
        d, i = sizes[rel]
        lines.append('  <url address="%s$" downloadSize="%d" installSize="%d"/>' % (re.escape(os.path.basename(rel)).replace("\\-", "-"), d, i))
    lines.append("</sizes>")
    return "\n".join(lines) + "\n"


def main(argv):
    args = [a for a in argv if not a.startswith("--")]
    write_sizes = None
    if "--write-sizes" in argv:
        write_sizes = argv[argv.index("--write-sizes") + 1]
        args.remove(write_sizes)
    if len(args) != 2 or not args[1].isdigit():
        sys.stderr.write("usage: make_site.py OUTDIR PORT [--write-sizes FILE]\n")
        return 2
    outdir, port = os.path.abspath(args[0]), args[1]
    base = "http://127.0.0.1:%s/" % port

    sizes = {}
    for rel, files in PACKAGES.items():
        raw = make_tar(files)
        write(outdir, rel, raw)
        sizes[rel] = (len(raw), install_size({k: v for k, v in files.items() if k.startswith("Payload/")}))
    for rel, files in DMGS.items():
        raw = make_tar(files)
        write(outdir, rel, raw)
        sizes[rel] = (len(raw), install_size(files))
    for rel, files in ZIPS.items():
        raw = make_zip(files)
        write(outdir, rel, raw)
        sizes[rel] = (len(raw), install_size(files))

    with open(os.path.join(HERE, "android-sdk.xml"), encoding="utf-8") as f:
        catalogue = f.read()

    def add_size(m):
        rel = "android/" + m.group(2)
        return '<url%s size="%d">%s</url>' % (m.group(1), sizes[rel][0], m.group(2))
    catalogue = re.sub(r'<url([^>]*)>([^<]+)</url>', add_size, catalogue)
    write(outdir, "android/android-sdk.xml", catalogue)

    with open(os.path.join(EMBEDDED, "InstallationManifest.xml"), encoding="utf-8") as f:
        manifest = f.read().replace(EMBEDDED_BASE, base)
    write(outdir, "Mac/Universal/InstallationManifest.xml", manifest)
    sizes_text = sizes_xml(sizes)
    write(outdir, "Mac/Universal/InstallationSizes.xml", sizes_text)
    write(outdir, "welcome.html", WELCOME)

    if write_sizes:
        write("", os.path.abspath(write_sizes), sizes_text)
    else:
        embedded = os.path.join(EMBEDDED, "InstallationSizes.xml")
        if not os.path.exists(embedded) or open(embedded, encoding="utf-8").read() != sizes_text:
            sys.stderr.write("warning: %s differs from the made sizes file; rerun with --write-sizes %s\n" % (embedded, embedded))

    print("site made in %s for %s" % (outdir, base))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
