/*
 * Adds a keyboard focus ring to a natively painted combo box. The ring is drawn over the window
 * after each WM_PAINT the base has handled, and focus changes invalidate so the ring appears or
 * clears.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    public class FocusRingComboBox : ComboBox
    {
        private const int WM_PAINT = 0x000F;

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg != WM_PAINT || !Focused || !ShowFocusCues)
                return;

            using (Graphics graphics = Graphics.FromHwnd(Handle))
                FocusVisuals.DrawRectangularRing(graphics, ClientRectangle, FocusVisuals.AccentColor);
        }
    }
}
