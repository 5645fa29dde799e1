using System.Windows;

namespace Windows_Receiver_Test
{
    /// <summary>
    /// Holds the string resources that the dialogs look up, and starts MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
