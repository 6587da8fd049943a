using System.Windows;
using System.Windows.Controls;

namespace LiquidGlass.Wpf;

/// <summary>How a spacer sizes itself.</summary>
public enum GlassSpacerSizing { Flexible, Fixed }
