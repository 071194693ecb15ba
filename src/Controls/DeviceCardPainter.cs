/*
 * Holds the shared image helpers for device card painters, plus an immutable state value that
 * header drawing reads from. The abstract base leaves padding, layout and header drawing to
 * derived painters. The helpers chain together: GetImageFitRectangle yields a destination,
 * GetMutedImageOpacity yields an opacity, and DrawLogoImage or DrawCroppedLogoImage take both and
 * route through one private routine. That routine skips the color matrix when the image is
 * effectively opaque. TintImage stands apart and returns a new recolored bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    /// <summary>
    /// Immutable bundle of the values DrawHeader needs for one paint pass, so a painter reads one
    /// consistent set of values for the whole pass.
    /// </summary>
    internal readonly struct DeviceCardPaintState
    {
        public DeviceCardPaintState(
            string deviceTitle,
            Image logoImage,
            bool useBridgeEIcon,
            bool showBluetoothIcon,
            bool useWirelessIcon,
            bool showDualConnectionIcons,
            bool showBatteryIcon,
            string versionText,
            string batteryText,
            DeviceNoticeStyle noticeStyle,
            Color headerForeColor,
            Color connectionIconColor,
            Color batteryForeColor,
            Color versionForeColor)
        {
            DeviceTitle = deviceTitle;
            LogoImage = logoImage;
            UseBridgeEIcon = useBridgeEIcon;
            ShowBluetoothIcon = showBluetoothIcon;
            UseWirelessIcon = useWirelessIcon;
            ShowDualConnectionIcons = showDualConnectionIcons;
            ShowBatteryIcon = showBatteryIcon;
            VersionText = versionText;
            BatteryText = batteryText;
            NoticeStyle = noticeStyle;
            HeaderForeColor = headerForeColor;
            ConnectionIconColor = connectionIconColor;
            BatteryForeColor = batteryForeColor;
            VersionForeColor = versionForeColor;
        }

        public string DeviceTitle { get; }
        public Image LogoImage { get; }
        public bool UseBridgeEIcon { get; }
        public bool ShowBluetoothIcon { get; }
        public bool UseWirelessIcon { get; }
        public bool ShowDualConnectionIcons { get; }
        public bool ShowBatteryIcon { get; }
        public string VersionText { get; }
        public string BatteryText { get; }
        public DeviceNoticeStyle NoticeStyle { get; }
        public Color HeaderForeColor { get; }
        public Color ConnectionIconColor { get; }
        public Color BatteryForeColor { get; }
        public Color VersionForeColor { get; }
    }

    /// <summary>
    /// Derived painters supply Padding, ApplyLayout, which receives a card size with the header and
    /// device picture boxes, and DrawHeader, which renders from a DeviceCardPaintState. The static
    /// helpers hold no state.
    /// </summary>
    internal abstract class DeviceCardPainterBase : IDeviceCardPainter
    {
        protected const int VersionHeight = 16;
        protected const int NoticeMutedOpacityPercent = 45;

        protected static readonly Color DefaultHeaderColor = Color.FromArgb(95, 102, 119);
        protected static readonly Color MutedHeaderColor = Color.FromArgb(167, 170, 181);
        protected static readonly Color UpdateAvailableColor = Color.FromArgb(49, 130, 206);

        public abstract int Padding { get; }

        public abstract void ApplyLayout(Size cardSize, PictureBox header, PictureBox device);

        public abstract void DrawHeader(Graphics graphics, Rectangle bounds, DeviceCardPaintState state);

        /// <summary>
        /// Scales uniformly by the tighter axis and centers the result. Example: a 200x100 image in
        /// bounds 10,10,50,50 gives scale min(0.25, 0.5) = 0.25, size 50x25, and position 10,22.5.
        /// </summary>
        protected static RectangleF GetImageFitRectangle(Image image, RectangleF bounds)
        {
            // Degenerate input returns the bounds unchanged, which also avoids dividing by a zero
            // image size.
            if (image == null || image.Width <= 0 || image.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
                return bounds;

            float scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
            float width = image.Width * scale;
            float height = image.Height * scale;
            return new RectangleF(
                bounds.X + ((bounds.Width - width) / 2),
                bounds.Y + ((bounds.Height - height) / 2),
                width,
                height);
        }

        /// <summary>
        /// Draws the whole image scaled into destination. image must not be null, because its size
        /// builds the source rectangle.
        /// </summary>
        protected static void DrawLogoImage(Graphics graphics, Image image, RectangleF destination, float opacity)
        {
            DrawImageWithOpacity(
                graphics,
                image,
                destination,
                new RectangleF(0, 0, image.Width, image.Height),
                opacity);
        }

        /// <summary>
        /// Crops instead of shrinking. The source is the top-left area of destination size,
        /// truncated to whole pixels and capped at the image size. A 300x200 image drawn into
        /// 120.6x40 reads source 0,0,120,40.
        /// </summary>
        protected static void DrawCroppedLogoImage(Graphics graphics, Image image, RectangleF destination, float opacity)
        {
            int sourceWidth = Math.Min((int)destination.Width, image.Width);
            int sourceHeight = Math.Min((int)destination.Height, image.Height);
            DrawImageWithOpacity(
                graphics,
                image,
                destination,
                new RectangleF(0, 0, sourceWidth, sourceHeight),
                opacity);
        }

        /// <summary>
        /// Muted, NotConnected and Duplicate give 0.45. Every other style gives full opacity. The
        /// 100F literal forces float division.
        /// </summary>
        protected static float GetMutedImageOpacity(DeviceNoticeStyle noticeStyle)
        {
            switch (noticeStyle)
            {
                case DeviceNoticeStyle.Muted:
                case DeviceNoticeStyle.NotConnected:
                case DeviceNoticeStyle.Duplicate:
                    return NoticeMutedOpacityPercent / 100F;
                default:
                    return 1F;
            }
        }

        /// <summary>
        /// Clamps opacity to 0..1, and at 0.99 or above draws directly without allocating
        /// ImageAttributes. Below that, the default ColorMatrix is the identity, so setting
        /// Matrix33 scales only alpha: at 0.45, alpha 200 becomes 90. Only this path rounds the
        /// destination to whole pixels.
        /// </summary>
        private static void DrawImageWithOpacity(
            Graphics graphics,
            Image image,
            RectangleF destination,
            RectangleF source,
            float opacity)
        {
            float clampedOpacity = Math.Max(0F, Math.Min(1F, opacity));
            if (clampedOpacity >= 0.99F)
            {
                graphics.DrawImage(
                    image,
                    destination,
                    source,
                    GraphicsUnit.Pixel);
                return;
            }

            using (var imageAttributes = new ImageAttributes())
            {
                var matrix = new ColorMatrix
                {
                    Matrix33 = clampedOpacity
                };

                imageAttributes.SetColorMatrix(
                    matrix,
                    ColorMatrixFlag.Default,
                    ColorAdjustType.Bitmap);
                graphics.DrawImage(
                    image,
                    Rectangle.Round(destination),
                    source.X,
                    source.Y,
                    source.Width,
                    source.Height,
                    GraphicsUnit.Pixel,
                    imageAttributes);
            }
        }

        /// <summary>
        /// Returns a new 32bpp bitmap that the caller disposes. Alpha is kept, and color becomes
        /// the target color scaled by the pixel's weighted luminance. A null image yields a 1x1
        /// bitmap rather than null.
        /// </summary>
        protected static Bitmap TintImage(Image image, Color color)
        {
            if (image == null)
                return new Bitmap(1, 1);

            // Redrawing into Format32bppArgb at the same pixel size lets the loop assume four
            // bytes per pixel, whatever the source format was.
            using (var normalized = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(normalized))
                    graphics.DrawImage(image, new Rectangle(0, 0, normalized.Width, normalized.Height));

                var result = new Bitmap(normalized.Width, normalized.Height, PixelFormat.Format32bppArgb);
                var rectangle = new Rectangle(0, 0, normalized.Width, normalized.Height);
                BitmapData sourceData = null;
                BitmapData resultData = null;

                try
                {
                    sourceData = normalized.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    resultData = result.LockBits(rectangle, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                    int byteCount = Math.Abs(sourceData.Stride) * normalized.Height;
                    var pixels = new byte[byteCount];
                    Marshal.Copy(sourceData.Scan0, pixels, 0, byteCount);

                    // Bytes sit in blue, green, red, alpha order. Example with target 255,0,0 as
                    // R,G,B: a pixel R200 G100 B50 has luminance 124.2/255, so red becomes
                    // (int)(124.2 + 0.5) = 124, and green and blue become 0.
                    for (int i = 0; i < byteCount; i += 4)
                    {
                        byte blue = pixels[i];
                        byte green = pixels[i + 1];
                        byte red = pixels[i + 2];
                        byte alpha = pixels[i + 3];

                        float luminance = (0.299F * red + 0.587F * green + 0.114F * blue) / 255F;
                        pixels[i] = (byte)Math.Min(255, (int)(color.B * luminance + 0.5F));
                        pixels[i + 1] = (byte)Math.Min(255, (int)(color.G * luminance + 0.5F));
                        pixels[i + 2] = (byte)Math.Min(255, (int)(color.R * luminance + 0.5F));
                        pixels[i + 3] = alpha;
                    }

                    Marshal.Copy(pixels, 0, resultData.Scan0, byteCount);
                }
                finally
                {
                    if (sourceData != null)
                        normalized.UnlockBits(sourceData);
                    if (resultData != null)
                        result.UnlockBits(resultData);
                }

                return result;
            }
        }
    }
}
