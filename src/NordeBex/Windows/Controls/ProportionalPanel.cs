/*
 * Lays children out in one row or column, giving each a share of the panel's length equal to its
 * attached Proportion divided by the sum of all children's proportions. MeasureOverride and
 * ArrangeOverride compute the same slices on their own. Measure offers each child its slice and
 * reports a desired size, and arrange places the slices end to end from the top-left corner.
 */
namespace NordeBex.Windows.Controls {
	using System;
	using System.Windows;
	using System.Windows.Controls;

	public class ProportionalPanel : Panel {
		/// <summary>
		/// Set on children, with a default of 1 so that children left unset share the space
		/// equally. The parent flags make a change on a child lay this panel out again.
		/// </summary>
		public static readonly DependencyProperty ProportionProperty = DependencyProperty.RegisterAttached("Proportion", typeof(double), typeof(ProportionalPanel), new FrameworkPropertyMetadata(1.0d,
			FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange | FrameworkPropertyMetadataOptions.AffectsRender));

		public static double GetProportion(DependencyObject obj) {
			return (double)obj.GetValue(ProportionProperty);
		}

		public static void SetProportion(DependencyObject obj, double value) {
			obj.SetValue(ProportionProperty, value);
		}

		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(ProportionalPanel), new FrameworkPropertyMetadata(Orientation.Vertical, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

		public Orientation Orientation {
			get { return (Orientation)GetValue(OrientationProperty); }
			set { SetValue(OrientationProperty, value); }
		}

		protected override Size ArrangeOverride(Size arrangeSize) {
			double width = 0;
			double height = 0;
			double x = 0;
			double y = 0;
			// Summed first so each child's share can be normalised; proportions 1 and 3 give
			// shares of 1/4 and 3/4.
			double totalProportion = 0;
			foreach(UIElement child in Children) {
				totalProportion += GetProportion(child);
			}
			foreach(UIElement child in Children) {
				if(Orientation == Orientation.Horizontal) {
					// For example, a 400-wide panel with proportions 1 and 3 gives widths 100 and
					// 300, placed at x 0 and 100.
					width = arrangeSize.Width * (GetProportion(child) / totalProportion);
					height = arrangeSize.Height;
				} if(Orientation == Orientation.Vertical) {
					width = arrangeSize.Width;
					height = arrangeSize.Height * (GetProportion(child) / totalProportion);
				}
				// NaN arises when all proportions sum to zero (0/0); such a child is arranged with
				// no size.
				if(double.IsNaN(width)) width = 0;
				if(double.IsNaN(height)) height = 0;

				child.Arrange(new Rect(x, y, width, height));
				// Only the stacking axis advances, so the next child starts where this one ended.
				if(Orientation == Orientation.Horizontal) {
					x += width;
				} if(Orientation == Orientation.Vertical) {
					y += height;
				}
			}
			// The panel claims the full offered size whatever the children's total.
			return arrangeSize;
		}

		protected override Size MeasureOverride(Size constraint) {
			double width = 0;
			double height = 0;
			double maxHeight = 0;
			double maxWidth = 0;
			double sumHeight = 0;
			double sumWidth = 0;
			double totalProportion = 0;
			foreach(UIElement child in Children) {
				totalProportion += GetProportion(child);
			}
			foreach(UIElement child in Children) {
				if(Orientation == Orientation.Horizontal) {
					// An infinite constraint stays infinite for each child with a nonzero share,
					// letting it size to its content.
					width = constraint.Width * (GetProportion(child) / totalProportion);
					height = constraint.Height;
				} if(Orientation == Orientation.Vertical) {
					width = constraint.Width;
					height = constraint.Height * (GetProportion(child) / totalProportion);
				}
				// Here an infinite constraint times a zero share also gives NaN, which becomes 0.
				if(double.IsNaN(width)) width = 0;
				if(double.IsNaN(height)) height = 0;

				child.Measure(new Size(width, height));
				Size childDesiredSize = child.DesiredSize;
				maxHeight = Math.Max(childDesiredSize.Height, maxHeight);
				maxWidth = Math.Max(child.DesiredSize.Width, maxWidth);
				sumHeight += childDesiredSize.Height;
				sumWidth += childDesiredSize.Width;
			}

			Size desiredSize = new Size();
			// Along the stacking direction the panel asks for the whole constraint (the children's
			// total when it is infinite); across it, the largest child's size.
			if(Orientation == Orientation.Horizontal) {
				desiredSize = new Size(double.IsInfinity(constraint.Width) ? sumWidth : constraint.Width, maxHeight);
			} if(Orientation == Orientation.Vertical) {
				desiredSize = new Size(maxWidth, double.IsInfinity(constraint.Height) ? sumHeight : constraint.Height);
			}
			return desiredSize;
		}
	}
}
