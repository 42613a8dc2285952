/*
 * A WPF user control whose frame drops the previous page from its back history whenever the
 * Navigated handler runs, so back navigation has nothing to return to.
 */
using System.Windows.Controls;
using System.Windows.Navigation;

namespace BELBELIO.Modules.Tab_Module
{
    /// <summary>
    ///  Handles window navigation
    /// </summary>
    public partial class uc_Tab_Module : UserControl 
    {
        public uc_Tab_Module()
        {
            InitializeComponent();
        }

        private void NavFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Removes the most recent back entry; on a first navigation the journal is empty and
            // the call returns null without error.
            NavFrame.NavigationService.RemoveBackEntry();
        }
    }
}
