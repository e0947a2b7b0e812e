/*
 * Vertical list of bullet labels, one for each wizard page kind, stacked downward from the top of
 * the view. Add places each new label just below the last visible subview. Show and Hide only flip
 * a label's Hidden state and mark the list for reflow; the labels are actually repositioned on the
 * next DrawRect, which restacks every visible label in subview order. MakeDefault highlights one
 * bullet as current by making its text white and bold and removing bold from the previous one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;

using Xamarin;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("BulletListView")]
	public class BulletListView : NSView
	{
		#region Private Fields

		private const float DEFAULT_VERTICAL_SPACE = 5.0f;

		/// <summary>
		/// One bullet per kind; later Add calls with a kind already present are ignored.
		/// </summary>
		private Dictionary<WizardPages, Bullet> bulletsByKind;
		/// <summary>
		/// Set by Show/Hide and cleared by Reflow, so repositioning happens once per draw rather
		/// than once per change.
		/// </summary>
		private bool reflowRequired;
		/// <summary>
		/// The bullet currently shown in bold; replaced by Add with isCurrent or by MakeDefault.
		/// </summary>
		private Bullet defaultBullet;
		#endregion

		#region Constructors
		/* These two constructors are required for any object deriving from MonoMac.AppKit.NSView because they are the hooks
		 * used by MonoMac to construct the correct C# object when a managed object is needed to match an unmanaged one */

		public BulletListView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public BulletListView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}


		#endregion

		#region Public Properties

		public float VerticalSpace { get; set; }
		#endregion

		#region Private Methods

		private void Initialize ()
		{
			VerticalSpace = DEFAULT_VERTICAL_SPACE;
			bulletsByKind = new Dictionary<WizardPages, Bullet> ();
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Unknown and an empty text are rejected with ArgumentException. Finished pages get white
		/// text and the rest light gray.
		/// </summary>
		public void Add (WizardPages kind, string text, bool isVisible = true, bool isCurrent = false, bool isDone = false)
		{
			if(kind == WizardPages.Unknown)
				throw new ArgumentException ("kind");
			if (string.IsNullOrEmpty (text))
				throw new ArgumentException ("text");

			if (bulletsByKind.ContainsKey (kind))
				return;
			
			var font = NSFont.SystemFontOfSize (14);
			var bullet =  new Bullet { 
				Label = new NSTextField {
					StringValue = "• " + text,
					Editable = false, 
					Bordered = false,
					DrawsBackground = false, 
					Hidden = !isVisible, 
					Font = font,
					TextColor = isDone ? NSColor.White : NSColor.LightGray,
				},
				Visible = isVisible, 
				Current = isCurrent,
			};

			bullet.Label.SetBold (isCurrent);

			if (isCurrent) 
				defaultBullet = bullet;

			NSView previous;
			// The new label goes below the last label that is not hidden, so hidden ones leave no
			// gap; with every label hidden it goes to the top.
			if (Subviews != null && Subviews.Length > 0) 
				previous = Subviews.LastOrDefault (v => !v.Hidden);
			else 
				previous = null;

			PositionBullet (bullet.Label, previous);

			// Recorded in the map only after positioning, and added as the last subview so Reflow
			// keeps the insertion order.
			bulletsByKind [kind] = bullet;
			AddSubview (bullet.Label);
		}

		public void MakeDefault (WizardPages kind)
		{
			if (bulletsByKind.Count == 0)
				return;

			Bullet bullet;
			// Unknown kinds are ignored silently.
			if (!bulletsByKind.TryGetValue (kind, out bullet) || bullet == null)
				return;

			if (defaultBullet != null)
				defaultBullet.Label.SetBold (false);
			
			bullet.Label.TextColor = NSColor.White;
			bullet.Label.SetBold (true);
			defaultBullet = bullet;

			// Requests a redraw so the style change shows.
			this.NeedsDisplay = true;
		}

		public void Show (WizardPages kind)
		{
			SetHidden (kind, false);
		}

		public void Hide (WizardPages kind)
		{
			SetHidden (kind, true);
		}

		private void SetHidden (WizardPages kind, bool hidden)
		{
			// Like Add, Unknown is rejected; other kinds that are not registered are ignored.
			if (kind == WizardPages.Unknown)
				throw new ArgumentException ("kind");

			Bullet bullet;
			if (!bulletsByKind.TryGetValue (kind, out bullet) || bullet == null)
				return;
			
			bullet.Label.Hidden = hidden;
			reflowRequired = true;
			NeedsDisplay = true;
		}

		/// <summary>
		/// AppKit's origin is bottom-left, so the first label sits at the top: y = view height
		/// minus the text height. Each later label copies the previous frame and moves down by its
		/// height plus VerticalSpace. For example, a previous frame at y=280 with height 17 gives y
		/// = 280 - 5 - 17 = 258 for the next label.
		/// </summary>
		private void PositionBullet (NSTextField label, NSView relativeTo)
		{
			if (label == null)
				return;

			CGRect frame;
			if (relativeTo != null) {
				frame = relativeTo.Frame;
				frame.Y -= VerticalSpace + relativeTo.Frame.Height;
			} else {
				var text = new NSString (label.StringValue);
				var attrs = NSDictionary.FromObjectAndKey (label.Font, NSStringAttributeKey.Font);
				var size = text.StringSize (attrs);
				frame = new CGRect (0, Frame.Height - size.Height, Frame.Width, size.Height);
			}

			label.Frame = frame;
		}

		private void Reflow ()
		{
			var subviews = Subviews;
			if (subviews == null || subviews.Length == 0)
				return;

			NSView prev = null;
			// Hidden labels are skipped and not used as anchors, so the visible ones close up
			// without gaps.
			foreach (var v in subviews) {
				if (v.Hidden)
					continue;
				
				PositionBullet (v as NSTextField, prev);
				prev = v;
			}

			reflowRequired = false;
		}
		#endregion

		#region Overridden Methods

		public override void DrawRect (CGRect dirtyRect)
		{
			if (reflowRequired) 
				Reflow ();

			base.DrawRect (dirtyRect);
		}

		#endregion

		#region Private Classes

		private sealed class Bullet
		{
			public NSTextField Label;
			public bool Visible;
			public bool Current;
		}
		#endregion
	}
}
