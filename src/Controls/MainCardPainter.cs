/*
 * Lays out and paints the main device card's header: a centered row holding the logo (image or
 * title), the connection icons and a battery gauge, with a version line beneath it. ApplyLayout
 * makes the header picture box tall enough for the 32 px icon row plus a 16 px version row, and
 * centers a fixed 210 px device image below it. DrawHeader first sums the row's width from the
 * same flags it then draws by, so the centering math and the drawing cursor must change together.
 * DrawLogo is internal static and needs only the state and a left edge, so it can be called
 * outside DrawHeader.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    internal sealed class MainCardPainter : DeviceCardPainterBase
    {
        /// <summary>
        /// Pixel sizes of the layout; the literals 8, 16 and 88 in the methods below are gaps and
        /// sums of these, so change both together.
        /// </summary>
        private const int CardPadding = 24;
        private const int HeaderHeight = 32;
        private const int HeaderGap = 8;
        private const int LogoWidth = 84;
        private const int ConnectionIconSize = 32;
        private const int DualSeparatorWidth = 16;
        private const int BatteryWidth = 24;
        private const int BatteryHeight = 10;
        private const int ImageTopGap = 16;
        private const int ImageSize = 210;

        public override int Padding
        {
            get { return CardPadding; }
        }

        /// <summary>
        /// The header spans the inner width and is HeaderHeight + 16 tall, the extra 16 px holding
        /// the version line drawn at y = HeaderHeight. The image starts 16 px below the header and
        /// is centered: on a 300 px card innerWidth is 252, so the image lands at (45, 88). A card
        /// narrower than the image plus padding pins it to the left padding instead of giving a
        /// negative offset.
        /// </summary>
        public override void ApplyLayout(Size cardSize, PictureBox header, PictureBox device)
        {
            int innerWidth = Math.Max(0, cardSize.Width - (CardPadding * 2));
            int imageTop = CardPadding + HeaderHeight + 16 + ImageTopGap;
            int imageLeft = CardPadding + Math.Max(0, (innerWidth - ImageSize) / 2);

            header.Location = new Point(CardPadding, CardPadding);
            header.Size = new Size(innerWidth, HeaderHeight + 16);
            device.Location = new Point(imageLeft, imageTop);
            device.Size = new Size(ImageSize, ImageSize);
        }

        public override void DrawHeader(Graphics graphics, Rectangle bounds, DeviceCardPaintState state)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // The icon pair needs Bluetooth shown at all; UseWirelessIcon only matters when the
            // pair is not drawn.
            bool showDual = state.ShowBluetoothIcon && state.ShowDualConnectionIcons;
            // 88 is the 8 px gap plus icon, separator and icon (8 + 32 + 16 + 32); a single icon
            // needs 8 + 32 = 40.
            int connectionWidth = state.ShowBluetoothIcon
                ? (showDual ? 88 : 8 + ConnectionIconSize)
                : 0;
            // A battery flag with blank text draws no gauge and reserves no width.
            bool showBattery = state.ShowBatteryIcon && !String.IsNullOrWhiteSpace(state.BatteryText);
            int batteryWidth = showBattery ? 8 + BatteryWidth : 0;
            int contentWidth = LogoWidth + connectionWidth + batteryWidth;
            // With a 252 px header, dual icons and a battery give 84 + 88 + 32 = 204, so drawing
            // starts at 24. A row wider than the bounds starts at 0 and runs off the right side.
            float left = Math.Max(0f, (bounds.Width - contentWidth) / 2f);

            DrawLogo(graphics, state, left);

            // cursorX must advance by exactly the widths counted in contentWidth above, or the row
            // drifts off center.
            float cursorX = left + LogoWidth;
            if (state.ShowBluetoothIcon)
            {
                cursorX += 8f;
                if (showDual)
                {
                    AppIconPainter.DrawBluetoothIcon(graphics, cursorX, 0f, ConnectionIconSize, state.ConnectionIconColor);
                    cursorX += ConnectionIconSize;

                    DrawConnectionSeparator(graphics, cursorX, DualSeparatorWidth, state.ConnectionIconColor);
                    cursorX += DualSeparatorWidth;

                    DrawWirelessConnectionIcon(graphics, cursorX, state.ConnectionIconColor);
                    cursorX += ConnectionIconSize;
                }
                else if (state.UseWirelessIcon)
                {
                    DrawWirelessConnectionIcon(graphics, cursorX, state.ConnectionIconColor);
                    cursorX += ConnectionIconSize;
                }
                else
                {
                    AppIconPainter.DrawBluetoothIcon(graphics, cursorX, 0f, ConnectionIconSize, state.ConnectionIconColor);
                    cursorX += ConnectionIconSize;
                }
            }

            if (showBattery)
            {
                cursorX += 8f;
                // y = 11 centers the 10 px gauge in the 32 px row; the 24 and 10 repeat
                // BatteryWidth and BatteryHeight.
                AppIconPainter.DrawBatteryIcon32(
                    graphics,
                    cursorX,
                    11f,
                    24f,
                    10f,
                    state.BatteryForeColor,
                    ParseBatteryPercent(state.BatteryText));
            }

            DrawVersionText(graphics, bounds, state);
        }

        /// <summary>
        /// Draws the glyph 22 px square, inset 5 px on each side, so it fills the same 32 px cell
        /// as the Bluetooth icon.
        /// </summary>
        private static void DrawWirelessConnectionIcon(Graphics graphics, float left, Color color)
        {
            float iconInset = 5f;
            float iconSize = ConnectionIconSize - (iconInset * 2f);
            AppIconPainter.DrawWirelessIcon24(graphics, left + iconInset, iconInset, iconSize, color);
        }

        /// <summary>
        /// Draws a centered slash in a cell of the given width and one icon tall, between the two
        /// connection icons.
        /// </summary>
        private static void DrawConnectionSeparator(Graphics graphics, float left, float width, Color color)
        {
            using (var font = new Font("Yu Gothic UI", 16f, FontStyle.Regular, GraphicsUnit.Point, 128))
            using (var brush = new SolidBrush(color))
            using (var layout = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.DrawString("/", font, brush, new RectangleF(left, 0f, width, ConnectionIconSize), layout);
            }
        }

        /// <summary>
        /// With a logo image, scales it to fit the 84 × 32 logo box at an opacity picked from the
        /// notice style, and skips the title. Otherwise draws the device title centered in that box
        /// with ellipsis trimming; with neither, the slot stays empty though DrawHeader still
        /// reserves its width.
        /// </summary>
        internal static void DrawLogo(Graphics graphics, DeviceCardPaintState state, float left)
        {
            if (state.LogoImage != null)
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                DrawLogoImage(
                    graphics,
                    state.LogoImage,
                    GetImageFitRectangle(state.LogoImage, new RectangleF(left, 0f, LogoWidth, HeaderHeight)),
                    GetMutedImageOpacity(state.NoticeStyle));
                return;
            }

            if (String.IsNullOrWhiteSpace(state.DeviceTitle))
            {
                return;
            }

            using (var font = new Font("Yu Gothic UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 128))
            using (var brush = new SolidBrush(state.HeaderForeColor))
            using (var layout = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter
            })
            {
                graphics.DrawString(state.DeviceTitle, font, brush, new RectangleF(left, 0f, LogoWidth, HeaderHeight), layout);
            }
        }

        /// <summary>
        /// Draws right-aligned text in the 16 px strip under the icon row, from x = 16 to the
        /// header's right edge, in the version color only for UpdateAvailable cards. Text splits at
        /// its first colon, keeping one following space with the label: "Version: 1.2.3" gives
        /// label "Version: " and value "1.2.3". The value sits flush right and the label directly
        /// to its left, each in a rectangle of its measured width.
        /// </summary>
        private static void DrawVersionText(Graphics graphics, Rectangle bounds, DeviceCardPaintState state)
        {
            if (String.IsNullOrWhiteSpace(state.VersionText))
            {
                return;
            }

            using (var font = new Font("Yu Gothic UI", 7f, FontStyle.Bold, GraphicsUnit.Point, 128))
            using (var versionBrush = new SolidBrush(state.VersionForeColor))
            using (var fallbackBrush = new SolidBrush(state.HeaderForeColor))
            using (var layout = new StringFormat
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter
            })
            {
                Brush brush = state.NoticeStyle == DeviceNoticeStyle.UpdateAvailable ? versionBrush : fallbackBrush;
                var layoutRect = new RectangleF(16f, HeaderHeight, bounds.Width - 16f, 16f);
                string raw = state.VersionText ?? String.Empty;
                string label = String.Empty;
                string value = raw;
                int colonIndex = raw.IndexOf(':');
                if (colonIndex >= 0)
                {
                    int labelLength = colonIndex + 1;
                    if (labelLength < raw.Length && raw[labelLength] == ' ')
                    {
                        labelLength++;
                    }

                    label = raw.Substring(0, labelLength);
                    value = raw.Substring(labelLength);
                }

                // No colon means no label, so the whole text is drawn as one right-aligned string.
                if (String.IsNullOrEmpty(label))
                {
                    graphics.DrawString(raw, font, brush, layoutRect, layout);
                    return;
                }

                SizeF valueSize = graphics.MeasureString(value, font);
                SizeF labelSize = graphics.MeasureString(label, font);
                float rightEdge = layoutRect.X + layoutRect.Width;
                float valueLeft = rightEdge - valueSize.Width;
                float labelLeft = valueLeft - labelSize.Width;
                // When label and value together don't fit, one shared rectangle lets ellipsis
                // trimming shorten the text.
                if (labelLeft < layoutRect.X)
                {
                    graphics.DrawString(raw, font, brush, layoutRect, layout);
                    return;
                }

                graphics.DrawString(label, font, brush, new RectangleF(labelLeft, layoutRect.Y, labelSize.Width, 16f), layout);
                graphics.DrawString(value, font, brush, new RectangleF(valueLeft, layoutRect.Y, valueSize.Width, 16f), layout);
            }
        }

        /// <summary>
        /// Surrounding spaces and trailing percent signs are removed, then the number is clamped to
        /// 0–100: "85%" gives 85, "120" gives 100, "-5" gives 0. Blank or non-numeric text shows a
        /// full gauge.
        /// </summary>
        private static int ParseBatteryPercent(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return 100;
            }

            int parsed;
            if (!int.TryParse(value.Trim().TrimEnd('%'), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return 100;
            }

            return Math.Max(0, Math.Min(100, parsed));
        }
    }
}
