/*
 * Button display states numbered from one, so zero matches none.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BlackBox.Gui
{
    public enum FlexButtonState
    {
        Normal = 1,
        Hover,
        Pressed,
        Disabled,
        Focused
    }
}
