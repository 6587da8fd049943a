/*
 * Points WPF at Themes/Generic.xaml in this assembly for every control's default style; there are
 * no theme-specific dictionaries.
 */
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
