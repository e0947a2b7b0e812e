/*
 * Stacks one bullet label per wizard page from the top down: light gray until done, bold when
 * current. Add places a label below the last visible subview. Show and Hide only toggle visibility
 * and flag a reflow, which the next DrawRect performs over every visible label in subview order.
 * MakeDefault moves the bold highlight, and a repeated Add for the same kind is ignored.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using AppKit;
using Foundation;
using CoreGraphics;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("BulletListView")]
	public class BulletListView : NSView
	{
		/// <summary>
		/// Gap in points between one label's bottom and the next label's top.
		/// </summary>
		const float DEFAULT_VERTICAL_SPACE = 5;
		
		public BulletListView (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public BulletListView (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
			VerticalSpace = DEFAULT_VERTICAL_SPACE;
			bulletsByKind = new Dictionary <WizardPages, Bullet> ();
		}

		public float VerticalSpace { get; set; }
		
		sealed class Bullet
		{
			public NSTextField Label;
			public bool Visible;
			public bool Current;
		}
		
		/// <summary>
		/// Subviews keep insertion order, which Reflow uses as display order.
		/// </summary>
		Dictionary <WizardPages, Bullet> bulletsByKind;
		bool reflowRequired;
		Bullet defaultBullet;
		
		public void Add (WizardPages kind, string text, bool isVisible = true, bool isCurrent = false, bool isDone = false)
		{
			if (kind == WizardPages.Unknown)
				throw new ArgumentException ("kind");

			if (String.IsNullOrEmpty (text))
				throw new ArgumentException ("text");
			
			if (bulletsByKind.ContainsKey (kind))
				return;
			
			var defaultFont = NSFont.SystemFontOfSize (14);
			var bullet = new Bullet {
				Label = new NSTextField {
					StringValue = "• " + text,
					
					Editable = false,
					Bordered = false,
					DrawsBackground = false,
					
					Hidden = !isVisible,

					Font = defaultFont,
					TextColor = isDone ? NSColor.White : NSColor.LightGray
				},
				
				Visible = isVisible,
				Current = isCurrent
			};
			
			bullet.Label.SetBold (isCurrent);
				
			if (isCurrent)
				defaultBullet = bullet;

			// With every label hidden there is none to go below, so the new one is pinned to the top.
			PositionBullet (bullet.Label, Subviews != null && Subviews.Length > 0 ? Subviews.LastOrDefault (v => !v.Hidden) : null);
			bulletsByKind [kind] = bullet;
			AddSubview (bullet.Label);
		}

		/// <summary>
		/// Unknown kinds do nothing; the new default turns white and bold, while the previous one
		/// only loses bold.
		/// </summary>
		public void MakeDefault (WizardPages kind)
		{
			if (bulletsByKind.Count == 0)
				return;

			Bullet current;
			if (!bulletsByKind.TryGetValue (kind, out current) || current == null)
				return;

			if (defaultBullet != null)
				defaultBullet.Label.SetBold (false);
			
			current.Label.TextColor = NSColor.White;
			current.Label.SetBold (true);
			defaultBullet = current;
			
			NeedsDisplay = true;
		}
		
		public void Show (WizardPages kind)
		{
			SetHidden (kind, false);
		}
		
		public void Hide (WizardPages kind)
		{
			SetHidden (kind, true);
		}
		
		void SetHidden (WizardPages kind, bool hidden)
		{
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
		/// With an anchor, the label copies its frame and moves down by gap plus height: anchor Y
		/// 80, height 20, gap 5 gives Y 55. Without one, the label is measured in its font.
		/// </summary>
		void PositionBullet (NSTextField label, NSView relativeTo)
		{
			if (label == null)
				return;
			
			CGRect frame;
			
			if (relativeTo != null) {
				frame = relativeTo.Frame;
				frame.Y -= VerticalSpace + relativeTo.Frame.Height;
			} else {
				var ns = new NSString (label.StringValue);
				var dict = NSDictionary.FromObjectAndKey (label.Font, NSStringAttributeKey.Font);
				var size = ns.StringSize (dict);
				
				frame = new CGRect (0, Frame.Height - size.Height, Frame.Width, size.Height);
			}
			
			label.Frame = frame;
		}

		/// <summary>
		/// Chains each visible subview below the previous visible one, so hidden labels leave no
		/// gap.
		/// </summary>
		void Reflow ()
		{
			var subviews = Subviews;
			if (subviews == null || subviews.Length == 0)
				return;

			NSView relativeTo = null;
			foreach (var v in subviews) {
				if (v.Hidden)
					continue;
					
				// A subview that is not a text field yields null and is not moved, yet still
				// anchors the next label.
				PositionBullet (v as NSTextField, relativeTo);
				relativeTo = v;
			}
			
			reflowRequired = false;
		}
		
		public override void DrawRect (CGRect dirtyRect)
		{
			if (reflowRequired)
				Reflow ();
			
			base.DrawRect (dirtyRect);
		}
	}
}
