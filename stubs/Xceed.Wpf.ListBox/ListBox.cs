/*
 * Stand-in for Xceed's ListBox for WPF, which is not served here: the ListBox that MainWindow.xaml
 * names is a plain WPF ListBox, and Licenser only holds the key that App.OnStartup sets.
 */
namespace Xceed.Wpf.ListBox
{
    public class ListBox : System.Windows.Controls.ListBox
    {
    }
}

namespace Xceed.Wpf.Toolkit
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
