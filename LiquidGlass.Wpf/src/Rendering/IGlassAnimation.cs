/*
 * An animation step advanced through Tick by the elapsed dt.
 */
namespace LiquidGlass.Wpf.Rendering;

internal interface IGlassAnimation
{
    bool Tick(double dt);
}
