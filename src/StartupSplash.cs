using System.Windows.Forms;

namespace JallaLix
{
    /// <summary>
    /// The busy splash form that MainForm keeps in _busySplash.
    /// </summary>
    internal sealed class StartupSplash : Form
    {
    }
}
