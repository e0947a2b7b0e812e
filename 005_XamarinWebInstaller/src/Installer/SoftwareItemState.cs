/*
 * Dynamic object that stores every member assigned to it in a case-sensitive dictionary, created
 * on the first assignment, and returns the value by name. Reading a member that was never set
 * yields null instead of throwing, because TryGetMember always reports success.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// This complex class provides a way to return custom fields and mark
	/// them as undefined if they are not set.
	/// </summary>
	public class SoftwareItemState : DynamicObject
	{
		Dictionary <string, object> members;

		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			if (binder == null)
				throw new ArgumentNullException (nameof (binder));

			// A null result also covers a member explicitly set to null, so callers cannot tell
			// the two cases apart.
			if (members == null || members.Count == 0 || !members.TryGetValue (binder.Name, out result))
				result = null;

			return true;
		}

		public override bool TrySetMember (SetMemberBinder binder, object value)
		{
			if (binder == null)
				throw new ArgumentNullException (nameof (binder));

			if (members == null)
				members = new Dictionary<string, object> (StringComparer.Ordinal);

			// Assigning the same name again overwrites the earlier value.
			members [binder.Name] = value;

			return true;
		}
	}
}
