/*
 * Wraps a designer-built row made of two labels and a text box that starts hidden and disabled.
 */
using System.Windows.Forms;

namespace ProvisionTool
{
    public partial class ProvisionItem : UserControl
    {
        public ProvisionItem()
        {
            InitializeComponent();
        }

        public void setCaption(string text)
        {
            labCaption.Text = text;
        }

        public void setStatus(string text)
        {
            labStatus.Text = text;
        }

        /// <summary>
        /// This sets only Visible, so the box stays disabled.
        /// </summary>
        public void showInput()
        {
            tbInput.Visible = true;
        }
    }
}
