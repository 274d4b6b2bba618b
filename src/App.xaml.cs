using System.Windows;

namespace QuabeDor
{
    /// <summary>
    /// Starts with Window1, and ends when it closes.
    /// </summary>
    public partial class App : Application
    {
    }
}
