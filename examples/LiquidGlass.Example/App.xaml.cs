using System.Windows;

namespace LiquidGlass.Example;

public partial class App : Application
{
}
