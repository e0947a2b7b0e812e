// Stand-in for the macOS host framework (headless, renders nothing).
// The attributes the code puts on classes, outlets and action methods.
using System;

namespace Foundation
{
	/// <summary>Names a class the way a nib refers to it.</summary>
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute () { }
		public RegisterAttribute (string name) { Name = name; }

		public string Name { get; set; }
	}

	/// <summary>Exposes a member under a selector name.</summary>
	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute () { }
		public ExportAttribute (string selector) { Selector = selector; }

		public string Selector { get; set; }
	}

	/// <summary>Marks a property a nib connects to one of its objects.</summary>
	[AttributeUsage (AttributeTargets.Property)]
	public class OutletAttribute : Attribute
	{
		public OutletAttribute () { }
		public OutletAttribute (string name) { Name = name; }

		public string Name { get; set; }
	}

	/// <summary>Marks a method a control of the nib calls when used.</summary>
	[AttributeUsage (AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute () { }
		public ActionAttribute (string selector) : base (selector) { }
	}
}
