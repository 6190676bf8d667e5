// A stand-in for the WPF-UI package (Wpf.Ui.Controls), which is not served here. It holds only the members
// this app uses: the sidebar's NavigationView and NavigationViewItem, the icon base the app's DecorativeIcons
// hides from screen readers, a SymbolIcon for the sidebar, and the MessageBox behind ConfirmService. Its
// default look is in Themes/Generic.xaml.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
