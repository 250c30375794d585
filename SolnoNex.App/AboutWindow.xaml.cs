/*
 * Dialog with the product name and the app's version; its button closes it.
 */
using System.Windows;

namespace SolnoNex.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + typeof(AboutWindow).Assembly.GetName().Version;
    }
}
