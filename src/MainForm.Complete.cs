/*
 * Fills the completion page: its texts are localized, and its image is reloaded each time the page
 * is shown, from the CompleteScreenImage resource or, if that is missing, slot 1's unlabeled
 * preparation image.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using FwUpdateTool.Controls;
using FwUpdateTool.DeviceDetector;
using FwUpdateTool.HidTransaction;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;
using FwUpdateTool.Properties;

namespace FwUpdateTool
{
    /// <summary>
    /// アプリケーションのメイン画面を表すフォーム
    /// </summary>
    public partial class MainForm
    {

        /// <summary>
        /// 完了画面初期化
        /// </summary>
        private void InitializeCompleteScreen()
        {
            picCompleteImage.Image = GetCompleteScreenImage();
        }

        /// <summary>
        /// 完了画面表示テキスト更新
        /// </summary>
        private void ApplyCompleteLocalizedTexts()
        {
            lblCompleteTitle.Text = GetLocalizedText("CompleteScreenTitle");
            lblCompleteInstruction1.Text = GetLocalizedText("CompleteInstructionLine1");
        }

        /// <summary>
        /// 完了画面表示状態更新
        /// </summary>
        private void UpdateCompleteScreenState()
        {
            // Does nothing unless the complete panel is visible and the stored page is Complete.
            if (!IsCompletePanelActive())
            {
                return;
            }

            ApplyCompleteLocalizedTexts();
            picCompleteImage.Image = GetCompleteScreenImage();
            // BringToFront keeps the image above the labels that share the panel.
            picCompleteImage.BringToFront();
        }

        /// <summary>
        /// 現在表示中の完了画面か
        /// </summary>
        private bool IsCompletePanelActive()
        {
            return pnlComplete.Visible && _state.CurrentPage == ScreenPage.Complete;
        }

        /// <summary>
        /// 完了画面画像を取得
        /// </summary>
        private Image GetCompleteScreenImage()
        {
            // The fallback image is only created when the resource image is missing.
            return GetImageFromUpdateProductKeyOrFallback(
                "CompleteScreenImage",
                () => GetPreparationStateImage(1, PreparationConnectionState.NoLabel));
        }
    }
}
