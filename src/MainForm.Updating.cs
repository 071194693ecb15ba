/*
 * Runs the update sequence behind the updating page. BeginUpdatingSequence bumps
 * UpdatingSequenceId and starts RunUpdatingSequenceAsync. That method takes the scheduler's tasks
 * in order, updates each over Bridge E, BLE or HID through UpdateSlotAsync, optionally sends a
 * reset request, and marks each transfer complete. Progress and page changes are marshalled to the
 * UI thread and dropped when the sequence id has changed, so an older run cannot touch the screen.
 * A per-run CancellationTokenSource is published in _state for the PnP handlers, and the finally
 * block picks the interrupted or failed dialog, clears caches and resets state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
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
        /// 更新画面の機器画像中心位置
        /// </summary>
        private static readonly Point UpdatingDeviceImageCenter = new Point(500, 286);

        /// <summary>
        /// 更新画面の機器画像フォールバックサイズ
        /// </summary>
        private static readonly Size UpdatingDeviceFallbackImageSize = new Size(220, 220);

        /// <summary>
        /// 更新画面の進捗バー色
        /// </summary>
        private static readonly Color UpdatingProgressBarColor = Color.FromArgb(0, 81, 202);

        /// <summary>
        /// 更新画面の進捗バー背景色
        /// </summary>
        private static readonly Color UpdatingProgressBarBackColor = Color.FromArgb(212, 212, 217);

        /// <summary>
        /// 更新画面初期化
        /// </summary>
        private void InitializeUpdatingScreen()
        {
            // The four labels become fixed-size and centred; LayoutUpdatingTextLabels then
            // stretches them to the panel width.
            ConfigureCenteredUpdatingLabel(lblUpdatingTitleLine1);
            ConfigureCenteredUpdatingLabel(lblUpdatingTitleLine2);
            ConfigureCenteredUpdatingLabel(lblUpdatingDeviceVersion);
            ConfigureCenteredUpdatingLabel(lblUpdatingPercent);
            LayoutUpdatingTextLabels();
            prgUpdating.BarColor = UpdatingProgressBarColor;
            prgUpdating.TrackColor = UpdatingProgressBarBackColor;
            // Slot 1's image is shown until ApplyUpdatingDeviceView selects the slot being
            // updated.
            SetUpdatingDeviceImage(GetImageFromUpdateProductKeyOrFallback(
                "Device1LightImage",
                () => CreateMousePlaceholderImage(UpdatingDeviceFallbackImageSize.Width, UpdatingDeviceFallbackImageSize.Height)));

            _state.CurrentUpdatingProgress = 0;
            UpdateUpdatingProgress(_state.CurrentUpdatingProgress);
        }

        /// <summary>
        /// 更新画面テキスト更新
        /// </summary>
        private void ApplyUpdatingLocalizedTexts()
        {
            lblUpdatingTitleLine1.Text = GetLocalizedText("UpdatingTitleLine1");
            lblUpdatingTitleLine2.Text = GetLocalizedText("UpdatingTitleLine2");
            lblUpdatingPercent.Text = string.Format(GetLocalizedText("UpdatingProgressPercentFormat"), _state.CurrentUpdatingProgress);

            // While a run is active the device line keeps the current slot's text instead of the
            // generic text.
            if (!_state.IsUpdatingSequenceRunning)
            {
                lblUpdatingDeviceVersion.Text = GetLocalizedText("UpdatingDeviceVersion");
            }

            LayoutUpdatingTextLabels();
        }

        /// <summary>
        /// 更新画面の進捗表示更新
        /// </summary>
        private void UpdateUpdatingProgress(int progressPercent)
        {
            // Clamped to 0..100, so 130 shows 100 and -5 shows 0; the text uses
            // UpdatingProgressPercentFormat.
            _state.CurrentUpdatingProgress = Math.Max(0, Math.Min(100, progressPercent));
            prgUpdating.Value = _state.CurrentUpdatingProgress;
            lblUpdatingPercent.Text = string.Format(GetLocalizedText("UpdatingProgressPercentFormat"), _state.CurrentUpdatingProgress);
            LayoutUpdatingTextLabels();
        }

        /// <summary>
        /// アップデート開始
        /// </summary>
        private void BeginUpdatingSequence()
        {
            // Guards against re-entry: showing the updating page again during a run starts
            // nothing.
            if (_state.IsUpdatingSequenceRunning)
                return;

            if (_state.CurrentUpdateScheduler == null || !_state.CurrentUpdateScheduler.HasTasks)
                return;

            _state.UpdateFailureDialogShown = false;
            _state.Device2UpdateTargetDisconnectedWhileOtherSlotUpdating = false;

            // A new id invalidates UI callbacks queued by any earlier run. The run is started
            // without awaiting and reports only through those callbacks.
            _state.UpdatingSequenceId++;
            RunUpdatingSequenceAsync(_state.UpdatingSequenceId);
        }


        /// <summary>
        /// 更新画面表示の初期化
        /// </summary>
        private void ResetUpdatingScreenForNewSequence()
        {
            _state.CurrentUpdatingProgress = 0;
            lblUpdatingDeviceVersion.Text = GetLocalizedText("UpdatingDeviceVersion");
            UpdateUpdatingProgress(0);
        }

        /// <summary>
        /// 更新シーケンス実行
        /// </summary>
        private async System.Threading.Tasks.Task RunUpdatingSequenceAsync(int sequenceId)
        {
            UpdateScheduler scheduler = _state.CurrentUpdateScheduler;
            if (scheduler == null || !scheduler.HasTasks)
            {
                return;
            }

            // The running flag is set before the first await, so navigation and Bridge E
            // monitoring see the run at once.
            _state.IsUpdatingSequenceRunning = true;
            bool hasStartedUpdate = false;
            bool allTasksSucceeded = false;
            bool updateTargetDisconnected = false;
            UpdateTask currentTask = null;
            // A fresh source is published for this run so the PnP handlers can cancel it; the
            // finally block clears the field only if it still holds this source.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            _state.UpdatingCancellationTokenSource = cancellationTokenSource;
            try
            {
                UpdateUpdatingProgressSafe(sequenceId, 0);
                RefreshConnectionState();

                for (int taskIndex = 0; taskIndex < scheduler.Tasks.Count; taskIndex++)
                {
                    UpdateTask task = scheduler.Tasks[taskIndex];
                    currentTask = task;
                    _state.CurrentUpdatingSlotNumber = task.SlotNumber;

                    // If slot 2's HID target was unplugged while slot 1 was updating, the run ends
                    // here as interrupted before slot 2 starts.
                    if (task.SlotNumber == 2 && !task.IsBluetooth && _state.Device2UpdateTargetDisconnectedWhileOtherSlotUpdating)
                    {
                        ApplyUpdatingDeviceView(task.SlotNumber, 0);
                        updateTargetDisconnected = true;
                        return;
                    }

                    // From here on a failure shows a dialog; returning before this point shows
                    // none.
                    hasStartedUpdate = true;
                    // Each task maps its progress onto the full 0..100 range, so the bar starts
                    // again for the second slot.
                    bool updateResult = await UpdateSlotAsync(sequenceId, task, 0, 100, cancellationTokenSource.Token);
                    if (!updateResult)
                    {
                        // A failed update waits briefly to see whether a disconnect caused it,
                        // which decides between the interrupted and the failed dialog.
                        updateTargetDisconnected = await WaitForDisconnectAfterUpdateFailureAsync(task, cancellationTokenSource);
                        return;
                    }

                    // Tasks with a reset code wait 3 seconds, then up to 30 seconds for the slot
                    // to reconnect, then send the reset with retries; a failed reset ends the run
                    // as failed.
                    if (task.ResetProductCode != 0)
                    {
                        await System.Threading.Tasks.Task.Delay(PostUpdateResetStartDelayMs);
                        await WaitForDeviceReconnectAfterUpdateAsync(task.SlotNumber == 1, task.SlotNumber == 2);

                        bool resetResult = await ExecuteResetDataAfterUpdateAsync(task, cancellationTokenSource.Token);
                        if (!resetResult)
                        {
                            return;
                        }
                    }

                    // Marks the slot complete even when no progress callback did, so a later
                    // disconnect of this slot does not cancel the run.
                    MarkUpdateTransferCompleted(task);

                    bool shouldWaitForNextDevice = taskIndex < scheduler.Tasks.Count - 1;
                    if (shouldWaitForNextDevice)
                    {
                        // Waits 5 seconds between devices, with no wait after the last one.
                        await System.Threading.Tasks.Task.Delay(InterDeviceUpdateStartDelayMs);
                    }
                }

                allTasksSucceeded = true;
                // Updated slots drop their cached versions, so the preparation page reads the new
                // firmware when shown again.
                foreach (UpdateTask task in scheduler.Tasks)
                {
                    ClearSlotDeviceCache(task.SlotNumber);
                }

                InvokeIfRequired(() =>
                {
                    // Moves to the complete page only if this run is still current and the
                    // updating page is still shown.
                    if (sequenceId != _state.UpdatingSequenceId || _state.CurrentPage != ScreenPage.Updating)
                    {
                        return;
                    }

                    UpdateUpdatingProgress(100);
                    ShowPage(ScreenPage.Complete);
                });
            }
            finally
            {
                bool shouldShowFailureDialog = hasStartedUpdate && !allTasksSucceeded;
                // The 3-second wait runs on every exit, success included; the disconnect checks
                // below run after it.
                await System.Threading.Tasks.Task.Delay(PostUpdateResetStartDelayMs);
                // The run counts as interrupted if the failure path saw a disconnect, the token
                // was cancelled, or the current task's slot now looks disconnected or swapped;
                // otherwise it is a plain failure.
                bool disconnectedDuringUpdate = shouldShowFailureDialog &&
                    (updateTargetDisconnected || cancellationTokenSource.IsCancellationRequested || IsDisconnectedDuringUpdate(currentTask));

                if (shouldShowFailureDialog)
                {
                    foreach (UpdateTask task in scheduler.Tasks)
                    {
                        ClearSlotDeviceCache(task.SlotNumber);
                    }
                }

                // Shared state is reset only by a run that is still current, so an older run
                // finishing late leaves a newer run's state alone.
                if (sequenceId == _state.UpdatingSequenceId)
                {
                    _state.IsUpdatingSequenceRunning = false;
                    _state.CurrentUpdatingSlotNumber = null;
                    _state.CurrentUpdateScheduler = null;
                    _state.Device2UpdateTargetDisconnectedWhileOtherSlotUpdating = false;
                    InvokeIfRequired(() =>
                    {
                        // Buttons are refreshed once the page has left Updating, for example after
                        // the move to Complete; while Updating is still shown nothing is done
                        // here.
                        if (sequenceId != _state.UpdatingSequenceId || _state.CurrentPage == ScreenPage.Updating)
                        {
                            return;
                        }

                        _state.Device2UpdateTargetDisconnectedWhileOtherSlotUpdating = false;
                        UpdateNavigationButtons();
                    });
                }

                // The field is cleared only if it still holds this run's source; the source is
                // then disposed, and RequestUpdatingSequenceCancellation no longer sees it.
                if (ReferenceEquals(_state.UpdatingCancellationTokenSource, cancellationTokenSource))
                {
                    _state.UpdatingCancellationTokenSource = null;
                }

                cancellationTokenSource.Dispose();

                if (shouldShowFailureDialog)
                {
                    InvokeIfRequired(() =>
                    {
                        if (sequenceId != _state.UpdatingSequenceId)
                        {
                            return;
                        }

                        // The failure dialog is shown once per run, since BeginUpdatingSequence
                        // resets UpdateFailureDialogShown; after it the page returns to
                        // preparation.
                        if (!_state.UpdateFailureDialogShown)
                        {
                            _state.UpdateFailureDialogShown = true;
                            if (disconnectedDuringUpdate)
                            {
                                ShowUpdateInterruptedDialog();
                            }
                            else
                            {
                                ShowUpdateFailedDialog();
                            }

                            ShowPage(ScreenPage.Preparation);
                            return;
                        }

                        // Reached only when the dialog was already shown; the preparation page is
                        // just refreshed.
                        if (_state.CurrentPage == ScreenPage.Preparation)
                        {
                            UpdatePreparationScreenState();
                            UpdateNavigationButtons();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// スロットごとのアップデート実行
        /// </summary>
        private async System.Threading.Tasks.Task<bool> UpdateSlotAsync(int sequenceId, UpdateTask task, int startPercent, int endPercent, CancellationToken cancellationToken)
        {
            int slot = task.SlotNumber;
            // A cancellation before the start counts as a failed update.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            RefreshConnectionState();
            // Switches the image and text to this slot and starts the bar at startPercent.
            ApplyUpdatingDeviceView(slot, startPercent);

            // Transport order: Bridge E child first, then Bluetooth, then HID. Each path rejects
            // missing parameters and firmware that fails the size and SHA-512 checks before any
            // transfer.
            if (task.IsBridgeEChildConnection)
            {
                BridgeEUpdater.UpdateParameters parameters = BuildBridgeEUpdateParameters(task);
                if (parameters == null)
                {
                    return false;
                }

                if (!ValidateFirmwareFile(slot, parameters.FirmwarePath))
                {
                    return false;
                }

                return await _firmwareOperationService.UpdateBridgeEChildAsync(parameters, progress =>
                {
                    // Progress arriving after cancellation is dropped. Reaching the top of the
                    // range marks the transfer complete, so a device that then disconnects to
                    // restart is not treated as interrupted.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    int mappedProgress = MapProgress(startPercent, endPercent, progress);
                    if (mappedProgress >= endPercent)
                    {
                        MarkUpdateTransferCompleted(task);
                    }

                    UpdateUpdatingProgressSafe(sequenceId, mappedProgress);
                }, cancellationToken);
            }

            if (task.IsBluetooth)
            {
                BleUpdater.BleUpdateParameters parameters = BuildBleUpdateParameters(task);
                if (parameters == null)
                {
                    return false;
                }

                if (!ValidateFirmwareFile(slot, parameters.FirmwarePath))
                {
                    return false;
                }

                return await _firmwareOperationService.UpdateBleAsync(parameters, progress =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    int mappedProgress = MapProgress(startPercent, endPercent, progress);
                    if (mappedProgress >= endPercent)
                    {
                        MarkUpdateTransferCompleted(task);
                    }

                    UpdateUpdatingProgressSafe(sequenceId, mappedProgress);
                }, cancellationToken);
            }

            HidUpdater.UpdateParameters hidParameters = BuildHidUpdateParameters(task);
            if (hidParameters == null)
            {
                return false;
            }

            if (!ValidateFirmwareFile(slot, hidParameters.FirmwarePath))
            {
                return false;
            }

            return await _firmwareOperationService.UpdateHidAsync(hidParameters, progress =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                int mappedProgress = MapProgress(startPercent, endPercent, progress);
                if (mappedProgress >= endPercent)
                {
                    MarkUpdateTransferCompleted(task);
                }

                UpdateUpdatingProgressSafe(sequenceId, mappedProgress);
            }, cancellationToken);
        }

        /// <summary>
        /// 更新失敗後、遅延切断が検知できるまで短時間待つ
        /// </summary>
        private async System.Threading.Tasks.Task<bool> WaitForDisconnectAfterUpdateFailureAsync(UpdateTask task, CancellationTokenSource cancellationTokenSource)
        {
            // A cancellation or a visible disconnect counts at once; any other target that is not
            // the Bridge E dongle product reports a plain failure immediately.
            if (cancellationTokenSource.IsCancellationRequested || IsUpdateSlotDisconnectedDuringUpdate(task.SlotNumber))
            {
                return true;
            }

            // Only targets aimed at the Bridge E dongle product are polled further, every 100 ms
            // for up to 5 seconds.
            if (!task.IsBridgeEUpdateProductTarget)
            {
                return false;
            }

            DateTime timeoutAt = DateTime.UtcNow.AddMilliseconds(5000);
            while (DateTime.UtcNow < timeoutAt)
            {
                await System.Threading.Tasks.Task.Delay(100);
                if (cancellationTokenSource.IsCancellationRequested || IsUpdateSlotDisconnectedDuringUpdate(task.SlotNumber))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// アップデート対象の指定スロットの通信完了を記録する
        /// </summary>
        private void MarkUpdateTransferCompleted(UpdateTask task)
        {
            _state.CurrentUpdateScheduler?.MarkTransferCompleted(task);
        }

        /// <summary>
        /// 更新画面のテキストと画像をスロット情報から更新
        /// </summary>
        private void ApplyUpdatingDeviceView(int slotNumber, int startPercent)
        {
            if (this.InvokeRequired)
            {
                // Invoke waits for the UI thread, so the view is updated before the transfer
                // starts.
                this.Invoke((Action)(() =>
                {
                    SetUpdatingDeviceImage(GetUpdatingDeviceImage(slotNumber));
                    lblUpdatingDeviceVersion.Text = GetUpdatingDeviceDisplayText(slotNumber);
                    LayoutUpdatingTextLabels();
                    UpdateUpdatingProgress(startPercent);
                }));
                return;
            }

            SetUpdatingDeviceImage(GetUpdatingDeviceImage(slotNumber));
            lblUpdatingDeviceVersion.Text = GetUpdatingDeviceDisplayText(slotNumber);
            LayoutUpdatingTextLabels();
            UpdateUpdatingProgress(startPercent);
        }

        /// <summary>
        /// 更新画面に表示する対象機器画像を取得
        /// </summary>
        private Image GetUpdatingDeviceImage(int slotNumber)
        {
            // Uses the same resource key as the preparation card image; the placeholder is 220x220
            // in the slot's layout style.
            string resourceKey = string.Format("Device{0}LightImage", slotNumber);
            return GetImageFromUpdateProductKeyOrFallback(
                resourceKey,
                () => GetPreparationCardLayoutMode(slotNumber) == DeviceStatusCardLayoutMode.Dongle
                    ? CreateDonglePlaceholderImage(UpdatingDeviceFallbackImageSize.Width, UpdatingDeviceFallbackImageSize.Height)
                    : CreateMousePlaceholderImage(UpdatingDeviceFallbackImageSize.Width, UpdatingDeviceFallbackImageSize.Height));
        }

        /// <summary>
        /// 更新画面の機器画像表示サイズを設定
        /// </summary>
        private void SetUpdatingDeviceImage(Image image)
        {
            // Normal size mode shows the image at its own size, and the box is resized to fit and
            // centred on (500, 286). Example: a 220x220 image is placed at (390, 176).
            picUpdatingDevice.SizeMode = PictureBoxSizeMode.Normal;
            picUpdatingDevice.Image = image;
            if (image != null)
            {
                picUpdatingDevice.Size = image.Size;
            }
            else
            {
                picUpdatingDevice.Size = UpdatingDeviceFallbackImageSize;
            }

            picUpdatingDevice.Left = UpdatingDeviceImageCenter.X - (picUpdatingDevice.Width / 2);
            picUpdatingDevice.Top = UpdatingDeviceImageCenter.Y - (picUpdatingDevice.Height / 2);
        }

        /// <summary>
        /// 更新画面の中央寄せ文字列表示を設定
        /// </summary>
        private void ConfigureCenteredUpdatingLabel(Label label)
        {
            if (label == null)
            {
                return;
            }

            // Fixed-size labels let MiddleCenter alignment centre the text across the full width
            // set by LayoutCenteredUpdatingLabel.
            label.AutoSize = false;
            label.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// 更新画面の文字列のレイアウトを更新
        /// </summary>
        private void LayoutUpdatingTextLabels()
        {
            LayoutCenteredUpdatingLabel(lblUpdatingTitleLine1);
            LayoutCenteredUpdatingLabel(lblUpdatingTitleLine2);
            LayoutCenteredUpdatingLabel(lblUpdatingDeviceVersion);
            LayoutCenteredUpdatingLabel(lblUpdatingPercent);
        }

        /// <summary>
        /// 更新画面ラベルを表示領域全体に中央配置
        /// </summary>
        private void LayoutCenteredUpdatingLabel(Label label)
        {
            if (label == null)
            {
                return;
            }

            // Spans the whole panel width, so centred text stays centred whatever its length.
            label.Left = 0;
            label.Width = pnlUpdating.ClientSize.Width;
        }

        /// <summary>
        /// 更新進捗をスレッドセーフに表示
        /// </summary>
        private void UpdateUpdatingProgressSafe(int sequenceId, int progressPercent)
        {
            InvokeIfRequired(() =>
            {
                // Updates from a run that is no longer current are dropped.
                if (sequenceId == _state.UpdatingSequenceId)
                {
                    UpdateUpdatingProgress(progressPercent);
                }
            });
        }

        /// <summary>
        /// 所属スレッドに応じて Invoke/Post を切り替える
        /// </summary>
        private void InvokeIfRequired(Action action)
        {
            // Off the UI thread the action is posted without waiting; on the UI thread it runs at
            // once.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
