using System.Drawing;
using System.Drawing.Drawing2D;

namespace FwUpdateTool.Controls
{
    /// <summary>
    /// Vector icons drawn with GDI+ so they stay sharp at any size and take any color. Each glyph
    /// is laid out on a square design grid (24 units unless said otherwise) that is scaled onto
    /// the requested box. Methods named Create return a new bitmap the caller owns.
    /// </summary>
    internal static class AppIconPainter
    {
        private const float Grid = 24f;

        /// <summary>
        /// Horizontal arrow for the navigation buttons; it points right unless pointsLeft is set.
        /// The 16-unit grid is stretched to the bitmap, so a non-square size widens the arrow.
        /// </summary>
        public static Bitmap CreateArrowImage(int width, int height, Color color, bool pointsLeft = false)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var pen = CreateRoundPen(color, 1.75f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.ScaleTransform(width / 16f, height / 16f);
                if (pointsLeft)
                {
                    // Mirrors the right-pointing arrow around the grid's vertical center line.
                    graphics.TranslateTransform(16f, 0f);
                    graphics.ScaleTransform(-1f, 1f);
                }

                graphics.DrawLine(pen, 2.5f, 8f, 13f, 8f);
                graphics.DrawLines(pen, new[] { new PointF(8.5f, 3.5f), new PointF(13f, 8f), new PointF(8.5f, 12.5f) });
            }

            return bitmap;
        }

        /// <summary>
        /// Warning triangle drawn as an outline with the exclamation mark inside, all in one color.
        /// </summary>
        public static Bitmap CreateWarnImage(int size, Color color)
        {
            var bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var pen = CreateRoundPen(color, 1.75f))
            using (GraphicsPath triangle = CreateWarningTrianglePath())
            {
                BeginGrid(graphics, 0f, 0f, size);
                graphics.DrawPath(pen, triangle);
                DrawExclamation(graphics, color, 9.5f, 14f, 17.25f);
            }

            return bitmap;
        }

        /// <summary>
        /// Warning triangle filled with foreColor and the exclamation mark drawn in backColor, for
        /// buttons whose own color is backColor.
        /// </summary>
        public static Bitmap CreateWarnImage(int size, Color foreColor, Color backColor)
        {
            var bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(foreColor))
            using (var pen = CreateRoundPen(foreColor, 1.75f))
            using (GraphicsPath triangle = CreateWarningTrianglePath())
            {
                BeginGrid(graphics, 0f, 0f, size);
                graphics.FillPath(brush, triangle);
                // The outline rounds the filled triangle's corners to match the outlined variant.
                graphics.DrawPath(pen, triangle);
                DrawExclamation(graphics, backColor, 9.5f, 14f, 17.25f);
            }

            return bitmap;
        }

        public static void DrawToastCheck24(Graphics graphics, float x, float y, float size, Color color)
        {
            GraphicsState state = graphics.Save();
            DrawToastCircle(graphics, x, y, size, color);
            using (var pen = CreateRoundPen(Color.White, 2.4f))
            {
                graphics.DrawLines(pen, new[] { new PointF(7f, 12.5f), new PointF(10.5f, 16f), new PointF(17f, 8.5f) });
            }

            graphics.Restore(state);
        }

        public static void DrawToastInfo24(Graphics graphics, float x, float y, float size, Color color)
        {
            GraphicsState state = graphics.Save();
            DrawToastCircle(graphics, x, y, size, color);
            using (var pen = CreateRoundPen(Color.White, 2.4f))
            using (var brush = new SolidBrush(Color.White))
            {
                graphics.FillEllipse(brush, 10.5f, 5.5f, 3f, 3f);
                graphics.DrawLine(pen, 12f, 11f, 12f, 18f);
            }

            graphics.Restore(state);
        }

        public static void DrawToastWarn24(Graphics graphics, float x, float y, float size, Color color)
        {
            GraphicsState state = graphics.Save();
            DrawToastCircle(graphics, x, y, size, color);
            DrawExclamation(graphics, Color.White, 6f, 13f, 17.5f);
            graphics.Restore(state);
        }

        /// <summary>
        /// Light-bulb outline at a fixed size of about 17 x 24 pixels, with its top-left corner at
        /// (x, y); it has no size argument because the card places it at fixed offsets.
        /// </summary>
        public static void DrawHintIcon(Graphics graphics, float x, float y, Color color)
        {
            GraphicsState state = graphics.Save();
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TranslateTransform(x, y);
            using (var pen = CreateRoundPen(color, 1.6f))
            using (var bulb = new GraphicsPath())
            {
                // The bulb is three quarters of a circle open at the bottom, from 135 degrees
                // (lower left) clockwise over the top to 45 degrees (lower right), closed by the
                // neck below it.
                bulb.AddArc(0.8f, 0.8f, 15.7f, 15.7f, 135f, 270f);
                bulb.AddLine(14.2f, 14.2f, 12f, 17.8f);
                bulb.AddLine(12f, 17.8f, 5.3f, 17.8f);
                bulb.CloseFigure();
                graphics.DrawPath(pen, bulb);
                graphics.DrawLine(pen, 5.8f, 20.6f, 11.5f, 20.6f);
                graphics.DrawLine(pen, 7f, 23.2f, 10.3f, 23.2f);
            }

            graphics.Restore(state);
        }

        public static void DrawBluetoothIcon(Graphics graphics, float x, float y, float size, Color color)
        {
            GraphicsState state = graphics.Save();
            BeginGrid(graphics, x, y, size);
            using (var pen = CreateRoundPen(color, 1.8f))
            {
                // The rune in one stroke: from the lower-left tick across the spine to the upper
                // point, to the spine's top, down the spine, out to the lower point and back across
                // to the upper-left tick.
                graphics.DrawLines(pen, new[]
                {
                    new PointF(7f, 16.5f),
                    new PointF(16.5f, 7.5f),
                    new PointF(12f, 3f),
                    new PointF(12f, 21f),
                    new PointF(16.5f, 16.5f),
                    new PointF(7f, 7.5f)
                });
            }

            graphics.Restore(state);
        }

        /// <summary>
        /// Broadcast symbol: a dot with two arcs opening upward, all centred on the grid's lower
        /// middle.
        /// </summary>
        public static void DrawWirelessIcon24(Graphics graphics, float x, float y, float size, Color color)
        {
            GraphicsState state = graphics.Save();
            BeginGrid(graphics, x, y, size);
            using (var pen = CreateRoundPen(color, 2.2f))
            using (var brush = new SolidBrush(color))
            {
                const float centerX = 12f;
                const float centerY = 18.5f;
                graphics.FillEllipse(brush, centerX - 2f, centerY - 2f, 4f, 4f);
                // 225 to 315 degrees is the upper quarter of each circle.
                graphics.DrawArc(pen, centerX - 6f, centerY - 6f, 12f, 12f, 225f, 90f);
                graphics.DrawArc(pen, centerX - 11f, centerY - 11f, 22f, 22f, 225f, 90f);
            }

            graphics.Restore(state);
        }

        /// <summary>
        /// Battery outline with its terminal on the right and a fill for percent (0 to 100) of the
        /// inside; the whole icon, terminal included, fits in width x height.
        /// </summary>
        public static void DrawBatteryIcon32(Graphics graphics, float x, float y, float width, float height, Color color, int percent)
        {
            GraphicsState state = graphics.Save();
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            const float penWidth = 1.2f;
            const float terminalWidth = 2f;
            const float inset = 1.2f;
            float bodyWidth = width - terminalWidth;
            using (var pen = new Pen(color, penWidth))
            using (var brush = new SolidBrush(color))
            {
                // The outline is drawn half a pen width inside, so the stroke stays in the box.
                float half = penWidth / 2f;
                graphics.DrawRectangle(pen, x + half, y + half, bodyWidth - penWidth, height - penWidth);
                graphics.FillRectangle(brush, x + bodyWidth, y + (height * 0.3f), terminalWidth, height * 0.4f);

                float innerWidth = bodyWidth - (2f * (penWidth + inset));
                float fillWidth = innerWidth * percent / 100f;
                if (fillWidth > 0f)
                {
                    graphics.FillRectangle(
                        brush,
                        x + penWidth + inset,
                        y + penWidth + inset,
                        fillWidth,
                        height - (2f * (penWidth + inset)));
                }
            }

            graphics.Restore(state);
        }

        /// <summary>
        /// Sets antialiasing and maps the 24-unit grid onto a size-pixel square at (x, y); callers
        /// that draw into someone else's Graphics save and restore its state around this.
        /// </summary>
        private static void BeginGrid(Graphics graphics, float x, float y, float size)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TranslateTransform(x, y);
            graphics.ScaleTransform(size / Grid, size / Grid);
        }

        private static void DrawToastCircle(Graphics graphics, float x, float y, float size, Color color)
        {
            BeginGrid(graphics, x, y, size);
            using (var brush = new SolidBrush(color))
            {
                graphics.FillEllipse(brush, 0f, 0f, Grid, Grid);
            }
        }

        /// <summary>
        /// Vertical bar from top to bottom on the grid's center line, with a dot centred at dotY.
        /// </summary>
        private static void DrawExclamation(Graphics graphics, Color color, float top, float bottom, float dotY)
        {
            using (var pen = CreateRoundPen(color, 2.4f))
            using (var brush = new SolidBrush(color))
            {
                graphics.DrawLine(pen, 12f, top, 12f, bottom);
                graphics.FillEllipse(brush, 10.5f, dotY - 1.5f, 3f, 3f);
            }
        }

        private static GraphicsPath CreateWarningTrianglePath()
        {
            var path = new GraphicsPath();
            path.AddPolygon(new[] { new PointF(12f, 3f), new PointF(22f, 20.5f), new PointF(2f, 20.5f) });
            return path;
        }

        private static Pen CreateRoundPen(Color color, float width)
        {
            return new Pen(color, width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
        }
    }
}
