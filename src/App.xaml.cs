/*
 * When the application exits, the current process is killed outright, ending it even if other
 * threads are still running.
 */
namespace FixLatencyTest
{
    public partial class App : System.Windows.Application
    {
        private void App_Exit(object sender, System.Windows.ExitEventArgs e)
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
