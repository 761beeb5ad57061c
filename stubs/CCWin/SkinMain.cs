// Stand-in for CCWin.SkinMain, the skinned base form of the CCWin library that 001's windows
// derive from. No skin is drawn: it is a plain Form, and the forms set only Form members on it.
using System.Windows.Forms;

namespace CCWin
{
    public class SkinMain : Form
    {
    }
}
