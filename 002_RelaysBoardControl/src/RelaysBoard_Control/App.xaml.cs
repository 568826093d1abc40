using System.Windows;

namespace RelaysBoard_Control
{
    /// <summary>
    /// The start: MainWindow is the start-up window (App.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
