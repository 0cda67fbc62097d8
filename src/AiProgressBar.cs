using System.Windows.Forms;

namespace MesDbBackup
{
    /// <summary>
    /// The backup progress bar: marquee until the size is known, then continuous.
    /// </summary>
    internal sealed class AiProgressBar : ProgressBar
    {
    }
}
