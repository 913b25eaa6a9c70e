using System.Windows;

namespace QuaviRia
{
    /// <summary>
    /// Opens MainWindow through StartupUri; MainWindow's constructor starts everything else.
    /// </summary>
    public partial class App : Application
    {
    }
}
