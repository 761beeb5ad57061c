// Stand-in for the single-instance controller of the maker's platform (Bim.Presenter): one
// instance per user session, held through a named mutex for the life of the process.
using System.Threading;
using System.Windows.Forms;

namespace Bim.Presenter
{
    public class SingleProcessController
    {
        private Mutex mutex;

        public Form MainForm { get; set; }

        /// <summary>True when no other instance of this program runs.</summary>
        public bool CheckSingleInstance()
        {
            mutex = new Mutex(true, "Local\\" + Application.ProductName, out bool createdNew);
            return createdNew;
        }
    }
}
