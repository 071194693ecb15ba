/*
 * Shared focus-ring drawing for custom controls. Both ring methods shrink the client rectangle by
 * an inset, skip drawing when nothing is left, and restore the caller's smoothing mode afterwards.
 * ResolveRingColor picks a ring color that contrasts with a background.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FwUpdateTool.Controls
{
    internal static class FocusVisuals
    {
        public const int RingThickness = 2;
        public const int DefaultInset = 2;

        public static readonly Color AccentColor = Color.FromArgb(0, 81, 202);

        /// <summary>
        /// Weighted brightness below 140 counts as dark. For AccentColor itself, 0 + 47.5 + 23.0 =
        /// 70.6, so a ring on an accent background is white, while a white background gets the
        /// accent ring.
        /// </summary>
        public static Color ResolveRingColor(Color backColor)
        {
            return IsDark(backColor) ? Color.White : AccentColor;
        }

        private static bool IsDark(Color color)
        {
            return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) < 140;
        }

        public static void DrawRectangularRing(
            Graphics graphics,
            Rectangle clientRectangle,
            Color ringColor,
            int inset = DefaultInset)
        {
            Rectangle ringBounds = GetRingBounds(clientRectangle, inset);
            if (ringBounds.Width <= 0 || ringBounds.Height <= 0)
                return;

            // Square rings are drawn without antialiasing to keep them crisp, while rounded rings
            // use AntiAlias. Each method restores the previous mode so the caller's later drawing
            // is unaffected.
            SmoothingMode previousSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.None;

            using (var ringPen = new Pen(ringColor, RingThickness))
                graphics.DrawRectangle(ringPen, ringBounds);

            graphics.SmoothingMode = previousSmoothingMode;
        }

        public static void DrawRoundedRing(
            Graphics graphics,
            Rectangle clientRectangle,
            int cornerRadius,
            Color ringColor,
            int inset = DefaultInset)
        {
            Rectangle ringBounds = GetRingBounds(clientRectangle, inset);
            if (ringBounds.Width <= 0 || ringBounds.Height <= 0)
                return;

            SmoothingMode previousSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (GraphicsPath ringPath = CreateRoundedRectanglePath(ringBounds, cornerRadius))
            using (var ringPen = new Pen(ringColor, RingThickness))
                graphics.DrawPath(ringPen, ringPath);

            graphics.SmoothingMode = previousSmoothingMode;
        }
        /// <summary>
        /// DrawRectangle covers width + 1 pixels, so the extra 1 keeps the right and bottom edges
        /// as far in as the left and top. With a 100x30 client and inset 2, the result is
        /// 2,2,95,25.
        /// </summary>
        private static Rectangle GetRingBounds(Rectangle clientRectangle, int inset)
        {
            Rectangle ringBounds = Rectangle.Inflate(clientRectangle, -inset, -inset);
            ringBounds.Width -= 1;
            ringBounds.Height -= 1;
            return ringBounds;
        }

        /// <summary>
        /// The diameter is clamped to the shorter side, and a non-positive one falls back to a
        /// plain rectangle. The arcs run clockwise from the top-left, and GraphicsPath joins them
        /// with straight edges. The caller disposes the returned path.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0)
            {
                path.AddRectangle(bounds);
                path.CloseFigure();
                return path;
            }
            var arc = new Rectangle(bounds.X, bounds.Y, diameter, diameter);

            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.X;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();

            return path;
        }
    }
}
