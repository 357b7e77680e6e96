/*
 * Runs MainForm as the application's window, with visual styles, on an STA thread.
 */
using System.Windows.Forms;

namespace TORVIRIA;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
