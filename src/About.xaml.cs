/*
 * Code-behind for the About window; its constructor only loads the XAML-defined content.
 */
namespace FixLatencyTest
{
    public partial class About : System.Windows.Window
    {
        public About()
        {
            this.InitializeComponent();
        }
    }
}
