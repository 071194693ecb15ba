using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    /// <summary>
    /// Lays out and paints the smaller dongle card (208 x 240): a header of the logo or title with
    /// the version line centred under it, and a square device image below that fills the rest.
    /// A dongle has no battery and no connection choice, so the header draws neither.
    /// </summary>
    internal sealed class DongleCardPainter : DeviceCardPainterBase
    {
        private const int CardPadding = 16;
        private const int HeaderHeight = 32;
        private const int LogoWidth = 84;
        private const int ImageTopGap = 8;

        public override int Padding
        {
            get { return CardPadding; }
        }

        public override void ApplyLayout(Size cardSize, PictureBox header, PictureBox device)
        {
            int innerWidth = Math.Max(0, cardSize.Width - (CardPadding * 2));
            // 16 + 32 + 16 + 8 = 72, so on the 208 x 240 card the image gets 240 - 72 - 16 = 152
            // pixels of height, which also limits its width.
            int imageTop = CardPadding + HeaderHeight + VersionHeight + ImageTopGap;
            int imageSize = Math.Max(0, Math.Min(innerWidth, cardSize.Height - imageTop - CardPadding));
            // Centred in the padded width: (176 - 152) / 2 = 12, so the image starts at x = 28.
            int imageLeft = CardPadding + ((innerWidth - imageSize) / 2);

            header.Location = new Point(CardPadding, CardPadding);
            header.Size = new Size(innerWidth, HeaderHeight + VersionHeight);
            device.Location = new Point(imageLeft, imageTop);
            device.Size = new Size(imageSize, imageSize);
        }

        public override void DrawHeader(Graphics graphics, Rectangle bounds, DeviceCardPaintState state)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // The logo or title slot of the main card, centred: no icons share the row.
            MainCardPainter.DrawLogo(graphics, state, Math.Max(0f, (bounds.Width - LogoWidth) / 2f));
            DrawVersionText(graphics, bounds, state);
        }

        /// <summary>
        /// One centred line under the header row; as on the main card, only the update-available
        /// state uses the version colour.
        /// </summary>
        private static void DrawVersionText(Graphics graphics, Rectangle bounds, DeviceCardPaintState state)
        {
            if (String.IsNullOrWhiteSpace(state.VersionText))
            {
                return;
            }

            Color color = state.NoticeStyle == DeviceNoticeStyle.UpdateAvailable ? state.VersionForeColor : state.HeaderForeColor;
            using (var font = new Font("Yu Gothic UI", 7f, FontStyle.Bold, GraphicsUnit.Point, 128))
            using (var brush = new SolidBrush(color))
            using (var layout = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            {
                graphics.DrawString(state.VersionText, font, brush, new RectangleF(0f, HeaderHeight, bounds.Width, VersionHeight), layout);
            }
        }
    }
}
