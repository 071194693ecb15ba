/*
 * Builds and refreshes the preparation page, where each slot's card shows connection, version,
 * battery and a notice, and the next button can start an update. Initialization adds optional
 * controls chosen by resources (a notice label and a release-note recheck button) and places the
 * cards by layout mode. UpdatePreparationScreenState refreshes connection counts, picks a display
 * pattern and applies each card's state; that starts background version reads whose completion
 * redraws the page. Card and troubleshooting buttons open HTML dialogs from embedded resources.
 * BeginUpdateFromPreparationAsync re-reads versions, applies the start decision and, for an
 * update, freezes Bridge E state, builds the scheduler and switches to the updating page.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FwUpdateTool.Controls;
using FwUpdateTool.DeviceDetector;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e;
using FwUpdateTool.Properties;

namespace FwUpdateTool
{
    /// <summary>
    /// アプリケーションのメイン画面を表すフォーム
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// 準備画面初期化
        /// </summary>
        private void InitializePreparationScreen()
        {
            // Only the value "Notice", in any letter case, selects the notice layout.
            _showsPreparationNotice = ResourceCatalog.GetUpdateProductValue("PreparationLayout")
                .Trim()
                .Equals("Notice", StringComparison.OrdinalIgnoreCase);
            // Only a parseable "true" shows the recheck button.
            _showsReleaseNoteRecheckButton = bool.TryParse(
                ResourceCatalog.GetUpdateProductValue("ShowReleaseNoteRecheckButton").Trim(),
                out bool showReleaseNoteRecheckButton) && showReleaseNoteRecheckButton;

            if (_showsPreparationNotice)
            {
                // The label exists only in the notice layout, so later code checks the label or
                // _showsPreparationNotice before using it.
                _preparationNoticeLabel = new Label
                {
                    AutoSize = false,
                    Font = new Font("Yu Gothic UI", 12.5F, FontStyle.Bold, GraphicsUnit.Point, 128),
                    ForeColor = Color.FromArgb(0, 81, 202),
                    Size = new Size(1000, PreparationNoticeHeight),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                pnlPreparation.Controls.Add(_preparationNoticeLabel);
                // BringToFront places the added control above the designer's controls in the
                // panel's z-order.
                _preparationNoticeLabel.BringToFront();
                // Notice レイアウトではガイドヒントを小さく表示
                lblPreparationInstruction2.Font = new Font("Yu Gothic UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 128);
            }

            if (_showsReleaseNoteRecheckButton)
            {
                Color releaseNoteRecheckButtonColor = Color.FromArgb(0, 81, 202);
                _releaseNoteRecheckButton = new IconTextButton
                {
                    BackColor = releaseNoteRecheckButtonColor,
                    ForeColor = Color.White,
                    Font = new Font("Yu Gothic UI", 12F, FontStyle.Bold, GraphicsUnit.Point, 128),
                    Size = new Size(ReleaseNoteRecheckButtonWidth, ReleaseNoteRecheckButtonHeight),
                    TabIndex = 2,
                    ContentLayout = ButtonContentLayout.ImageTextCentered,
                    Image = AppIconPainter.CreateWarnImage(24, Color.White, releaseNoteRecheckButtonColor)
                };
                _releaseNoteRecheckButton.Click += ReleaseNoteRecheckButton_Click;
                pnlPreparation.Controls.Add(_releaseNoteRecheckButton);
                _releaseNoteRecheckButton.BringToFront();
            }

            // Both cards share one handler, which tells the slots apart by the sender.
            cardDevice1.CardButtonClick += PreparationCardButton_Click;
            cardDevice2.CardButtonClick += PreparationCardButton_Click;
            // Layout modes must be applied before LayoutPreparationCards, because the positions
            // are computed from each card's CardSize.
            ApplyPreparationCardLayoutMode(cardDevice1, 1);
            ApplyPreparationCardLayoutMode(cardDevice2, 2);
            LayoutPreparationCards();
            cardDevice1.LogoImage = GetPreparationLogoImage(1);
            // The Bridge E icon is shown on a card whose slot filter carries the Bridge E vendor
            // and product IDs.
            cardDevice1.UseBridgeEIcon = IsBridgeEUpdateProductTarget(1);
            if (IsDeviceSlotEnabled(2))
            {
                cardDevice2.LogoImage = GetPreparationLogoImage(2);
                cardDevice2.UseBridgeEIcon = IsBridgeEUpdateProductTarget(2);
            }

            cardDevice1.DeviceImage = GetPreparationStateImage(1, PreparationConnectionState.NoLabel);
            if (IsDeviceSlotEnabled(2))
            {
                cardDevice2.DeviceImage = GetPreparationStateImage(2, PreparationConnectionState.NoLabel);
            }

            // While the HID connection does not exist yet this resolves to WaitingForConnection;
            // the pattern is recomputed whenever the page is shown.
            _currentPreparationPattern = ResolvePreparationDisplayPattern();
            ApplyPreparationPattern(_currentPreparationPattern);
        }

        /// <summary>
        /// 準備画面テキスト更新
        /// </summary>
        private void ApplyPreparationLocalizedTexts()
        {
            ApplyPreparationHeaderTexts();
            cardDevice1.DeviceTitle = GetLocalizedText("Device1Title");
            // A disabled slot 2 gets an empty title.
            cardDevice2.DeviceTitle = IsDeviceSlotEnabled(2) ? GetLocalizedText("Device2Title") : string.Empty;
            CenterPreparationHeaderTexts();
            ApplyPreparationContentVisibility();
            ApplyPreparationCardLayoutMode(cardDevice1, 1);
            ApplyPreparationCardLayoutMode(cardDevice2, 2);
            LayoutPreparationCards();
            _currentPreparationPattern = ResolvePreparationDisplayPattern();
            ApplyPreparationPattern(_currentPreparationPattern);
        }

        /// <summary>
        /// 準備画面見出しテキスト更新
        /// </summary>
        private void ApplyPreparationHeaderTexts()
        {
            lblPreparationTitle.Text = GetLocalizedText("PreparationScreenTitle");
            lblPreparationInstruction1.Text = GetLocalizedText("PreparationInstructionLine1");
            lblPreparationInstruction2.Text = GetLocalizedText("PreparationInstructionLine2");
            if (_preparationNoticeLabel != null)
            {
                _preparationNoticeLabel.Text = GetLocalizedText("PreparationUpdateNotice");
                // Notice レイアウトでは instruction2 をヒント文として表示
                lblPreparationInstruction2.Text = GetLocalizedText("PreparationNoticeHint") + "\n▼";
            }
            if (_releaseNoteRecheckButton != null)
            {
                _releaseNoteRecheckButton.Text = GetLocalizedText("ReleaseNoteRecheck");
            }
            lblPreparationInstruction1.Visible = true;
            lblPreparationInstruction2.Visible = true;
            CenterPreparationHeaderTexts();
        }

        /// <summary>
        /// 準備画面見出しの水平中央寄せ
        /// </summary>
        private void CenterPreparationHeaderTexts()
        {
            CenterLabelHorizontally(lblPreparationTitle);
            CenterLabelHorizontally(lblPreparationInstruction1);
            CenterLabelHorizontally(lblPreparationInstruction2);
            if (_showsPreparationNotice)
            {
                // The notice layout stacks the notice at y=72, the headline at 111 and the hint at
                // 151; the default layout puts the two lines at 80 and 108. Left comes from the
                // centring above, while Size is reset to 1000 wide.
                _preparationNoticeLabel.Location = new Point(0, PreparationNoticeTop);
                CenterLabelHorizontally(_preparationNoticeLabel);
                lblPreparationInstruction1.Location = new Point(lblPreparationInstruction1.Left, PreparationNoticeHeadlineTop);
                lblPreparationInstruction1.Size = new Size(1000, 40);
                lblPreparationInstruction2.Location = new Point(lblPreparationInstruction2.Left, PreparationNoticeHintTop);
                lblPreparationInstruction2.Size = new Size(1000, 32);
                return;
            }

            lblPreparationInstruction1.Location = new Point(lblPreparationInstruction1.Left, 80);
            lblPreparationInstruction1.Size = new Size(1000, 32);
            lblPreparationInstruction2.Location = new Point(lblPreparationInstruction2.Left, 108);
            lblPreparationInstruction2.Size = new Size(1000, 32);
        }

        /// <summary>
        /// 準備画面カードのレイアウト
        /// </summary>
        private void LayoutPreparationCards()
        {
            // Positions are computed from each card's CardSize, which
            // ApplyPreparationCardLayoutMode sets.
            Size leftCardSize = cardDevice1.CardSize;
            Size rightCardSize = cardDevice2.CardSize;

            if (!IsDeviceSlotEnabled(2))
            {
                // With one slot, card 1 is centred and its bottom sits at the base top plus the
                // Device1 card height. Example: a 1000-wide panel and a 258x337 card give left
                // (1000 - 258) / 2 = 371, bottom 156 + 337 = 493, top 156. Card 2 is still placed
                // to its right while hidden.
                int cardsTop = (_showsPreparationNotice ? PreparationCardsNoticeTop : PreparationCardsBaseTop) + PreparationDevice1CardSize.Height;
                cardDevice1.Location = new Point(Math.Max(0, (pnlPreparation.ClientSize.Width - leftCardSize.Width) / 2), cardsTop - leftCardSize.Height);
                cardDevice2.Location = new Point(cardDevice1.Right + PreparationCardGap, cardsTop - rightCardSize.Height);
                PositionTroubleshootingButton();
                PositionReleaseNoteRecheckButton();
                return;
            }

            // With two slots, the pair is centred and both cards share the bottom edge of the
            // taller card. Example: 258x337 and 208x240 cards with a 16-pixel gap in 1000 pixels
            // give a total of 482, x positions 259 and 533, and tops 156 and 253.
            int totalCardWidth = leftCardSize.Width + PreparationCardGap + rightCardSize.Width;
            int startLeft = (pnlPreparation.ClientSize.Width - totalCardWidth) / 2;
            int cardLeft = Math.Max(0, startLeft);
            int rightCardLeft = cardLeft + leftCardSize.Width + PreparationCardGap;
            int bottomLeftCorner = (_showsPreparationNotice ? PreparationCardsNoticeTop : PreparationCardsBaseTop) + Math.Max(leftCardSize.Height, rightCardSize.Height);
            int leftTop = bottomLeftCorner - leftCardSize.Height;
            int rightTop = bottomLeftCorner - rightCardSize.Height;

            cardDevice1.Location = new Point(cardLeft, leftTop);
            cardDevice2.Location = new Point(rightCardLeft, rightTop);
            PositionTroubleshootingButton();
            PositionReleaseNoteRecheckButton();
        }

        /// <summary>
        /// トラブルシューティングボタンを右上に配置
        /// </summary>
        private void PositionTroubleshootingButton()
        {
            btnTroubleshooting.Top = cardDevice1.Top;
            // Right-aligned using the navigation margin, giving 1000 - 64 - 200 = 736 for a
            // 1000-wide panel, level with the top of card 1.
            btnTroubleshooting.Left = Math.Max(0, pnlPreparation.ClientSize.Width - NavigationButtonHorizontalMargin - TroubleshootingButtonWidth);
        }

        /// <summary>
        /// リリースノート再チェックボタンを右上に配置
        /// </summary>
        private void PositionReleaseNoteRecheckButton()
        {
            if (_releaseNoteRecheckButton == null)
            {
                return;
            }

            // Right-aligned like the troubleshooting button but 280 wide, giving 1000 - 64 - 280 =
            // 656 for a 1000-wide panel.
            _releaseNoteRecheckButton.Location = new Point(
                Math.Max(0, pnlPreparation.ClientSize.Width - NavigationButtonHorizontalMargin - ReleaseNoteRecheckButtonWidth),
                cardDevice1.Top);
        }

        /// <summary>
        /// リリースノート再チェックボタンのクリックイベント
        /// </summary>
        private void ReleaseNoteRecheckButton_Click(object sender, EventArgs e)
        {
            // Ignored while a navigation action runs or when the page is not Preparation.
            if (_state.IsNavigationOperationRunning || _state.CurrentPage != ScreenPage.Preparation)
            {
                return;
            }

            ShowPage(ScreenPage.ReleaseNotes);
        }

        /// <summary>
        /// 準備画面カードのレイアウトモードとサイズを適用
        /// </summary>
        private static void ApplyPreparationCardLayoutMode(DeviceStatusCard card, int slotNumber)
        {
            DeviceStatusCardLayoutMode layoutMode = GetPreparationCardLayoutMode(slotNumber);
            // A Bluetooth connection type shows both the Bluetooth and the battery icons; other
            // types show neither.
            bool showsBluetoothBattery = string.Equals(
                GetConnectionType(slotNumber),
                "Bluetooth",
                StringComparison.OrdinalIgnoreCase);
            card.LayoutMode = layoutMode;
            // The hint icon appears only on mouse-layout cards, and only when ShowCardHintIcon is
            // "true".
            card.ShowHintIcon = layoutMode == DeviceStatusCardLayoutMode.Mouse && ShowsCardHintIcon();
            card.ShowBluetoothIcon = showsBluetoothBattery;
            card.ShowBatteryIcon = showsBluetoothBattery;
            // The dongle layout uses the 208x240 card size and every other layout the 258x337
            // size.
            card.CardSize = layoutMode == DeviceStatusCardLayoutMode.Dongle
                ? PreparationDevice2CardSize
                : PreparationDevice1CardSize;
        }

        /// <summary>
        /// 準備画面カードのヒントアイコン表示設定
        /// </summary>
        private static bool ShowsCardHintIcon()
        {
            return bool.TryParse(ResourceCatalog.GetUpdateProductValue("ShowCardHintIcon").Trim(), out bool showCardHintIcon)
                && showCardHintIcon;
        }

        /// <summary>
        /// 準備画面のコンテンツ表示を制御
        /// </summary>
        private void ApplyPreparationContentVisibility()
        {
            cardDevice1.Visible = true;
            cardDevice2.Visible = IsDeviceSlotEnabled(2);
        }

        /// <summary>
        /// ラベルの水平中央寄せ
        /// </summary>
        private void CenterLabelHorizontally(Label label)
        {
            if (label == null)
            {
                return;
            }

            // Centres within the preparation panel, clamping at 0. Example: in a 1000-wide panel a
            // 600-wide label gets Left 200, and a 1000-wide label gets 0.
            int left = (pnlPreparation.ClientSize.Width - label.Width) / 2;
            label.Left = Math.Max(0, left);
        }

        /// <summary>
        /// 準備画面表示状態更新
        /// </summary>
        private void UpdatePreparationScreenState()
        {
            // Off the preparation page only the connection counts are refreshed, which still keeps
            // Bridge E monitoring in step.
            if (!IsPreparationPanelActive())
            {
                RefreshConnectionState();
                return;
            }

            // Texts first, then connection counts, then the pattern, so the pattern and card
            // states use the counts just read.
            ApplyPreparationHeaderTexts();
            RefreshConnectionState();
            _currentPreparationPattern = ResolvePreparationDisplayPattern();
            ApplyPreparationContentVisibility();
            ApplyPreparationPattern(_currentPreparationPattern);
        }

        /// <summary>
        /// 準備画面表示パターン適用
        /// </summary>
        private void ApplyPreparationPattern(PreparationDisplayPattern pattern)
        {
            switch (pattern)
            {
                case PreparationDisplayPattern.MixedReadySample:
                    // Each card gets its own connected flag, so a connected and a disconnected
                    // slot can be shown side by side.
                    ApplyPreparationCardState(cardDevice1, 1, IsSlotConnected(1));
                    if (IsDeviceSlotEnabled(2))
                    {
                        ApplyPreparationCardState(cardDevice2, 2, IsSlotConnected(2));
                    }
                    break;
                case PreparationDisplayPattern.UpdateCompleted:
                    cardDevice1.NoticeStyle = DeviceNoticeStyle.Success;
                    cardDevice1.VersionText = GetProductVersionText("Device1VersionLatest");
                    cardDevice1.NoticeText = GetLocalizedText("NoticeLatest");
                    cardDevice1.ImageOverlayText = cardDevice1.NoticeText;
                    cardDevice1.DeviceImage = GetPreparationStateImage(1, PreparationConnectionState.Latest);
                    if (IsDeviceSlotEnabled(2))
                    {
                        cardDevice2.NoticeStyle = DeviceNoticeStyle.Success;
                        cardDevice2.VersionText = GetProductVersionText("Device2VersionLatest");
                        cardDevice2.NoticeText = GetLocalizedText("NoticeLatest");
                        cardDevice2.ImageOverlayText = cardDevice2.NoticeText;
                        cardDevice2.DeviceImage = GetPreparationStateImage(2, PreparationConnectionState.Latest);
                    }
                    break;
                case PreparationDisplayPattern.WaitingForConnection:
                default:
                    // Both cards show the disconnected state, which also clears their cached
                    // version data.
                    ApplyPreparationCardState(cardDevice1, 1, false);
                    if (IsDeviceSlotEnabled(2))
                    {
                        ApplyPreparationCardState(cardDevice2, 2, false);
                    }
                    break;
            }
        }

        /// <summary>
        /// 現在表示中の準備画面か
        /// </summary>
        private bool IsPreparationPanelActive()
        {
            return pnlPreparation.Visible && _state.CurrentPage == ScreenPage.Preparation;
        }

        /// <summary>
        /// 準備画面の現在パターンから次へボタン状態を取得
        /// </summary>
        private NavigationButtonState ResolvePreparationNextButtonState()
        {
            // A Finish decision shows the finish label and any other decision the start label; a
            // disabled decision also turns off the highlight.
            switch (_currentPreparationPattern)
            {
                case PreparationDisplayPattern.MixedReadySample:
                    PreparationStartDecision startDecision = ResolvePreparationStartDecision();
                    return new NavigationButtonState(
                        startDecision.ShouldClose ? GetLocalizedText("ButtonFinishUpdate") : GetLocalizedText("ButtonStartUpdate"),
                        startDecision.IsEnabled,
                        startDecision.IsEnabled);
                case PreparationDisplayPattern.UpdateCompleted:
                    return new NavigationButtonState(
                        GetLocalizedText("ButtonFinishUpdate"),
                        true,
                        true);
                default:
                    return new NavigationButtonState(
                        GetLocalizedText("ButtonStartUpdate"),
                        false,
                        false);
            }
        }

        /// <summary>
        /// 準備画面カード単体の状態更新
        /// </summary>
        private void ApplyPreparationCardState(DeviceStatusCard card, int slotNumber, bool isConnected)
        {
            // The wireless icon appears while slot 1 runs through Bridge E; the dual icons appear
            // when Bridge E is possible and the slot is empty or holds more than one device.
            card.UseWirelessIcon = slotNumber == 1 && IsSlot1BridgeEActive();
            card.ShowDualConnectionIcons = slotNumber == 1 && IsSlot1BridgeECapable() && (!isConnected || IsSlotDuplicate(slotNumber));

            if (!isConnected)
            {
                // A disconnected card drops its cached version data, so a reconnected device is
                // read again.
                ClearSlotDeviceCache(slotNumber);
                // A disconnected card shows 0% as its battery text.
                card.BatteryText = "0%";
                card.NoticeStyle = DeviceNoticeStyle.Warning;
                card.VersionText = GetLocalizedText("PreparationVersionUnknown");
                card.NoticeText = GetDisconnectedNoticeText(slotNumber);
                card.ImageOverlayText = card.NoticeText;
                card.DeviceImage = GetPreparationStateImage(slotNumber, PreparationConnectionState.Disconnected);
                return;
            }

            // A duplicate slot starts no version read, since it is unclear which device would
            // answer.
            if (IsSlotDuplicate(slotNumber))
            {
                card.BatteryText = string.Empty;
                card.NoticeStyle = DeviceNoticeStyle.Duplicate;
                card.VersionText = GetLocalizedText("PreparationVersionUnknown");
                card.NoticeText = GetLocalizedText("NoticeDuplicate");
                card.ImageOverlayText = card.NoticeText;
                card.DeviceImage = GetPreparationStateImage(slotNumber, PreparationConnectionState.Duplicate);
                return;
            }


            // Started without awaiting. The card shows cached values now and is redrawn when the
            // read completes. Later calls with the same key return early, so the refresh does not
            // loop. The values are read after the start: a read that completes at once has already
            // redrawn the card, and its values must not be overwritten with the older ones.
            _ = RefreshDeviceVersionTextAsync(slotNumber);
            string actualVersionText = GetDeviceVersionText(slotNumber);
            card.BatteryText = GetDeviceBatteryText(slotNumber);

            // Uses the same state rules as the next-button decision. LowBattery shows the
            // unlabeled image together with the low battery notice.
            switch (ResolveConnectedState(slotNumber))
            {
                case PreparationConnectionState.Latest:
                    card.NoticeStyle = DeviceNoticeStyle.Success;
                    card.VersionText = actualVersionText;
                    card.NoticeText = GetLocalizedText("NoticeLatest");
                    card.ImageOverlayText = card.NoticeText;
                    card.DeviceImage = GetPreparationStateImage(slotNumber, PreparationConnectionState.Latest);
                    break;
                case PreparationConnectionState.UpdateAvailable:
                    card.NoticeStyle = DeviceNoticeStyle.UpdateAvailable;
                    card.VersionText = actualVersionText;
                    card.NoticeText = GetLocalizedText("NoticeUpdatable");
                    card.ImageOverlayText = card.NoticeText;
                    card.DeviceImage = GetPreparationStateImage(slotNumber, PreparationConnectionState.UpdateAvailable);
                    break;
                case PreparationConnectionState.LowBattery:
                    card.NoticeStyle = DeviceNoticeStyle.LowBattery;
                    card.VersionText = actualVersionText;
                    card.NoticeText = GetLocalizedText("NoticeLowBattery");
                    card.ImageOverlayText = card.NoticeText;
                    card.DeviceImage = GetPreparationStateImage(slotNumber, PreparationConnectionState.NoLabel);
                    break;
                case PreparationConnectionState.Duplicate:
                    card.NoticeStyle = DeviceNoticeStyle.Duplicate;
                    card.VersionText = GetLocalizedText("PreparationVersionUnknown");
                    card.NoticeText = GetLocalizedText("NoticeDuplicate");
                    card.ImageOverlayText = card.NoticeText;
                    card.DeviceImage = GetPreparationStateImage(slotNumber, PreparationConnectionState.Duplicate);
                    break;
                default:
                    card.NoticeStyle = DeviceNoticeStyle.None;
                    card.VersionText = actualVersionText;
                    card.NoticeText = string.Empty;
                    card.ImageOverlayText = string.Empty;
                    card.DeviceImage = GetPreparationStateImage(slotNumber, PreparationConnectionState.NoLabel);
                    break;
            }
        }

        /// <summary>
        /// 準備画面表示用の画像を取得
        /// </summary>
        private Image GetPreparationStateImage(int slotNumber, PreparationConnectionState state)
        {
            // The key is DeviceNLightImage, with a Duplicate suffix for the duplicate state; all
            // other states share one image.
            string resourceKey = "Device" + slotNumber + "LightImage";
            if (state == PreparationConnectionState.Duplicate)
            {
                resourceKey += "Duplicate";
            }

            // The placeholder size follows the layout mode: 208x240 for the dongle layout and
            // 258x338 for the mouse layout.
            Size fallbackSize = GetPreparationCardLayoutMode(slotNumber) == DeviceStatusCardLayoutMode.Dongle
                ? PreparationRightImageSize
                : PreparationLeftImageSize;

            return GetImageFromUpdateProductKeyOrFallback(
                resourceKey,
                () => GetPreparationCardLayoutMode(slotNumber) == DeviceStatusCardLayoutMode.Dongle
                    ? CreateDonglePlaceholderImage(fallbackSize.Width, fallbackSize.Height)
                    : CreateMousePlaceholderImage(fallbackSize.Width, fallbackSize.Height));
        }

        /// <summary>
        /// 準備画面カードロゴ画像を取得
        /// </summary>
        private Image GetPreparationLogoImage(int slotNumber)
        {
            return LoadEmbeddedImageFromFileName(
                ResourceCatalog.GetUpdateProductValue("Device" + slotNumber + "LightImageLogo"));
        }

        /// <summary>
        /// 準備画面カードボタンの押下処理
        /// </summary>
        private void PreparationCardButton_Click(object sender, EventArgs e)
        {
            if (_state.IsNavigationOperationRunning || _state.IsUpdatingSequenceRunning || _state.CurrentPage != ScreenPage.Preparation)
            {
                return;
            }

            // Any sender other than cardDevice2 is treated as slot 1.
            int slotNumber = ReferenceEquals(sender, cardDevice2) ? 2 : 1;
            ShowPreparationGuide(slotNumber);
        }

        /// <summary>
        /// 準備画面ガイドダイアログ表示
        /// </summary>
        private void ShowPreparationGuide(int slotNumber)
        {
            string title = GetLocalizedText("PreparationGuideDialogTitle");
            string html = GetPreparationGuideHtml(slotNumber);
            // The dialog is modal and is disposed when it closes.
            using (HtmlContentForm dialog = new HtmlContentForm(title, html, GetLocalizedText("DialogButtonClose"), GetLocalizedText("ContextMenuCopy")))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// トラブルシューティングボタンのクリックイベント
        /// </summary>
        private void btnTroubleshooting_Click(object sender, EventArgs e)
        {
            if (_state.IsNavigationOperationRunning || _state.IsUpdatingSequenceRunning || _state.CurrentPage != ScreenPage.Preparation)
            {
                return;
            }

            ShowTroubleshootingGuide();
        }

        /// <summary>
        /// トラブルシューティングダイアログ表示
        /// </summary>
        private void ShowTroubleshootingGuide()
        {
            string title = GetLocalizedText("TroubleshootingDialogTitle");
            string html = GetTroubleshootingHtml();
            using (HtmlContentForm dialog = new HtmlContentForm(title, html, GetLocalizedText("DialogButtonClose"), GetLocalizedText("ContextMenuCopy")))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// トラブルシューティングページがあるかを判定
        /// </summary>
        private bool HasTroubleshootingGuide()
        {
            // The result is cached per language, so each language reads its troubleshooting
            // resource at most once.
            UiLanguage currentLanguage = _state.CurrentLanguage;
            if (!_hasTroubleshootingGuideByLanguage.TryGetValue(currentLanguage, out bool hasGuide))
            {
                hasGuide = !string.IsNullOrWhiteSpace(GetTroubleshootingHtml());
                _hasTroubleshootingGuideByLanguage[currentLanguage] = hasGuide;
            }

            return hasGuide;
        }

        /// <summary>
        /// 現在言語のトラブルシューティング HTML の取得
        /// </summary>
        private string GetTroubleshootingHtml()
        {
            string languageSuffix = _state.CurrentLanguage == UiLanguage.English ? "en" : "ja";
            // The current language's file comes first, then the Japanese file. If both are missing
            // the result is empty, and HasTroubleshootingGuide keeps the button hidden.
            string html = ReadPreparationGuideResource(PreparationGuideEmbeddedResourcePrefix + "trouble-shooting-" + languageSuffix + ".html");
            if (!string.IsNullOrWhiteSpace(html))
            {
                return html;
            }

            return ReadPreparationGuideResource(PreparationGuideEmbeddedResourcePrefix + "trouble-shooting-ja.html");
        }

        /// <summary>
        /// 準備画面からアップデートを開始
        /// </summary>
        private async System.Threading.Tasks.Task BeginUpdateFromPreparationAsync()
        {
            // The connection is rechecked first; if no slot is connected any more, the screen is
            // just refreshed.
            RefreshConnectionState();
            if (!CanStartUpdateFromPreparation())
            {
                UpdatePreparationScreenState();
                return;
            }

            // Forced reads bypass the cache and the cooldown, so the decision below uses versions
            // read just now; the slots are read one after the other.
            await RefreshDeviceVersionTextAsync(1, true);
            if (IsDeviceSlotEnabled(2))
            {
                await RefreshDeviceVersionTextAsync(2, true);
            }

            // The screen is redrawn with the fresh values before the decision, so the cards match
            // the action taken.
            UpdatePreparationScreenState();
            PreparationStartDecision startDecision = ResolvePreparationStartDecision();
            if (!startDecision.IsEnabled)
            {
                return;
            }

            if (startDecision.ShouldClose)
            {
                Close();
                return;
            }

            // The warning dialog must return OK to continue; any other result keeps the user on
            // the page.
            if (startDecision.ShowWarning && ShowNotReadyDeviceWarningDialog() != DialogResult.OK)
            {
                return;
            }

            if (!startDecision.ShouldStartUpdate || startDecision.UpdateSlots.Length == 0)
            {
                return;
            }

            // From here on Bridge E child data is frozen and the monitor is stopped synchronously,
            // so the scheduler is built from stable child data. ShowPage clears the flag when the
            // preparation page is shown again.
            _bridgeEUpdatePending = true;
            StopBridgeEMonitorSync();
            // The old scheduler is cleared first, so scheduler-based checks see no task while the
            // new one is built.
            _state.CurrentUpdateScheduler = null;
            UpdateScheduler scheduler = CreateUpdateScheduler(startDecision.UpdateSlots);
            if (!scheduler.HasTasks)
            {
                return;
            }

            _state.CurrentUpdateScheduler = scheduler;
            // Progress and device text are reset before the page change; ShowPage for Updating
            // then starts the run.
            ResetUpdatingScreenForNewSequence();
            ShowPage(ScreenPage.Updating);
        }

    }
}
