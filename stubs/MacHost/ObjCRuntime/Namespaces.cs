// Stand-in for the macOS host framework (headless, renders nothing).
// Some files only import these namespaces and use nothing from them; a namespace exists only
// when it holds a type, hence these empty markers.

namespace ObjCRuntime
{
	static class NamespaceMarker { }
}

namespace CoreFoundation
{
	static class NamespaceMarker { }
}

namespace CoreServices
{
	static class NamespaceMarker { }
}
