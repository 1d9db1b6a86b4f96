/*
 * Hands non-blank text to TranslateFaultFindingBlockForUi and returns its result; blank input
 * returns unchanged.
 */
using System.IO.Compression;
using System.Media;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        private string TranslateFaultFindingJapaneseInline(string text)
        {
            // Null, empty or whitespace-only input skips the call, so null comes back as null.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return TranslateFaultFindingBlockForUi(text);
        }
    }
}
