/*
 * Card painter contract: give the card padding, place the header and device picture boxes for a
 * card size, and draw the header.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    internal interface IDeviceCardPainter
    {
        int Padding { get; }

        void ApplyLayout(Size cardSize, PictureBox header, PictureBox device);

        void DrawHeader(Graphics graphics, Rectangle bounds, DeviceCardPaintState state);
    }
}
