using System.Windows.Forms;

namespace MesDbBackup
{
    /// <summary>
    /// The panel that holds one card of the console.
    /// </summary>
    internal sealed class CardPanel : Panel
    {
        public CardPanel()
        {
            BackColor = Theme.Card;
            Margin = new Padding(6);
        }
    }
}
