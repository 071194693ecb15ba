/*
 * A flat button that paints everything itself: background, icon, text and focus ring, without
 * calling the base OnPaint. Mouse, focus and enabled overrides keep two flags, hovered and
 * pressed, and invalidate so OnPaint can pick a state color. ContentLayout chooses among three
 * arrangements and rewrites the alignment properties, which in turn drive the text format flags.
 * NavigationButtonStyle is an immutable preset that copies size, text, image, colors and layout
 * onto a button in one call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    public class IconTextButton : Button
    {
        private const int IconVerticalOffset = -1;
        private const int CenteredContentGap = 8;

        private ButtonContentLayout contentLayout;
        private bool isHovered;
        private bool isPressed;

        public IconTextButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = Color.FromArgb(0, 81, 202);
            ForeColor = Color.White;
            Font = new Font("Yu Gothic UI", 12F, FontStyle.Bold, GraphicsUnit.Point, 128);
            ImageAlign = ContentAlignment.MiddleLeft;
            TextAlign = ContentAlignment.MiddleRight;
            TextImageRelation = TextImageRelation.ImageBeforeText;
            Padding = new Padding(14, 0, 14, 0);
            DoubleBuffered = true;
        }

        /// <summary>
        /// Setting this rewrites ImageAlign, TextAlign and TextImageRelation, so later assignments
        /// to those properties override it.
        /// </summary>
        public ButtonContentLayout ContentLayout
        {
            get { return contentLayout; }
            set
            {
                contentLayout = value;
                ApplyContentLayout();
            }
        }

        /// <summary>
        /// ImageTextCentered and ImageLeftTextRight are matched explicitly. Any other value falls
        /// through to text-left, image-right.
        /// </summary>
        private void ApplyContentLayout()
        {
            if (contentLayout == ButtonContentLayout.ImageTextCentered)
            {
                ImageAlign = ContentAlignment.MiddleCenter;
                TextAlign = ContentAlignment.MiddleCenter;
                TextImageRelation = TextImageRelation.ImageBeforeText;
                return;
            }

            if (contentLayout == ButtonContentLayout.ImageLeftTextRight)
            {
                ImageAlign = ContentAlignment.MiddleLeft;
                TextAlign = ContentAlignment.MiddleRight;
                TextImageRelation = TextImageRelation.ImageBeforeText;
                return;
            }

            ImageAlign = ContentAlignment.MiddleRight;
            TextAlign = ContentAlignment.MiddleLeft;
            TextImageRelation = TextImageRelation.TextBeforeImage;
        }

        /// <summary>
        /// Three branches. The centered layout with an icon lays out icon and text as one block.
        /// Other layouts with an icon pin the icon to one padded edge. Without an icon, text fills
        /// the whole client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            Color backColor = ResolveBackColor();
            DrawSurface(pevent.Graphics, backColor);

            Image icon = Image;
            if (icon != null && contentLayout == ButtonContentLayout.ImageTextCentered)
            {
                DrawCenteredContent(pevent.Graphics, icon);
            }
            else if (icon != null)
            {
                // Any layout other than ImageLeftTextRight places the icon flush against the right
                // padding.
                int imageLeft = contentLayout == ButtonContentLayout.ImageLeftTextRight
                    ? Padding.Left
                    : Width - Padding.Right - icon.Width;
                // Example: Height 40 and a 16-pixel icon give (24 / 2) - 1 = 11.
                int imageTop = ((Height - icon.Height) / 2) + IconVerticalOffset;
                pevent.Graphics.DrawImage(icon, imageLeft, imageTop, icon.Width, icon.Height);
                // The text box spans the full padded width. Its alignment comes from TextAlign,
                // which the layouts set to the side opposite the icon.
                DrawText(pevent.Graphics, true);
            }
            else
            {
                DrawText(pevent.Graphics, false);
            }

            // The ring color is resolved against the state color just painted, so it follows hover
            // and press.
            if (Enabled && Focused && ShowFocusCues)
            {
                FocusVisuals.DrawRectangularRing(
                    pevent.Graphics,
                    ClientRectangle,
                    FocusVisuals.ResolveRingColor(backColor));
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            isHovered = true;
            Invalidate();
        }

        /// <summary>
        /// Pressed is cleared too, so leaving while the button is held does not keep the pressed
        /// look.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            isHovered = false;
            isPressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
            // Only an enabled left press shows the pressed state. The release below clears the
            // flag whatever the enabled state.
            if (Enabled && mevent.Button == MouseButtons.Left)
            {
                isPressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            base.OnMouseUp(mevent);
            if (mevent.Button == MouseButtons.Left)
            {
                isPressed = false;
                Invalidate();
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Disabling drops hover and press so the control repaints in its plain color.
            if (!Enabled)
            {
                isHovered = false;
                isPressed = false;
            }

            Invalidate();
        }

        /// <summary>
        /// Disabled ignores hover and press. Pressed wins over hovered. A FlatAppearance color left
        /// as Color.Empty falls back to a darkened or lightened BackColor.
        /// </summary>
        private Color ResolveBackColor()
        {
            if (!Enabled)
                return BackColor;

            if (isPressed)
                return ResolveStateColor(FlatAppearance.MouseDownBackColor, ControlPaint.Dark(BackColor));

            if (isHovered)
                return ResolveStateColor(FlatAppearance.MouseOverBackColor, ControlPaint.Light(BackColor));

            return BackColor;
        }

        private static Color ResolveStateColor(Color configuredColor, Color fallbackColor)
        {
            return configuredColor == Color.Empty ? fallbackColor : configuredColor;
        }

        private void DrawSurface(Graphics graphics, Color backColor)
        {
            using (var backBrush = new SolidBrush(backColor))
                graphics.FillRectangle(backBrush, ClientRectangle);

            // The constructor sets BorderSize to 0, so by default only the fill is drawn. The
            // border uses Width - 1 and Height - 1 to stay inside the client area.
            if (FlatAppearance.BorderSize <= 0)
                return;

            using (var borderPen = new Pen(FlatAppearance.BorderColor, FlatAppearance.BorderSize))
                graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Centers icon, gap and text as one block, and ignores TextAlign and IconVerticalOffset.
        /// Example: Width 200, padding 14 each side, icon 16 and gap 8 allow 148 for text. Text
        /// measuring 60 gives a 84-wide block starting at (200 - 84) / 2 = 58, with text from 82.
        /// Longer text is clamped to 148 and ellipsized.
        /// </summary>
        private void DrawCenteredContent(Graphics graphics, Image icon)
        {
            int maxTextWidth = Math.Max(
                0,
                Width - Padding.Left - Padding.Right - icon.Width - CenteredContentGap);
            int textWidth = Math.Min(
                maxTextWidth,
                TextRenderer.MeasureText(
                    graphics,
                    Text,
                    Font,
                    new Size(int.MaxValue, Height),
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width);
            int contentWidth = icon.Width + CenteredContentGap + textWidth;
            int contentLeft = (Width - contentWidth) / 2;
            int imageTop = (Height - icon.Height) / 2;

            graphics.DrawImage(icon, contentLeft, imageTop, icon.Width, icon.Height);

            Rectangle textBounds = new Rectangle(
                contentLeft + icon.Width + CenteredContentGap,
                0,
                textWidth,
                Height);
            TextRenderer.DrawText(
                graphics,
                Text,
                Font,
                textBounds,
                ForeColor,
                TextFormatFlags.EndEllipsis |
                TextFormatFlags.NoPadding |
                TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// With an icon, the text box excludes the padding but not the icon's area. Without one, it
        /// uses the whole client rectangle.
        /// </summary>
        private void DrawText(Graphics graphics, bool hasImage)
        {
            Rectangle textBounds = hasImage 
                ? new Rectangle(Padding.Left, 0, Width - Padding.Left - Padding.Right, Height) 
                : ClientRectangle;
            TextRenderer.DrawText(
                graphics,
                Text,
                Font, 
                textBounds,
                ForeColor,
                GetTextFormatFlags());
        }

        /// <summary>
        /// Only MiddleLeft and MiddleCenter are mapped. Every other alignment, including top or
        /// bottom ones, right-aligns.
        /// </summary>
        private TextFormatFlags GetTextFormatFlags()
        {
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | 
                TextFormatFlags.SingleLine | 
                TextFormatFlags.VerticalCenter;

            if (TextAlign == ContentAlignment.MiddleLeft)
                return flags | TextFormatFlags.Default;

            if (TextAlign == ContentAlignment.MiddleCenter)
                return flags | TextFormatFlags.HorizontalCenter;

            return flags | TextFormatFlags.Right;
        }
    }

    /// <summary>
    /// Immutable preset for a navigation button. The factories fix layout, image, alignment and
    /// colors, and callers pass only text, size and position.
    /// </summary>
    internal sealed class NavigationButtonStyle
    {
        private static readonly Color BackArrowColor = Color.FromArgb(65, 70, 87);
        private static readonly Color PrimaryBackColor = Color.White;
        private static readonly Color PrimaryBackPressedColor = Color.FromArgb(245, 247, 251);
        private static readonly Color PrimaryTextColor = Color.FromArgb(98, 106, 124);
        private static readonly Color HighlightedNextTextColor = Color.White;
        private static readonly Color HighlightedNextColor = Color.FromArgb(0, 81, 202);
        private static readonly Color HighlightedNextPressedColor = Color.FromArgb(0, 73, 184);
        private static readonly Color DisabledNextColor = Color.FromArgb(176, 180, 192);
        private static readonly Color DisabledTextColor = Color.White;

        public NavigationButtonStyle(
            string text,
            int width,
            int height,
            int left,
            ButtonContentLayout contentLayout,
            Image image,
            ContentAlignment textAlign,
            ContentAlignment imageAlign,
            TextImageRelation textImageRelation,
            Color backColor,
            Color foreColor,
            Color mouseDownBackColor,
            bool enabled)
        {
            Text = text;
            Width = width;
            Height = height;
            Left = left;
            ContentLayout = contentLayout;
            Image = image;
            TextAlign = textAlign;
            ImageAlign = imageAlign;
            TextImageRelation = textImageRelation;
            BackColor = backColor;
            ForeColor = foreColor;
            MouseDownBackColor = mouseDownBackColor;
            Enabled = enabled;
        }

        public string Text { get; }
        public int Width { get; }
        public int Height { get; }
        public int Left { get; }
        public ButtonContentLayout ContentLayout { get; }
        public Image Image { get; }
        public ContentAlignment TextAlign { get; }
        public ContentAlignment ImageAlign { get; }
        public TextImageRelation TextImageRelation { get; }
        public Color BackColor { get; }
        public Color ForeColor { get; }
        public Color MouseDownBackColor { get; }
        public bool Enabled { get; }

        public static NavigationButtonStyle Back(string text, int width, int height, int left)
        {
            return new NavigationButtonStyle(
                text,
                width,
                height,
                left,
                ButtonContentLayout.ImageLeftTextRight,
                AppIconPainter.CreateArrowImage(16, 16, BackArrowColor, true),
                ContentAlignment.MiddleRight,
                ContentAlignment.MiddleLeft,
                TextImageRelation.ImageBeforeText,
                PrimaryBackColor,
                PrimaryTextColor,
                PrimaryBackPressedColor,
                true);
        }

        public static NavigationButtonStyle Troubleshooting(string text, int width, int height, int left)
        {
            return new NavigationButtonStyle(
                text,
                width,
                height,
                left,
                ButtonContentLayout.ImageLeftTextRight,
                AppIconPainter.CreateWarnImage(16, BackArrowColor),
                ContentAlignment.MiddleRight,
                ContentAlignment.MiddleLeft,
                TextImageRelation.ImageBeforeText,
                PrimaryBackColor,
                PrimaryTextColor,
                PrimaryBackPressedColor,
                true);
        }

        /// <summary>
        /// Has no image, so OnPaint draws the text alone across the client area, centered by the
        /// MiddleCenter TextAlign.
        /// </summary>
        public static NavigationButtonStyle PrimaryBack(
            string text,
            int width,
            int height,
            int left)
        {
            return new NavigationButtonStyle(
                text,
                width,
                height,
                left,
                ButtonContentLayout.ImageLeftTextRight,
                null,
                ContentAlignment.MiddleCenter,
                ContentAlignment.MiddleLeft,
                TextImageRelation.ImageBeforeText,
                PrimaryBackColor,
                PrimaryTextColor,
                PrimaryBackPressedColor,
                true);
        }

        public static NavigationButtonStyle Next(string text, int width, int height, int left)
        {
            return new NavigationButtonStyle(
                text,
                width,
                height,
                left,
                ButtonContentLayout.TextLeftImageRight,
                AppIconPainter.CreateArrowImage(16, 16, Color.White),
                ContentAlignment.MiddleLeft,
                ContentAlignment.MiddleRight,
                TextImageRelation.TextBeforeImage,
                HighlightedNextColor,
                HighlightedNextTextColor,
                HighlightedNextPressedColor,
                true);
        }

        /// <summary>
        /// The back color follows highlighted and the text color follows enabled. When not
        /// highlighted, MouseDownBackColor is Color.Empty, so a pressed button falls back to a
        /// darkened back color.
        /// </summary>
        public static NavigationButtonStyle PrimaryNext(
            string text,
            int width,
            int height,
            int left,
            bool enabled,
            bool highlighted)
        {
            return new NavigationButtonStyle(
                text,
                width,
                height,
                left,
                ButtonContentLayout.TextLeftImageRight,
                null,
                ContentAlignment.MiddleCenter,
                ContentAlignment.MiddleRight,
                TextImageRelation.TextBeforeImage,
                highlighted ? HighlightedNextColor : DisabledNextColor,
                enabled ? HighlightedNextTextColor : DisabledTextColor,
                highlighted ? HighlightedNextPressedColor : Color.Empty,
                enabled);
        }

        /// <summary>
        /// Copies every value except Enabled. Colors that PrimaryNext chose from its own flags stay
        /// as they were.
        /// </summary>
        public NavigationButtonStyle WithEnabled(bool enabled)
        {
            return new NavigationButtonStyle(
                Text,
                Width,
                Height,
                Left,
                ContentLayout,
                Image,
                TextAlign,
                ImageAlign,
                TextImageRelation,
                BackColor,
                ForeColor,
                MouseDownBackColor,
                enabled);
        }

        /// <summary>
        /// Layout is suspended while size, position and content change. Invalidate followed by
        /// Update then forces a synchronous repaint.
        /// </summary>
        public void ApplyTo(IconTextButton button)
        {
            button.SuspendLayout();
            button.Size = new Size(Width, Height);
            button.Left = Left;
            button.Text = Text;
            // ContentLayout must be set before the three alignment properties, because its setter
            // rewrites them. The explicit values here then win: PrimaryBack ends with centered
            // text despite its ImageLeftTextRight layout.
            button.ContentLayout = ContentLayout;
            button.Image = Image;
            button.TextAlign = TextAlign;
            button.ImageAlign = ImageAlign;
            button.TextImageRelation = TextImageRelation;
            button.BackColor = BackColor;
            button.ForeColor = ForeColor;
            button.FlatAppearance.MouseDownBackColor = MouseDownBackColor;
            button.Enabled = Enabled;
            button.ResumeLayout();
            button.Invalidate();
            button.Update();
        }
    }
}
