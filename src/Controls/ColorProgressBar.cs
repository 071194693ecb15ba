using System;
using System.Drawing;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    /// <summary>
    /// Flat progress bar painted in two colors: the whole client area is the track, and the left
    /// share for Value out of 100 is the bar. It draws the same on every theme, unlike the native
    /// ProgressBar, which ignores colors under visual styles.
    /// </summary>
    public class ColorProgressBar : Control
    {
        private const int Maximum = 100;

        private int value;
        private ProgressBarStyle style = ProgressBarStyle.Continuous;
        private Color barColor = Color.FromArgb(0, 81, 202);
        private Color trackColor = Color.FromArgb(212, 212, 217);

        public ColorProgressBar()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw,
                true);
            // Like a ProgressBar, it only shows state and never takes focus.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        /// <summary>
        /// Percent from 0 to 100; values outside are clamped, so 130 shows a full bar and -5 an
        /// empty one.
        /// </summary>
        public int Value
        {
            get { return value; }
            set
            {
                int clamped = Math.Max(0, Math.Min(Maximum, value));
                if (this.value == clamped)
                    return;

                this.value = clamped;
                Invalidate();
            }
        }

        /// <summary>
        /// Kept for the designer, which sets it as on a ProgressBar; every style paints the same
        /// continuous fill.
        /// </summary>
        public ProgressBarStyle Style
        {
            get { return style; }
            set { style = value; }
        }

        public Color BarColor
        {
            get { return barColor; }
            set
            {
                barColor = value;
                Invalidate();
            }
        }

        public Color TrackColor
        {
            get { return trackColor; }
            set
            {
                trackColor = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle bounds = ClientRectangle;
            using (var trackBrush = new SolidBrush(trackColor))
                e.Graphics.FillRectangle(trackBrush, bounds);

            // Integer division rounds the filled width down, so 58 on a 620-wide bar fills 359
            // pixels and only 100 fills the whole track.
            int filledWidth = bounds.Width * value / Maximum;
            if (filledWidth <= 0)
                return;

            using (var barBrush = new SolidBrush(barColor))
                e.Graphics.FillRectangle(barBrush, bounds.X, bounds.Y, filledWidth, bounds.Height);
        }
    }
}
