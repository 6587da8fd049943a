/*
 * A push button drawn as an interactive glass surface. Size picks its height and IsIconOnly makes
 * it a circle, both read by its template. The template's glass surface takes its press response
 * from the button's own mouse and keyboard input, and its label the surface's ContentForeground
 * unless a Foreground is set on the button itself. A button that is a GlassMenu's trigger
 * reports the menu's expand and collapse to UI Automation.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LiquidGlass.Wpf.Rendering;

namespace LiquidGlass.Wpf;

[TemplatePart(Name = SurfacePart, Type = typeof(GlassSurface))]
public class GlassButton : Button
{
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(GlassButtonSize), typeof(GlassButton),
        new FrameworkPropertyMetadata(GlassButtonSize.Regular));

    public static readonly DependencyProperty IsIconOnlyProperty = DependencyProperty.Register(
        nameof(IsIconOnly), typeof(bool), typeof(GlassButton),
        new FrameworkPropertyMetadata(false));

    private const string SurfacePart = "PART_Surface";

    private GlassSurface? _surface;

    static GlassButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassButton),
            new FrameworkPropertyMetadata(typeof(GlassButton)));
    }

    public GlassButton()
    {
        // The template's focus ring follows GlassScene.IsFocusVisible, which this keeps to
        // keyboard focus.
        GlassFocus.Track(this);
    }

    public GlassButtonSize Size
    {
        get => (GlassButtonSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>A square, fully rounded button that shows only an icon.</summary>
    public bool IsIconOnly
    {
        get => (bool)GetValue(IsIconOnlyProperty);
        set => SetValue(IsIconOnlyProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // The surface sits under the button's content, so it is handed the button as the element
        // whose presses it answers.
        _surface = GetTemplateChild(SurfacePart) as GlassSurface;
        if (_surface is not null)
        {
            _surface.InputSource = this;
        }
        UpdateSurfaceForeground();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty)
        {
            UpdateSurfaceForeground();
        }
    }

    /// <summary>
    /// The label inherits the surface's Foreground, which is the surface's ContentForeground
    /// unless a Foreground set on the button itself is passed on.
    /// </summary>
    private void UpdateSurfaceForeground()
    {
        if (_surface is not null)
        {
            GlassResolve.PassOwnValue(this, _surface, ForegroundProperty);
        }
    }

    /// <summary>
    /// A menu's trigger gets the peer that adds expand and collapse; any other button the ordinary
    /// button peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        TemplatedParent is GlassMenu menu
            ? new GlassMenuTriggerAutomationPeer(this, menu)
            : new ButtonAutomationPeer(this);
}
