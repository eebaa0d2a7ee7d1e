/*
 * Stack panel whose children flagged with the attached Constrain property shrink to share the
 * space the other children leave along the stacking axis. MeasureOverride measures each child at
 * the available size and totals flagged and unflagged children separately through
 * CalculateExpandedSize. Only when both totals together exceed the available size does it
 * re-measure the flagged children with proportional slices of the leftover space.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace Bradenix.Controls
{
	public class ConstrainStackPanel : StackPanel
	{
		/// <summary>
		/// Attached flag read per child in MeasureOverride; it defaults to false, so unflagged
		/// children keep their natural size.
		/// </summary>
		public static readonly DependencyProperty ConstrainProperty = DependencyProperty.RegisterAttached("Constrain", typeof(bool), typeof(ConstrainStackPanel), new PropertyMetadata(false));

		public static void SetConstrain(UIElement element, bool value)
		{
			element.SetValue(ConstrainProperty, value);
		}
		
		public static bool GetConstrain(UIElement element)
		{
			return (bool)element.GetValue(ConstrainProperty);
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			Size baseSize = new Size();
			Size constrainedSize = new Size();
			var constrainedElems = new System.Collections.Generic.List<UIElement>();

			// Only NaN is replaced by 200. An infinite size passes through unchanged, so the
			// overflow test below is never true and flagged children keep their first measurement.
			availableSize.Height = double.IsNaN(availableSize.Height) ? 200 : availableSize.Height;
			availableSize.Width = double.IsNaN(availableSize.Width) ? 200 : availableSize.Width;

			foreach (UIElement item in InternalChildren)
			{
				item.Measure(availableSize);

				if (GetConstrain(item))
				{
					constrainedElems.Add(item);
					constrainedSize = CalculateExpandedSize(constrainedSize, item.DesiredSize);
				}
				else
				{
					baseSize = CalculateExpandedSize(baseSize, item.DesiredSize);
				}
			}

			var remainingSize = availableSize;
			bool isAvailableSizeExceeded;

			if (Orientation == Orientation.Vertical)
			{
				isAvailableSizeExceeded = (constrainedSize.Height + baseSize.Height) > availableSize.Height;
				remainingSize.Height = Math.Max(availableSize.Height - baseSize.Height, 0);
			}
			else
			{
				isAvailableSizeExceeded = (constrainedSize.Width + baseSize.Width) > availableSize.Width;
				remainingSize.Width = Math.Max(availableSize.Width - baseSize.Width, 0);
			}

			var size = baseSize;

			foreach (var item in constrainedElems)
			{
				if (isAvailableSizeExceeded)
				{
					if (Orientation == Orientation.Vertical)
					{
						// Each flagged child gets leftover space in proportion to its first
						// desired height. With 300 available, unflagged total 100 and flagged
						// children of 150 and 250, the leftover is 200, giving 75 and 125. A zero
						// flagged total gives 0 rather than dividing by zero.
						var height = ((constrainedSize.Height == 0 ? 0 : item.DesiredSize.Height / constrainedSize.Height) * remainingSize.Height);
						item.Measure(new Size(availableSize.Width, height));
					}
					else
					{
						var width = ((constrainedSize.Width == 0 ? 0 : item.DesiredSize.Width / constrainedSize.Width) * remainingSize.Width);
						item.Measure(new Size(width, availableSize.Height));
					}
				}

				size = CalculateExpandedSize(size, item.DesiredSize);
			}

			return size;
		}

		/// <summary>
		/// Adds along the orientation axis and keeps the larger value across it, so vertically
		/// 100x50 plus 80x30 gives 100x80.
		/// </summary>
		private Size CalculateExpandedSize(Size startSize, Size expansionSize)
		{
			if (Orientation == Orientation.Vertical)
			{
				startSize.Height += expansionSize.Height;
				startSize.Width = Math.Max(startSize.Width, expansionSize.Width);
			}
			else
			{
				startSize.Height = Math.Max(startSize.Height, expansionSize.Height);
				startSize.Width += expansionSize.Width;
			}

			return startSize;
		}
	}
}
