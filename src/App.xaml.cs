using System.Windows;

namespace Calrafen.Windows;

/// <summary>
/// Starts the application; StartupUri in App.xaml opens MainWindow.
/// </summary>
public partial class App : Application
{
}
