/*
 * Draws a clickable, focusable device card: a rounded white panel holding a header picture and a
 * device picture, with a notice row (icon plus text) placed below the panel. An IDeviceCardPainter
 * chosen by LayoutMode places the header and device pictures, supplies the padding and draws the
 * header from a DeviceCardPaintState snapshot of this control's fields. NoticeStyle sets shared
 * state that the paint handlers read later: header colors, notice icon color, notice text color
 * and device image opacity. Changes to CardSize, LayoutMode, NoticeText or NoticeStyle rerun the
 * notice layout, which shrinks the font until the text fits and centers icon and text under the
 * card. Clicks on the card or any child, and Enter or Space while focused, raise CardButtonClick.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    public class DeviceStatusCard : UserControl
    {
        /// <summary>
        /// The rounded card surface, clipped to its rounded outline by UpdateCardRegion. The header
        /// and device pictures are its children; the notice icon and text belong to the control
        /// itself so they can sit below the panel's clipped area.
        /// </summary>
        private readonly Panel pnlCard;

        private readonly PictureBox picHeader;
        private readonly PictureBox picDevice;
        private readonly PictureBox picNoticeIcon;
        private readonly Label lblNoticeText;

        private DeviceNoticeStyle noticeStyle = DeviceNoticeStyle.Warning;
        /// <summary>
        /// The icon's own visibility as the style sets it; Visible reads false while the card or
        /// its form is hidden, which would lay the notice out without its icon.
        /// </summary>
        private bool noticeIconShown;

        private static readonly Color DefaultHeaderColor = Color.FromArgb(95, 102, 119);
        private static readonly Color MutedHeaderColor = Color.FromArgb(167, 170, 181);
        private static readonly Color UpdateAvailableColor = Color.FromArgb(49, 130, 206);
        private static readonly Color WarningColor = Color.FromArgb(237, 73, 73);
        private static readonly Color ErrorColor = Color.FromArgb(205, 48, 48);
        private static readonly Color SuccessColor = Color.FromArgb(56, 161, 105);
        private static readonly Color LowBatteryColor = Color.FromArgb(229, 62, 62);
        private static readonly Color HintIconColor = MutedHeaderColor;
        /// <summary>
        /// Used only for the constructor's starting positions; later layout takes its padding from
        /// the current painter through GetCardPadding.
        /// </summary>
        private const int CardPadding = 24;
        private const int CardBorderWidth = 3;
        private const int CardCornerRadius = 16;
        private const int HeaderHeight = 32;
        private const int VersionHeight = 16;
        private const int NoticeTopGap = 8;
        private const int NoticeIconSize = 20;
        private const int NoticeIconGap = 4;
        /// <summary>
        /// Height of the notice row: the control is this much plus NoticeTopGap taller than the
        /// card, and wrapped notice text must fit within it.
        /// </summary>
        private const int NoticeHeight = 44;
        /// <summary>
        /// Font search bounds: the first pass tries 11 down to 8 in 0.5 steps for one line, and the
        /// second tries 11 down to 6 allowing up to two wrapped lines.
        /// </summary>
        private const int NoticeMaxLines = 2;
        private const float NoticeMaxFontSize = 11F;
        private const float NoticeMinFontSize = 6F;
        private const float NoticeOneLineMinFontSize = 8F;

        private Image logoImage;
        /// <summary>
        /// Starts as a 1x1 transparent bitmap, and the DeviceImage setter swaps null for another
        /// one, so painting always has an image.
        /// </summary>
        private Image deviceImage = CreateDefaultDeviceImage(1, 1);
        private bool useBridgeEIcon;
        private bool showBluetoothIcon = true;
        private bool useWirelessIcon;
        private bool showDualConnectionIcons;
        private bool showHintIcon;
        private bool showBatteryIcon = true;
        private string deviceTitle = string.Empty;
        private string versionText = "Ver: -";
        private string batteryText = string.Empty;
        private DeviceStatusCardLayoutMode layoutMode;
        /// <summary>
        /// The 337 height matches the literal notice positions in the constructor, which hold until
        /// the first UpdateNoticeLayout.
        /// </summary>
        private Size cardSize = new Size(258, 337);
        /// <summary>
        /// Replaced only through the LayoutMode setter, which ignores assignments of the current
        /// mode.
        /// </summary>
        private IDeviceCardPainter cardPainter = new MainCardPainter();
        /// <summary>
        /// These colors are written by ApplyNoticeStyle and SetHeaderColors and read only at paint
        /// time, so every change needs an Invalidate on the control that paints it.
        /// </summary>
        private Color noticeIconBackColor = WarningColor;
        private Color headerForeColor = DefaultHeaderColor;
        private Color connectionIconColor = MutedHeaderColor;
        private Color batteryForeColor = DefaultHeaderColor;
        private Color versionForeColor = DefaultHeaderColor;
        /// <summary>
        /// Side of the square at the bottom-right corner of picDevice in which the hint icon is
        /// drawn.
        /// </summary>
        private const float HintIconBoxSize = 32f;
        /// <summary>
        /// Raised with this card as sender, whichever child was clicked.
        /// </summary>
        public event EventHandler CardButtonClick;

        public DeviceStatusCard()
        {
            BackColor = Color.Transparent;
            // Temporary size; the CardSize assignment at the end of the constructor resizes the
            // control to the card plus the notice row.
            Size = new Size(258, 377);

            // Panel size is reapplied in ApplyCardLayout whenever CardSize or LayoutMode changes.
            pnlCard = new Panel
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                Location = new Point(0, 0),
                Size = this.cardSize
            };
            pnlCard.Paint += PnlCard_Paint;

            picHeader = new PictureBox
            {
                Location = new Point(CardPadding, CardPadding),
                Size = new Size(210, HeaderHeight + VersionHeight)
            };
            picHeader.Paint += PicHeader_Paint;

            picDevice = new PictureBox
            {
                Location = new Point(CardPadding, 88),
                Size = new Size(210, 210),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            picDevice.Paint += PicDevice_Paint;

            picNoticeIcon = new PictureBox
            {
                Location = new Point(CardPadding, 337 + NoticeTopGap + 4),
                Size = new Size(NoticeIconSize, NoticeIconSize)
            };
            picNoticeIcon.Paint += PicNoticeIcon_Paint;

            lblNoticeText = new Label
            {
                AutoSize = false,
                AutoEllipsis = false,
                Font = new Font("Yu Gothic UI", NoticeMaxFontSize, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128))),
                ForeColor = WarningColor,
                Location = new Point(CardPadding + NoticeIconSize + NoticeIconGap, 337 + NoticeTopGap),
                Size = new Size(178, NoticeHeight),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The notice icon and text are added to the control rather than pnlCard because the
            // panel's Region clips anything outside the rounded card.
            pnlCard.Controls.Add(picHeader);
            pnlCard.Controls.Add(picDevice);
            Controls.Add(pnlCard);
            Controls.Add(picNoticeIcon);
            Controls.Add(lblNoticeText);
            // Selectable with TabStop lets the card take focus, which the KeyDown handler and the
            // focus ring depend on.
            Cursor = Cursors.Hand;
            TabStop = true;
            SetStyle(ControlStyles.Selectable, value: true);

            RegisterCardButtonEvents();

            // Assigning through the properties rather than the fields runs their side effects: a
            // 170x186 placeholder image, style colors with a notice layout, and then the full card
            // layout.
            DeviceImage = CreateDefaultDeviceImage(170, 186);
            NoticeStyle = DeviceNoticeStyle.Warning;
            CardSize = this.cardSize;
        }

        /// <summary>
        /// Header setters coerce null to empty and repaint only picHeader, because the header is
        /// drawn from a fresh CreatePaintState snapshot on each paint.
        /// </summary>
        [System.ComponentModel.Browsable(true)] public string DeviceTitle { get { return deviceTitle; } set { deviceTitle = value ?? string.Empty; picHeader.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public Image LogoImage { get { return logoImage; } set { logoImage = value; picHeader.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public bool UseBridgeEIcon { get { return useBridgeEIcon; } set { if (useBridgeEIcon == value) return; useBridgeEIcon = value; picHeader.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public bool ShowBluetoothIcon { get { return showBluetoothIcon; } set { if (showBluetoothIcon == value) return; showBluetoothIcon = value; picHeader.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public bool UseWirelessIcon { get { return useWirelessIcon; } set { if (useWirelessIcon == value) return; useWirelessIcon = value; picHeader.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public bool ShowDualConnectionIcons { get { return showDualConnectionIcons; } set { if (showDualConnectionIcons == value) return; showDualConnectionIcons = value; picHeader.Invalidate(); } }
        /// <summary>
        /// Repaints picDevice rather than the header, because the hint icon is drawn over the
        /// device image.
        /// </summary>
        [System.ComponentModel.Browsable(true)] public bool ShowHintIcon { get { return showHintIcon; } set { if (showHintIcon == value) return; showHintIcon = value; picDevice.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public bool ShowBatteryIcon { get { return showBatteryIcon; } set { if (showBatteryIcon == value) return; showBatteryIcon = value; picHeader.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public string VersionText { get { return versionText; } set { versionText = value ?? string.Empty; picHeader.Invalidate(); } }
        [System.ComponentModel.Browsable(true)] public string BatteryText { get { return batteryText; } set { batteryText = value ?? string.Empty; picHeader.Invalidate(); } }

        [System.ComponentModel.Browsable(true)]
        public DeviceStatusCardLayoutMode LayoutMode
        {
            get { return layoutMode; }
            set
            {
                if (layoutMode == value) return;
                layoutMode = value;
                // The new painter must be in place before ApplyCardLayout, which reads its layout
                // and padding.
                cardPainter = CreateCardPainter(layoutMode);
                ApplyCardLayout();
            }
        }

        [System.ComponentModel.Browsable(true)]
        public Size CardSize
        {
            get { return cardSize; }
            set
            {
                // No equality check, so assigning the current size still reruns the whole layout;
                // the constructor depends on this.
                cardSize = value;
                ApplyCardLayout();
            }
        }

        [System.ComponentModel.Browsable(true)]
        public Image DeviceImage
        {
            get { return deviceImage; }
            set
            {
                deviceImage = value ?? CreateDefaultDeviceImage(1, 1);
                // The PictureBox's own Image stays null so its Zoom drawing does not draw over
                // PicDevice_Paint, which draws the image itself with fitting and opacity.
                picDevice.Image = null;
                picDevice.Invalidate();
            }
        }

        [System.ComponentModel.Browsable(true)]
        public string NoticeText
        {
            // The label's Text is the only storage for the notice.
            get { return lblNoticeText.Text; }
            set
            {
                lblNoticeText.Text = value ?? string.Empty;
                // Font size and label width both depend on the text, so each change reruns the
                // layout.
                UpdateNoticeLayout();
            }
        }

        [System.ComponentModel.Browsable(true)]
        public string ImageOverlayText
        {
            get { return string.Empty; }
            set { }
        }

        [System.ComponentModel.Browsable(true)]
        public DeviceNoticeStyle NoticeStyle
        {
            get { return noticeStyle; }
            set
            {
                // Not guarded against the same value, so reassigning reapplies colors and layout.
                noticeStyle = value;
                ApplyNoticeStyle();
            }
        }

        /// <summary>
        /// Maps the style to the notice icon's visibility and color, the notice text color, and
        /// four header colors in the order logo, connection icon, battery, version. For example,
        /// UpdateAvailable gives a blue icon and text, a default-colored logo and blue connection,
        /// battery and version. Only the default branch hides the icon, and it leaves
        /// noticeIconBackColor unchanged.
        /// </summary>
        private void ApplyNoticeStyle()
        {
            switch (noticeStyle)
            {
                case DeviceNoticeStyle.Warning:
                    // Visible and noticeIconShown are set from one value so the layout, which
                    // reads the field, matches what is shown.
                    picNoticeIcon.Visible = noticeIconShown = true;
                    noticeIconBackColor = WarningColor;
                    lblNoticeText.ForeColor = WarningColor;
                    SetHeaderColors(MutedHeaderColor, WarningColor, MutedHeaderColor, MutedHeaderColor);
                    break;
                case DeviceNoticeStyle.Error:
                    picNoticeIcon.Visible = noticeIconShown = true;
                    noticeIconBackColor = ErrorColor;
                    lblNoticeText.ForeColor = ErrorColor;
                    SetHeaderColors(MutedHeaderColor, ErrorColor, MutedHeaderColor, MutedHeaderColor);
                    break;
                case DeviceNoticeStyle.Success:
                    picNoticeIcon.Visible = noticeIconShown = true;
                    noticeIconBackColor = DefaultHeaderColor;
                    lblNoticeText.ForeColor = DefaultHeaderColor;
                    SetHeaderColors(DefaultHeaderColor, DefaultHeaderColor, DefaultHeaderColor, DefaultHeaderColor);
                    break;
                case DeviceNoticeStyle.Info:
                    picNoticeIcon.Visible = noticeIconShown = true;
                    noticeIconBackColor = UpdateAvailableColor;
                    lblNoticeText.ForeColor = UpdateAvailableColor;
                    SetHeaderColors(DefaultHeaderColor, DefaultHeaderColor, DefaultHeaderColor, DefaultHeaderColor);
                    break;
                case DeviceNoticeStyle.UpdateAvailable:
                    picNoticeIcon.Visible = noticeIconShown = true;
                    noticeIconBackColor = UpdateAvailableColor;
                    lblNoticeText.ForeColor = UpdateAvailableColor;
                    SetHeaderColors(DefaultHeaderColor, UpdateAvailableColor, UpdateAvailableColor, UpdateAvailableColor);
                    break;
                case DeviceNoticeStyle.Duplicate:
                    picNoticeIcon.Visible = noticeIconShown = true;
                    noticeIconBackColor = WarningColor;
                    lblNoticeText.ForeColor = WarningColor;
                    SetHeaderColors(MutedHeaderColor, WarningColor, MutedHeaderColor, MutedHeaderColor);
                    break;
                case DeviceNoticeStyle.LowBattery:
                    picNoticeIcon.Visible = noticeIconShown = true;
                    noticeIconBackColor = WarningColor;
                    lblNoticeText.ForeColor = WarningColor;
                    // Only the battery text takes LowBatteryColor here; the rest of the header
                    // keeps its default color.
                    SetHeaderColors(DefaultHeaderColor, DefaultHeaderColor, LowBatteryColor, DefaultHeaderColor);
                    break;
                default:
                    picNoticeIcon.Visible = noticeIconShown = false;
                    lblNoticeText.ForeColor = DefaultHeaderColor;
                    SetHeaderColors(DefaultHeaderColor, DefaultHeaderColor, DefaultHeaderColor, DefaultHeaderColor);
                    break;
            }

            // The layout runs first because icon visibility changes the notice width; the device
            // picture is repainted because its opacity depends on the style.
            UpdateNoticeLayout();
            picNoticeIcon.Invalidate();
            picHeader.Invalidate();
            picDevice.Invalidate();
        }

        private void SetHeaderColors(Color logo, Color icon, Color battery, Color version)
        {
            headerForeColor = logo;
            connectionIconColor = icon;
            batteryForeColor = battery;
            versionForeColor = version;
        }

        /// <summary>
        /// Order matters: the panel is resized before UpdateCardRegion builds the clip from its
        /// size, and the painter places the header and device before the notice is laid out with
        /// that painter's padding. For a 258x337 card the control becomes 258x389 (337 + 8 + 44).
        /// </summary>
        private void ApplyCardLayout()
        {
            pnlCard.Size = cardSize;
            UpdateCardRegion();
            cardPainter.ApplyLayout(cardSize, picHeader, picDevice);
            Size = new Size(cardSize.Width, cardSize.Height + NoticeTopGap + NoticeHeight);
            UpdateNoticeLayout();
            pnlCard.Invalidate();
            picHeader.Invalidate();
        }

        /// <summary>
        /// Centers the icon and text as one unit under the card. With padding 24 on a 258x337 card,
        /// contentWidth is 210 and a shown icon leaves 210 - 20 - 4 = 186 for text. If the text
        /// measures 120 on one line, the total is 144 and the left edge is 24 + (210 - 144) / 2 =
        /// 57, so the icon goes to (57, 357) and the label to (81, 345), sized 120x44.
        /// </summary>
        private void UpdateNoticeLayout()
        {
            int padding = GetCardPadding();
            int contentWidth = Math.Max(0, cardSize.Width - (padding * 2));
            int noticeTop = cardSize.Height + NoticeTopGap;
            bool showIcon = noticeIconShown;
            // Whitespace-only text counts as empty: the font is left alone, the text width is 0
            // and no gap is added, so a shown icon is centered by itself.
            bool hasText = !string.IsNullOrWhiteSpace(lblNoticeText.Text);
            int iconWidth = showIcon ? NoticeIconSize : 0;
            int gap = showIcon && hasText ? NoticeIconGap : 0;
            int availableTextWidth = Math.Max(0, contentWidth - iconWidth - gap);
            if (hasText)
            {
                SetNoticeTextFontSize(GetNoticeTextFontSize(availableTextWidth));
            }

            int textWidth = 0;
            if (hasText)
            {
                int oneLineHeight = GetNoticeLineHeight(lblNoticeText.Font);
                Size wrappedSize = MeasureNoticeWrappedSize(availableTextWidth, lblNoticeText.Font);
                // If the wrapped text is more than 2 pixels taller than one line, it wraps and
                // takes the full width. Otherwise the label shrinks to the one-line width so that
                // centering stays tight.
                textWidth = oneLineHeight > 0 && wrappedSize.Height > oneLineHeight + 2
                    ? availableTextWidth
                    : Math.Min(availableTextWidth, MeasureNoticeTextWidth(availableTextWidth, lblNoticeText.Font));
            }
            int totalWidth = iconWidth + gap + textWidth;
            // Integer division rounds the centering offset down, and Math.Max keeps the notice
            // from starting left of the padding when its width exceeds the content width.
            int noticeLeft = padding + Math.Max(0, (contentWidth - totalWidth) / 2);
            picNoticeIcon.Size = new Size(NoticeIconSize, NoticeIconSize);
            // The offset of 12 is (44 - 20) / 2, which centers the 20-pixel icon vertically in the
            // 44-pixel notice row.
            picNoticeIcon.Location = new Point(noticeLeft, noticeTop + 12);
            lblNoticeText.Location = new Point(noticeLeft + iconWidth + gap, noticeTop);
            lblNoticeText.Size = new Size(textWidth, NoticeHeight);
        }

        /// <summary>
        /// Returns the largest size in 0.5 steps whose text fits. The first pass looks for one line
        /// at sizes no smaller than 8. The second pass starts again at 11 and accepts wrapping into
        /// at most two lines within NoticeHeight. If neither pass finds a size, 6 is returned and
        /// the text may be clipped.
        /// </summary>
        private float GetNoticeTextFontSize(int maxTextWidth)
        {
            if (maxTextWidth <= 0 || string.IsNullOrWhiteSpace(lblNoticeText.Text))
            {
                return NoticeMaxFontSize;
            }

            for (float fontSize = NoticeMaxFontSize; fontSize >= NoticeOneLineMinFontSize; fontSize -= 0.5F)
            {
                // Each trial font is disposed after measuring; its style and character set match
                // the label font so that the measurements match the final rendering.
                using (Font testFont = new Font(lblNoticeText.Font.FontFamily, fontSize, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128))))
                {
                    if (MeasureNoticeTextWidth(maxTextWidth, testFont) <= maxTextWidth)
                    {
                        return fontSize;
                    }
                }
            }

            for (float fontSize = NoticeMaxFontSize; fontSize >= NoticeMinFontSize; fontSize -= 0.5F)
            {
                using (Font testFont = new Font(lblNoticeText.Font.FontFamily, fontSize, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128))))
                {
                    int singleLineHeight = GetNoticeLineHeight(testFont);
                    Size measured = MeasureNoticeWrappedSize(maxTextWidth, testFont);
                    // Counts lines by rounding the wrapped height up in units of one line height:
                    // for example, 40 pixels at 19 per line gives 3 lines and is rejected. A zero
                    // line height counts as one line.
                    int lines = singleLineHeight > 0 ? (int)Math.Ceiling((double)measured.Height / singleLineHeight) : 1;
                    if (lines <= NoticeMaxLines && measured.Height <= NoticeHeight)
                    {
                        return fontSize;
                    }
                }
            }

            return NoticeMinFontSize;
        }

        /// <summary>
        /// Measures a sample with both tall and descending letters on a single line to get the line
        /// height for this font.
        /// </summary>
        private static int GetNoticeLineHeight(Font font)
        {
            Size measured = TextRenderer.MeasureText(
                "Ag",
                font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return measured.Height;
        }

        private Size MeasureNoticeWrappedSize(int maxTextWidth, Font font)
        {
            // A width of zero or less measures as empty, so callers get no wrapped height.
            if (maxTextWidth <= 0)
            {
                return Size.Empty;
            }

            // Wraps the text at the given width inside a box 176 pixels tall.
            return TextRenderer.MeasureText(
                lblNoticeText.Text,
                font,
                new Size(maxTextWidth, 176),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        private void SetNoticeTextFontSize(float fontSize)
        {
            // Sizes within 0.1 points count as equal, which avoids replacing the font on every
            // layout pass.
            if (Math.Abs(lblNoticeText.Font.Size - fontSize) < 0.1F)
            {
                return;
            }

            Font oldFont = lblNoticeText.Font;
            // The new font is assigned before the old one is disposed, so the label never holds a
            // disposed font.
            lblNoticeText.Font = new Font(oldFont.FontFamily, fontSize, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            oldFont.Dispose();
        }

        /// <summary>
        /// Measures the width of the text on a single line inside a 10000-pixel-wide box; callers
        /// compare the result against the width available.
        /// </summary>
        private int MeasureNoticeTextWidth(int maxTextWidth, Font font)
        {
            if (maxTextWidth <= 0)
            {
                return 0;
            }

            Size measured = TextRenderer.MeasureText(
                lblNoticeText.Text,
                font,
                new Size(10000, NoticeHeight),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return Math.Max(0, measured.Width);
        }

        private static Bitmap CreateDefaultDeviceImage(int width, int height)
        {
            Bitmap image = new Bitmap(width, height);
            image.MakeTransparent();
            return image;
        }

        /// <summary>
        /// Click on a child control does not reach its parent, so each child subscribes to the same
        /// handler separately.
        /// </summary>
        private void RegisterCardButtonEvents()
        {
            Click += CardButton_Click;
            pnlCard.Click += CardButton_Click;
            picHeader.Click += CardButton_Click;
            picDevice.Click += CardButton_Click;
            picNoticeIcon.Click += CardButton_Click;
            lblNoticeText.Click += CardButton_Click;
            KeyDown += DeviceStatusCard_KeyDown;
        }

        private void CardButton_Click(object sender, EventArgs e)
        {
            if (CardButtonClick != null)
            {
                CardButtonClick(this, EventArgs.Empty);
            }
        }

        private void DeviceStatusCard_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                if (CardButtonClick != null)
                {
                    CardButtonClick(this, EventArgs.Empty);
                }

                // Marks only Enter and Space as handled, so other keys keep their normal
                // processing.
                e.Handled = true;
            }
        }

        /// <summary>
        /// The focus ring is drawn in PnlCard_Paint, so any focus change repaints the panel.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            pnlCard.Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            pnlCard.Invalidate();
        }

        private void PnlCard_Paint(object sender, PaintEventArgs e)
        {
            // The 3-pixel pen is centered on a path inset by 1.5, which puts the stroke's outer
            // edge on the panel edge, inside the rounded clip.
            using (Pen borderPen = new Pen(Color.FromArgb(229, 229, 229), (float)CardBorderWidth))
            using (GraphicsPath borderPath = CreateRoundedRectanglePath(new RectangleF(1.5F, 1.5F, pnlCard.Width - CardBorderWidth, pnlCard.Height - CardBorderWidth), (float)CardCornerRadius))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.DrawPath(borderPen, borderPath);
                // The ring is drawn only while the card has focus and the system asks for focus
                // cues.
                if (Focused && ShowFocusCues)
                {
                    FocusVisuals.DrawRoundedRing(e.Graphics, pnlCard.ClientRectangle, CardCornerRadius - 3, FocusVisuals.AccentColor, 6);
                }
            }
        }

        /// <summary>
        /// The default style draws nothing; the other styles pick a check, info or warning glyph in
        /// noticeIconBackColor.
        /// </summary>
        private void PicNoticeIcon_Paint(object sender, PaintEventArgs e)
        {
            switch (noticeStyle)
            {
                case DeviceNoticeStyle.Success:
                case DeviceNoticeStyle.UpdateAvailable:
                    AppIconPainter.DrawToastCheck24(e.Graphics, 0f, 0f, NoticeIconSize, noticeIconBackColor);
                    break;
                case DeviceNoticeStyle.Info:
                    AppIconPainter.DrawToastInfo24(e.Graphics, 0f, 0f, NoticeIconSize, noticeIconBackColor);
                    break;
                case DeviceNoticeStyle.Warning:
                case DeviceNoticeStyle.Error:
                case DeviceNoticeStyle.Duplicate:
                case DeviceNoticeStyle.LowBattery:
                    AppIconPainter.DrawToastWarn24(e.Graphics, 0f, 0f, NoticeIconSize, noticeIconBackColor);
                    break;
                default:
                    break;
            }
        }

        private void PicDevice_Paint(object sender, PaintEventArgs e)
        {
            if (deviceImage != null)
            {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                DrawImageWithOpacity(e.Graphics, deviceImage, GetImageFitRectangle(deviceImage, picDevice.ClientRectangle), GetDeviceImageOpacity());
            }

            // The hint icon is placed at a fixed offset inside a 32-pixel box anchored at the
            // bottom-right corner of picDevice.
            if (showHintIcon) // -> DRAW: HINT ICON OVERLAY
            {
                float iconX = picDevice.ClientSize.Width - HintIconBoxSize;
                float iconY = picDevice.ClientSize.Height - HintIconBoxSize;
                AppIconPainter.DrawHintIcon(e.Graphics, iconX + 7.35f, iconY + 3.6649f, HintIconColor);
            }
        }

        private void PicHeader_Paint(object sender, PaintEventArgs e)
        {
            cardPainter.DrawHeader(e.Graphics, picHeader.ClientRectangle, CreatePaintState());
        }

        /// <summary>
        /// Dims the device image to 45% opacity for the error, duplicate, update available and low
        /// battery styles; every other style draws it fully opaque.
        /// </summary>
        private float GetDeviceImageOpacity()
        {
            switch (noticeStyle)
            {
                case DeviceNoticeStyle.Error:
                case DeviceNoticeStyle.Duplicate:
                case DeviceNoticeStyle.UpdateAvailable:
                case DeviceNoticeStyle.LowBattery:
                    return 0.45f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Scales the image uniformly to fit and centers it. For example, a 170x186 image in
        /// 210x210 uses scale min(1.235, 1.129) = 1.129, giving about 191.9x210 at x of about 9.0.
        /// Invalid sizes return the bounds unchanged.
        /// </summary>
        private static RectangleF GetImageFitRectangle(Image image, Rectangle bounds)
        {
            if (image == null || image.Width <= 0 || image.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return bounds;
            }

            float scale = Math.Min((float)bounds.Width / (float)image.Width, (float)bounds.Height / (float)image.Height);
            float width = image.Width * scale;
            float height = image.Height * scale;
            return new RectangleF(bounds.X + (bounds.Width - width) / 2f, bounds.Y + (bounds.Height - height) / 2f, width, height);
        }

        private static void DrawImageWithOpacity(Graphics graphics, Image image, RectangleF destination, float opacity)
        {
            // Opacity is clamped to 0–1; values of 0.99 or more take a plain DrawImage. Anything
            // lower scales the alpha through Matrix33 of a color matrix, drawn into the
            // destination rounded to whole pixels.
            float clampedOpacity = Math.Max(0f, Math.Min(1f, opacity));
            if (clampedOpacity >= 0.99f)
            {
                graphics.DrawImage(image, destination);
                return;
            }

            using (ImageAttributes attributes = new ImageAttributes())
            {
                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix33 = clampedOpacity;
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                graphics.DrawImage(
                    image,
                    Rectangle.Round(destination),
                    0f,
                    0f,
                    image.Width,
                    image.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }
        }

        /// <summary>
        /// The notice uses the painter's padding so it lines up with the painter's content edges.
        /// </summary>
        private int GetCardPadding()
        {
            return cardPainter.Padding;
        }

        /// <summary>
        /// A new snapshot is built on each header paint, so the painter always sees the current
        /// field values.
        /// </summary>
        private DeviceCardPaintState CreatePaintState()
        {
            return new DeviceCardPaintState(
                deviceTitle,
                logoImage,
                useBridgeEIcon,
                showBluetoothIcon,
                useWirelessIcon,
                showDualConnectionIcons,
                showBatteryIcon,
                versionText,
                batteryText,
                noticeStyle,
                headerForeColor,
                connectionIconColor,
                batteryForeColor,
                versionForeColor);
        }

        /// <summary>
        /// Only Dongle selects DongleCardPainter; every other value, including unlisted ones, gets
        /// MainCardPainter.
        /// </summary>
        private static IDeviceCardPainter CreateCardPainter(DeviceStatusCardLayoutMode mode)
        {
            switch (mode)
            {
                case DeviceStatusCardLayoutMode.Dongle:
                    return new DongleCardPainter();
                default:
                    return new MainCardPainter();
            }
        }

        /// <summary>
        /// Clips the panel and its children to the rounded shape. A panel with no area is skipped,
        /// and the old Region is disposed before it is replaced.
        /// </summary>
        private void UpdateCardRegion()
        {
            if (pnlCard.Width <= 0 || pnlCard.Height <= 0)
            {
                return;
            }

            using (GraphicsPath path = CreateRoundedRectanglePath(new RectangleF(0F, 0F, pnlCard.Width, pnlCard.Height), CardCornerRadius))
            {
                pnlCard.Region?.Dispose();
                pnlCard.Region = new Region(path);
            }
        }

        /// <summary>
        /// The corner diameter is clamped to the smaller side, so a radius of 16 on a 20-pixel-high
        /// box gives arcs 20 wide. A diameter of zero or less falls back to a plain rectangle. The
        /// arcs run clockwise from the top-left corner.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(RectangleF bounds, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0f)
            {
                path.AddRectangle(bounds);
                path.CloseFigure();
                return path;
            }

            RectangleF arc = new RectangleF(bounds.X, bounds.Y, diameter, diameter);
            path.AddArc(arc, 180f, 90f);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = bounds.X;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
