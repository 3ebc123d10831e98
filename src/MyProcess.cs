/*
 * A Process that also carries a CheckBox, handed in at construction and readable or replaceable
 * through chk.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    public class MyProcess : Process
    {
        private CheckBox checkBox;

        public CheckBox chk
        {
            get { return checkBox; }
            set { checkBox = value; }
        }

        public MyProcess(CheckBox chk)
        {
            this.chk = chk;
        }
    }
}
