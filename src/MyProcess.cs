using System.Diagnostics;
using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    /// <summary>
    /// A Process that carries its CheckBox, so code holding the process can reach that CheckBox.
    /// </summary>
    public class MyProcess : Process
    {
        private CheckBox v;

        public CheckBox chk
        {
            get { return v; }
            set { v = value; }
        }

        public MyProcess(CheckBox chk)
        {
            this.chk = chk;
        }
    }
}
