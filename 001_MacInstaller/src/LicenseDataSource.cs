/*
 * Supplies the licence table with a fixed list of names, one row per name. It returns the same
 * name for every column of a row and a placeholder string for any out-of-range row. A null list is
 * rejected in the constructor.
 */
using System;
using Foundation;
using AppKit;
using System.Collections.Generic;

namespace MacInstaller
{
	class LicenseDataSource : NSTableViewDataSource
	{
		readonly List<string> names;
		
		public LicenseDataSource(List<string> licenseNames)
		{
			if (licenseNames == null) {
				throw new ArgumentNullException ("licenseNames");
			}

			this.names = licenseNames;
		}
		
		static readonly NSString invalidData = new NSString ("Invalid data");
		public override nint GetRowCount (NSTableView tableView)
		{
			return names.Count;
		}

		public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			if (row < 0 || row >= names.Count)
				return invalidData;

			return new NSString (names[(int)row]);
		}
	}
}
