/*
 * Starts the program: holds the shared resources of App.xaml and opens the main window.
 */
using System.Windows;

namespace SolnoNex.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
