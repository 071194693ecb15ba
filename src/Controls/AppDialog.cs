/*
 * Builds a fixed-width modal message dialog from a CommonDialogRequest and reports which way it
 * was closed. Show creates the form, shows it over the owner and disposes it. The constructor
 * first builds the controls, then copies the request's texts, then picks which buttons show and
 * which keys act. Layout comes last because LayoutDialog measures those texts to size the message
 * and the buttons. The buttons sit in the footer panel, so their positions are relative to it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    /// <summary>
    /// The application's message dialog, in the look of HtmlContentForm: a white message area and
    /// a gray footer with one or two buttons. The primary button closes it with OK; the secondary
    /// button, Esc and the title bar's close box close it with Cancel.
    /// </summary>
    internal sealed class AppDialog : Form
    {
        private const int DialogWidth = 480;
        private const int MessageMargin = 32;
        private const int MessageTop = 28;
        private const int MessageBottomGap = 24;
        private const int MinMessageHeight = 48;
        private const int FooterHeight = 64;
        private const int ButtonHeight = 32;
        private const int ButtonMinWidth = 120;
        private const int ButtonGap = 16;

        private Label lblMessage;
        private Panel pnlFooter;
        private IconTextButton btnPrimary;
        private IconTextButton btnSecondary;

        private AppDialog(CommonDialogRequest request)
        {
            // Creates the controls that the following lines assign to; until it runs, every
            // control field is null.
            InitializeComponent();

            Text = request.Title ?? string.Empty;
            lblMessage.Text = request.Message ?? string.Empty;
            btnPrimary.Text = request.PrimaryButtonText ?? string.Empty;
            btnSecondary.Text = request.SecondaryButtonText ?? string.Empty;

            // Only the DualAction pattern shows the primary button; any other pattern leaves just
            // the secondary one.
            bool dualAction = request.Pattern == CommonDialogPattern.DualAction;
            btnPrimary.Visible = dualAction;
            // Enter takes the primary action when there is one, and Esc always means the secondary
            // one. A focused button still takes Enter itself.
            AcceptButton = dualAction ? btnPrimary : btnSecondary;
            CancelButton = btnSecondary;

            LayoutDialog(dualAction, request.PrimaryButtonLeft);
        }

        /// <summary>
        /// Shows the dialog modally over the owner and returns OK for the primary button and
        /// Cancel for every other way of closing it.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, CommonDialogRequest request)
        {
            // A form shown with ShowDialog is hidden, not disposed, when it closes, so the using
            // block disposes it once the result is known.
            using (var dialog = new AppDialog(request))
            {
                return dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The message wraps at a fixed width and the dialog grows to fit it; buttons are as wide
        /// as their text needs, at least 120, and centred together in the footer.
        /// </summary>
        private void LayoutDialog(bool dualAction, bool primaryLeft)
        {
            int messageWidth = DialogWidth - (MessageMargin * 2);
            Size measured = TextRenderer.MeasureText(
                lblMessage.Text,
                lblMessage.Font,
                new Size(messageWidth, int.MaxValue),
                TextFormatFlags.WordBreak);
            // A short one-line message still gets 48 pixels, which gives a client height of 28 +
            // 48 + 24 + 64 = 164.
            int messageHeight = Math.Max(MinMessageHeight, measured.Height);
            lblMessage.SetBounds(MessageMargin, MessageTop, messageWidth, messageHeight);
            ClientSize = new Size(DialogWidth, MessageTop + messageHeight + MessageBottomGap + FooterHeight);

            SizeButton(btnPrimary);
            SizeButton(btnSecondary);

            IconTextButton left = btnSecondary;
            IconTextButton right = null;
            if (dualAction)
            {
                left = primaryLeft ? btnPrimary : btnSecondary;
                right = primaryLeft ? btnSecondary : btnPrimary;
            }

            int totalWidth = left.Width + (right == null ? 0 : ButtonGap + right.Width);
            // (64 - 32) / 2 = 16, so the buttons sit vertically centred in the footer.
            int buttonTop = (FooterHeight - ButtonHeight) / 2;
            // With two 120-wide buttons the pair is 256 wide, so the left one starts at (480 -
            // 256) / 2 = 112 and the right one at 112 + 120 + 16 = 248.
            left.Location = new Point((DialogWidth - totalWidth) / 2, buttonTop);
            left.TabIndex = 0;
            if (right != null)
            {
                right.Location = new Point(left.Right + ButtonGap, buttonTop);
                right.TabIndex = 1;
            }
        }

        private static void SizeButton(IconTextButton button)
        {
            // The text is measured on one line and then widened by the button's padding; a label
            // still narrower than 120 pixels after padding gets 120.
            int textWidth = TextRenderer.MeasureText(button.Text, button.Font).Width;
            button.Size = new Size(Math.Max(ButtonMinWidth, textWidth + button.Padding.Horizontal), ButtonHeight);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblMessage = new Label();
            this.pnlFooter = new Panel();
            this.btnPrimary = new IconTextButton();
            this.btnSecondary = new IconTextButton();
            this.pnlFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = false;
            this.lblMessage.Font = new Font("Yu Gothic UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.lblMessage.ForeColor = Color.FromArgb(65, 70, 87);
            this.lblMessage.Location = new Point(MessageMargin, MessageTop);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(416, MinMessageHeight);
            this.lblMessage.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pnlFooter
            // 
            this.pnlFooter.BackColor = Color.FromArgb(245, 245, 245);
            this.pnlFooter.Controls.Add(this.btnPrimary);
            this.pnlFooter.Controls.Add(this.btnSecondary);
            this.pnlFooter.Dock = DockStyle.Bottom;
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new Size(DialogWidth, FooterHeight);
            // 
            // btnPrimary
            // 
            this.btnPrimary.BackColor = Color.FromArgb(0, 81, 202);
            this.btnPrimary.ContentLayout = ButtonContentLayout.ImageLeftTextRight;
            this.btnPrimary.DialogResult = DialogResult.OK;
            this.btnPrimary.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 73, 184);
            this.btnPrimary.ForeColor = Color.White;
            this.btnPrimary.Name = "btnPrimary";
            this.btnPrimary.Size = new Size(ButtonMinWidth, ButtonHeight);
            this.btnPrimary.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnSecondary
            // 
            this.btnSecondary.BackColor = Color.White;
            this.btnSecondary.ContentLayout = ButtonContentLayout.ImageLeftTextRight;
            this.btnSecondary.DialogResult = DialogResult.Cancel;
            this.btnSecondary.FlatAppearance.BorderColor = Color.FromArgb(210, 213, 220);
            this.btnSecondary.FlatAppearance.BorderSize = 1;
            this.btnSecondary.FlatAppearance.MouseDownBackColor = Color.FromArgb(245, 247, 251);
            this.btnSecondary.ForeColor = Color.FromArgb(98, 106, 124);
            this.btnSecondary.Name = "btnSecondary";
            this.btnSecondary.Size = new Size(ButtonMinWidth, ButtonHeight);
            this.btnSecondary.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // AppDialog
            // 
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(DialogWidth, MessageTop + MinMessageHeight + MessageBottomGap + FooterHeight);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.pnlFooter);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AppDialog";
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
