/*
 * Shows the given text in a modal Windows Forms message box.
 */
using System.Windows.Forms;

namespace DatabaseSynchronizer.Class
{
    public class Msg
    {
        public static void Alert(string Text)
        {
            MessageBox.Show(Text);
        }
    }
}
