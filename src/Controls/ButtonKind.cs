using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetRescue.Controls;

/// <summary>
/// Visual style a button is drawn with.
/// </summary>
internal enum ButtonKind
{
    Primary,
    Secondary
}
