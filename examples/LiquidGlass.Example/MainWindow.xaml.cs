/*
 * Main window of the example app; the constructor loads its markup-defined content.
 */
using System.Windows;

namespace LiquidGlass.Example;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
