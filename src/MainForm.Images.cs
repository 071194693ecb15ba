/*
 * Loads images embedded under an Images resource folder by file name, and draws simple placeholder
 * bitmaps of a globe-like figure, a mouse and a dongle. GetImageFromUpdateProductKeyOrFallback
 * ties these together: it reads a file name from a product resource and calls the caller's factory
 * only when loading returns null. The preparation, updating and complete screens get their
 * pictures through it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using FwUpdateTool.Properties;

namespace FwUpdateTool
{
    /// <summary>
    /// アプリケーションのメイン画面を表すフォーム
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// プロダクト固有リソースキーから画像を取得し、無ければフォールバック画像を生成
        /// </summary>
        private Image GetImageFromUpdateProductKeyOrFallback(string resourceKey, Func<Image> fallbackFactory)
        {
            Image image = LoadEmbeddedImageFromFileName(ResourceCatalog.GetUpdateProductValue(resourceKey));
            if (image != null)
            {
                return image;
            }

            // A null factory lets a caller accept a missing image.
            if (fallbackFactory == null)
            {
                return null;
            }

            return fallbackFactory();
        }

        /// <summary>
        /// 埋め込み Images リソースからファイル名で画像を読込
        /// </summary>
        private static Image LoadEmbeddedImageFromFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            // Path separators become dots to match manifest resource names. Example: "sub/pic.png"
            // looks for a name ending ".Images.sub.pic.png", and "\pic.png" loses its leading dot
            // and looks for ".Images.pic.png".
            string normalizedName = fileName.Trim().Replace('\\', '.').Replace('/', '.');
            if (normalizedName.StartsWith(".", StringComparison.Ordinal))
            {
                normalizedName = normalizedName.Substring(1);
            }

            string resourceSuffix = ".Images." + normalizedName;
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The first resource whose name ends with the suffix, compared case-insensitively, is
            // used.
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    if (Path.GetExtension(fileName).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                    {
                        // GIF アニメーションはストリームを保持したまま表示する必要がある
                        MemoryStream memoryStream = new MemoryStream();
                        // The resource is copied into a memory stream that the returned image
                        // keeps using; the memory stream is not disposed here.
                        stream.CopyTo(memoryStream);
                        memoryStream.Position = 0;
                        try
                        {
                            return Image.FromStream(memoryStream);
                        }
                        catch
                        {
                            // If decoding fails, the memory stream is released and the exception
                            // is rethrown to the caller.
                            memoryStream.Dispose();
                            throw;
                        }
                    }

                    // Other formats are copied into a new Bitmap, so the decoded image and the
                    // resource stream can be disposed; an image from Image.FromStream needs its
                    // stream for as long as it lives.
                    using (Image image = Image.FromStream(stream))
                    {
                        return new Bitmap(image);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 言語選択画面用のプレースホルダー画像を生成
        /// </summary>
        private static Bitmap CreateLanguagePlaceholderImage(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Color.FromArgb(0, 81, 202), 4F))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Leaves an 8-pixel margin. Example: 300x240 gives an ellipse at (8, 8) sized
                // 284x224, crossed by two centre lines, with two narrower and two flatter half-arc
                // pairs inset by 20 pixels.
                Rectangle bounds = new Rectangle(8, 8, width - 16, height - 16);
                graphics.DrawEllipse(pen, bounds);
                int centerX = bounds.Left + bounds.Width / 2;
                int centerY = bounds.Top + bounds.Height / 2;
                graphics.DrawLine(pen, bounds.Left, centerY, bounds.Right, centerY);
                graphics.DrawLine(pen, centerX, bounds.Top, centerX, bounds.Bottom);
                graphics.DrawArc(pen, bounds.Left + 20, bounds.Top, bounds.Width - 40, bounds.Height, 90, 180);
                graphics.DrawArc(pen, bounds.Left + 20, bounds.Top, bounds.Width - 40, bounds.Height, 270, 180);
                graphics.DrawArc(pen, bounds.Left, bounds.Top + 20, bounds.Width, bounds.Height - 40, 0, 180);
                graphics.DrawArc(pen, bounds.Left, bounds.Top + 20, bounds.Width, bounds.Height - 40, 180, 180);
            }

            return bitmap;
        }

        /// <summary>
        /// マウス用のプレースホルダー画像を生成
        /// </summary>
        private static Bitmap CreateMousePlaceholderImage(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush bodyBrush = new SolidBrush(Color.FromArgb(220, 223, 230)))
            using (SolidBrush wheelBrush = new SolidBrush(Color.FromArgb(190, 193, 201)))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The body is half the width, centred, from y=16 to 12 pixels above the bottom;
                // the wheel is a 14x28 ellipse at y=55. Example: 258x338 gives a body at (64, 16)
                // sized 129x310.
                Rectangle body = new Rectangle(width / 4, 16, width / 2, height - 28);
                graphics.FillEllipse(bodyBrush, body);
                Rectangle wheel = new Rectangle(width / 2 - 7, 55, 14, 28);
                graphics.FillEllipse(wheelBrush, wheel);
            }

            return bitmap;
        }

        /// <summary>
        /// ドングル用のプレースホルダー画像を生成
        /// </summary>
        private static Bitmap CreateDonglePlaceholderImage(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush bodyBrush = new SolidBrush(Color.FromArgb(224, 226, 232)))
            using (SolidBrush baseBrush = new SolidBrush(Color.FromArgb(203, 207, 216)))
            using (SolidBrush terminalBrush = new SolidBrush(Color.FromArgb(110, 118, 137)))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The body is 64 wide and centred, from y=40 to 55 pixels above the bottom, with
                // two 14x12 terminals at y=72. Example: 208x240 gives a body at (72, 40) sized
                // 64x145 and a base at (64, 178) sized 80x34.
                Rectangle body = new Rectangle(width / 2 - 32, 40, 64, height - 95);
                Rectangle baseEllipse = new Rectangle(width / 2 - 40, height - 62, 80, 34);
                Rectangle leftTerminal = new Rectangle(width / 2 - 22, 72, 14, 12);
                Rectangle rightTerminal = new Rectangle(width / 2 + 8, 72, 14, 12);
                graphics.FillRectangle(bodyBrush, body);
                graphics.FillEllipse(baseBrush, baseEllipse);
                graphics.FillRectangle(terminalBrush, leftTerminal);
                graphics.FillRectangle(terminalBrush, rightTerminal);
            }

            return bitmap;
        }
    }
}
