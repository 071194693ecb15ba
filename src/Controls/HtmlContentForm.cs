/*
 * Shows an HTML string in a fixed dialog: a WebBrowser above a footer with one centered close
 * button. The parameterized constructor sets the title and button text, configures the browser as
 * read-only through WebBrowserViewHelper and loads the HTML. Navigation is passed to the helper,
 * and the copy and zoom shortcuts are intercepted before normal key handling.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace FwUpdateTool.Controls
{
    /// <summary>
    /// HTML 文章を表示する専用フォーム。
    /// WebBrowser で表示する。
    /// </summary>
    internal sealed class HtmlContentForm : Form
    {
        private IContainer components;
        private WebBrowser wbContent;
        private Panel pnlFooter;
        private Panel separator;
        private IconTextButton btnClose;

        public HtmlContentForm()
        {
            InitializeComponent();

            // The close button is both the Accept and the Cancel button, so Enter and Esc both
            // close the dialog with its DialogResult of OK.
            this.AcceptButton = btnClose;
            this.CancelButton = btnClose;
            UpdateCloseButtonPosition();
            // Recenters the button whenever the footer's width changes.
            pnlFooter.SizeChanged += delegate { UpdateCloseButtonPosition(); };
        }

        public HtmlContentForm(string title, string html, string closeButtonText, string copyMenuText)
            : this()
        {
            Text = title ?? string.Empty;
            btnClose.Text = string.IsNullOrWhiteSpace(closeButtonText) ? "Close" : closeButtonText;

            // In the designer the browser is left unconfigured and no content is loaded.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            WebBrowserViewHelper.ConfigureReadOnlyDisplay(wbContent, copyMenuText);
            // The Navigating handler is attached before the HTML is assigned.
            wbContent.Navigating += WbContent_Navigating;
            wbContent.DocumentText = html ?? string.Empty;
        }

        private void UpdateCloseButtonPosition()
        {
            btnClose.Left = (pnlFooter.ClientSize.Width - btnClose.Width) / 2;
        }

        private static void WbContent_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            WebBrowserViewHelper.OpenExternalOnNavigating(e, null);
        }

        /// <summary>
        /// Returning true consumes a key handled by the helper, so base processing never sees it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (WebBrowserViewHelper.TryHandleCopyShortcut(wbContent, keyData))
            {
                return true;
            }

            if (WebBrowserViewHelper.ShouldSuppressZoomShortcut(keyData))
            {
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                wbContent.Navigating -= WbContent_Navigating;
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.wbContent = new WebBrowser();
            this.pnlFooter = new Panel();
            this.separator = new Panel();
            this.btnClose = new IconTextButton();
            this.pnlFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // wbContent
            // 
            this.wbContent.Location = new Point(0, 0);
            this.wbContent.Margin = new Padding(0);
            this.wbContent.MinimumSize = new Size(20, 20);
            this.wbContent.Name = "wbContent";
            this.wbContent.Padding = new Padding(0);
            this.wbContent.Size = new Size(804, 500);
            this.wbContent.TabIndex = 0;
            // 
            // pnlFooter
            // 
            this.pnlFooter.BackColor = Color.FromArgb(245, 245, 245);
            this.pnlFooter.Controls.Add(this.btnClose);
            this.pnlFooter.Controls.Add(this.separator);
            this.pnlFooter.Dock = DockStyle.Bottom;
            this.pnlFooter.Location = new Point(0, 500);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new Size(804, 64);
            // 
            // btnClose
            // 
            this.btnClose.BackColor = Color.White;
            this.btnClose.ContentLayout = ButtonContentLayout.ImageLeftTextRight;
            this.btnClose.DialogResult = DialogResult.OK;
            this.btnClose.FlatAppearance.BorderColor = Color.FromArgb(210, 213, 220);
            this.btnClose.FlatAppearance.BorderSize = 1;
            this.btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(245, 247, 251);
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new Font("Yu Gothic UI", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.btnClose.Image = null;
            this.btnClose.ForeColor = Color.FromArgb(98, 106, 124);
            this.btnClose.Location = new Point(420, 16);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(86, 32);
            this.btnClose.TabIndex = 1;
            this.btnClose.TextAlign = ContentAlignment.MiddleCenter;
            this.btnClose.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnClose.UseVisualStyleBackColor = false;
            // 
            // HtmlContentForm
            // 
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(804, 564);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.wbContent);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HtmlContentForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = string.Empty;
            this.pnlFooter.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
