using System.Windows;

namespace BELBELIO
{
    /// <summary>
    /// Starts the program with the main window.
    /// </summary>
    public partial class App : Application
    {
    }
}
