/*
 * Stacks visible children along one axis with a fixed gap between neighbours, horizontal by
 * default. Measure sums the desired lengths plus the gaps and keeps the largest cross size.
 * Arrange gives each child its desired length along the axis and the panel's full cross size.
 * Collapsed children take neither space nor a gap.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LiquidGlass.Wpf.Rendering;

internal sealed class SpacedStackPanel : Panel
{
    /// <summary>
    /// Shares StackPanel's property but overrides its default to Horizontal and remeasures on
    /// change.
    /// </summary>
    public static readonly DependencyProperty OrientationProperty =
        StackPanel.OrientationProperty.AddOwner(typeof(SpacedStackPanel),
            new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
        nameof(Spacing), typeof(double), typeof(SpacedStackPanel),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var horizontal = Orientation == Orientation.Horizontal;
        // Children are unbounded along the stacking axis, so each one reports its natural length.
        var childAvailableSize = horizontal
            ? new Size(double.PositiveInfinity, availableSize.Height)
            : new Size(availableSize.Width, double.PositiveInfinity);
        var primary = 0d;
        var secondary = 0d;
        var visibleChildren = 0;

        foreach (UIElement child in InternalChildren)
        {
            // Measured even when collapsed, before the visibility check.
            child.Measure(childAvailableSize);
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            var desired = child.DesiredSize;
            // Spacing is added only before the second and later visible children: widths 10, 20
            // and 30 with Spacing 4 give 10 + 4 + 20 + 4 + 30 = 68.
            primary += (visibleChildren++ > 0 ? Spacing : 0d) + (horizontal ? desired.Width : desired.Height);
            secondary = Math.Max(secondary, horizontal ? desired.Height : desired.Width);
        }

        return horizontal ? new Size(primary, secondary) : new Size(secondary, primary);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var horizontal = Orientation == Orientation.Horizontal;
        var offset = 0d;
        var visibleChildren = 0;

        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                // Collapsed children are arranged into an empty rect and add no gap.
                child.Arrange(default);
                continue;
            }
            if (visibleChildren++ > 0)
            {
                offset += Spacing;
            }

            var desired = child.DesiredSize;
            // The cross-axis size is the final size rather than the desired size, so children
            // stretch across the panel.
            child.Arrange(horizontal
                ? new Rect(offset, 0, desired.Width, finalSize.Height)
                : new Rect(0, offset, finalSize.Width, desired.Height));
            offset += horizontal ? desired.Width : desired.Height;
        }
        // Reports the full size offered, whatever the stacked length came to.
        return finalSize;
    }
}
