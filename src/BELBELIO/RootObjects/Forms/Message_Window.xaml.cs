using System.Windows;

namespace BELBELIO.RootObjects.Forms
{
    /// <summary>
    /// Shows a text that can be read and copied but not changed: a collection's details, or a
    /// notification toast.
    /// </summary>
    public partial class Message_Window : Window
    {
        public Message_Window()
        {
            InitializeComponent();
        }
    }
}
