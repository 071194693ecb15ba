/*
 * Reads each slot's firmware version and battery level into the per-slot dictionaries that the
 * card and start rules use. RefreshDeviceVersionTextAsync picks the source: the USB revision, a
 * direct HID query, or a Bridge E child query through the dongle. It builds a request key for the
 * target and skips reads already done or running for that key. It tracks one cancellable request
 * per slot through BeginDeviceVersionRequest, EndDeviceVersionRequest and
 * CancelDeviceVersionRequest. Results are stored only if the slot's key is unchanged when the read
 * completes, and then a redraw of the preparation page is posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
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
        /// デバイスからバージョンとバッテリー残量を取得して表示キャッシュを更新
        /// </summary>
        private async Task RefreshDeviceVersionTextAsync(int slotNumber, bool forceRefresh = false)
        {
            // Bridge E children always use the dongle query; the Revision source applies only to
            // direct devices.
            bool isBridgeE = slotNumber == 1 && IsSlot1BridgeEActive();
            if (!isBridgeE && IsRevisionVersionSource(slotNumber))
            {
                ApplyRevisionVersion(slotNumber);
                return;
            }

            byte[] childMac = Array.Empty<byte>();
            byte childAddrType = 0;
            string deviceInstancePath;
            byte reportId;
            NativeApiFunction.ProductCode productCode;
            string requestKey;
            if (isBridgeE)
            {
                deviceInstancePath = _slot1BridgeEDonglePath;
                childMac = _slot1BridgeEChildMac;
                childAddrType = _slot1BridgeEChildAddrType;
                // Without a dongle path or a six-byte child MAC there is nothing to query, so the
                // slot's cached values are cleared.
                if (string.IsNullOrWhiteSpace(deviceInstancePath) || childMac == null || childMac.Length != 6)
                {
                    ClearSlotDeviceCache(slotNumber);
                    return;
                }

                reportId = GetBridgeEDongleReportId();
                productCode = GetBridgeEDongleProductCode();
                // The key identifies the target, for example
                // "BridgeE|dongle-path|11-22-33-44-55-66|6". A new child or dongle changes the key
                // and forces a fresh read.
                requestKey = "BridgeE|" + deviceInstancePath + "|" + BitConverter.ToString(childMac) + "|" + reportId;
            }
            else
            {
                // An empty path means there is no device on the filter slot, and the cached values
                // are cleared.
                deviceInstancePath = _hidConnection.GetDeviceInstancePathByFilterSlot(slotNumber);
                if (string.IsNullOrWhiteSpace(deviceInstancePath))
                {
                    ClearSlotDeviceCache(slotNumber);
                    return;
                }

                reportId = GetPreparationReportId(slotNumber);
                productCode = GetPreparationFunctionProductCode(slotNumber);
                requestKey = deviceInstancePath + "|" + reportId + "|" + (ushort)productCode;
            }

            // 同一対象の取得結果がそろっていれば再取得しない
            if (_deviceVersionRequestKeyBySlot.TryGetValue(slotNumber, out string cachedKey) &&
                string.Equals(cachedKey, requestKey, StringComparison.Ordinal) &&
                _deviceVersionTextBySlot.ContainsKey(slotNumber) &&
                _deviceBatteryLevelBySlot.ContainsKey(slotNumber) &&
                !forceRefresh)
            {
                return;
            }

            // Bridge E 子デバイス情報の取得失敗直後は一定時間再試行しない
            if (isBridgeE && !forceRefresh && !_deviceVersionValueBySlot.ContainsKey(slotNumber) &&
                string.Equals(_bridgeEChildInfoCooldownMac, BitConverter.ToString(childMac), StringComparison.Ordinal) &&
                DateTime.UtcNow < _bridgeEChildInfoCooldownUntilUtc)
            {
                return;
            }

            // A read for this slot is still running. With the same key and no forced refresh this
            // call leaves it alone. Otherwise the old read is cancelled and polled every 50 ms, up
            // to 40 times (about 2 seconds), and this call gives up if it is still running.
            if (_deviceVersionLoadingSlots.Contains(slotNumber))
            {
                if (_deviceVersionRequestKeyBySlot.TryGetValue(slotNumber, out string loadingKey) &&
                    string.Equals(loadingKey, requestKey, StringComparison.Ordinal) &&
                    !forceRefresh)
                {
                    return;
                }

                CancelDeviceVersionRequest(slotNumber);
                for (int i = 0; i < 40 && _deviceVersionLoadingSlots.Contains(slotNumber); i++)
                {
                    await Task.Delay(50);
                }

                if (_deviceVersionLoadingSlots.Contains(slotNumber))
                {
                    return;
                }
            }

            // A new token source is registered and the key stored before any await, so a later
            // call or ClearSlotDeviceCache can make this read stale.
            CancellationToken requestToken = BeginDeviceVersionRequest(slotNumber);
            _deviceVersionLoadingSlots.Add(slotNumber);
            _deviceVersionRequestKeyBySlot[slotNumber] = requestKey;

            // Direct Bluetooth devices first wait DeviceVersionRequestStabilizationDelayMs (300
            // ms). The key is rechecked afterwards because another call may have replaced it
            // during the wait.
            if (!isBridgeE && string.Equals(GetConnectionType(slotNumber), "Bluetooth", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await Task.Delay(DeviceVersionRequestStabilizationDelayMs, requestToken);
                }
                catch (OperationCanceledException)
                {
                    // On this early exit the loading mark and token source are released here,
                    // because the finally block further down is not reached.
                    _deviceVersionLoadingSlots.Remove(slotNumber);
                    EndDeviceVersionRequest(slotNumber);
                    return;
                }

                if (!_deviceVersionRequestKeyBySlot.TryGetValue(slotNumber, out string currentKey) ||
                    !string.Equals(currentKey, requestKey, StringComparison.Ordinal))
                {
                    _deviceVersionLoadingSlots.Remove(slotNumber);
                    EndDeviceVersionRequest(slotNumber);
                    return;
                }
            }

            if (isBridgeE)
            {
                // 子デバイス接続直後は情報取得が安定するまで待つ
                TimeSpan elapsed = DateTime.UtcNow - (_bridgeEMonitor?.LastChildConnectedUtc ?? DateTime.MinValue);
                // Waits out the rest of BridgeEReconnectInfoDelayMs since the monitor last saw a
                // child connect. Example: 300 ms after connection this is 1000 - 300 = 700 ms, and
                // after a second or more it is 0. A null monitor uses DateTime.MinValue, which
                // gives no wait.
                int remainingDelayMs = BridgeEReconnectInfoDelayMs - (int)Math.Min(elapsed.TotalMilliseconds, BridgeEReconnectInfoDelayMs);
                if (remainingDelayMs > 0)
                {
                    try
                    {
                        await Task.Delay(remainingDelayMs, requestToken);
                    }
                    catch (OperationCanceledException)
                    {
                        _deviceVersionLoadingSlots.Remove(slotNumber);
                        EndDeviceVersionRequest(slotNumber);
                        return;
                    }

                    if (!_deviceVersionRequestKeyBySlot.TryGetValue(slotNumber, out string currentKey) ||
                        !string.Equals(currentKey, requestKey, StringComparison.Ordinal))
                    {
                        _deviceVersionLoadingSlots.Remove(slotNumber);
                        EndDeviceVersionRequest(slotNumber);
                        return;
                    }
                }
            }

            FirmwareOperationService.DeviceInformationResult result;
            try
            {
                if (isBridgeE)
                {
                    result = await GetBridgeEChildInformationAsync(childMac, childAddrType, requestToken);
                }
                else
                {
                    result = await _firmwareOperationService.TryGetDeviceInformationAsync(deviceInstancePath, reportId, productCode, requestToken);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled read leaves the cache untouched; the finally block below still
                // clears the loading mark and the token source.
                return;
            }
            finally
            {
                _deviceVersionLoadingSlots.Remove(slotNumber);
                EndDeviceVersionRequest(slotNumber);
            }

            // A read whose key was replaced or removed while it ran is discarded, so it cannot
            // overwrite newer data.
            if (!_deviceVersionRequestKeyBySlot.TryGetValue(slotNumber, out string completedKey) ||
                !string.Equals(completedKey, requestKey, StringComparison.Ordinal))
            {
                return;
            }

            // A failed read stores the unknown text but removes the battery entry, so the cache
            // check at the top does not match and the next call reads again; for Bridge E children
            // the cooldown below spaces these retries.
            _deviceVersionTextBySlot[slotNumber] = result.IsSuccess
                ? string.Format(
                    GetLocalizedText("PreparationVersionFormat"),
                    result.Information.firmware.major,
                    result.Information.firmware.minor,
                    result.Information.firmware.patch)
                : GetLocalizedText("PreparationVersionUnknown");

            if (result.IsSuccess)
            {
                _deviceVersionValueBySlot[slotNumber] = new Version(
                    (int)result.Information.firmware.major,
                    (int)result.Information.firmware.minor,
                    (int)result.Information.firmware.patch);
                // A batteryPresent of 0 stores null, which shows no battery text and never counts
                // as low battery.
                _deviceBatteryLevelBySlot[slotNumber] = result.Information.powerState.batteryPresent == 0
                    ? (byte?)null
                    : result.Information.powerState.batteryLevel;
            }
            else
            {
                _deviceVersionValueBySlot.Remove(slotNumber);
                _deviceBatteryLevelBySlot.Remove(slotNumber);
            }

            // A failure records the child MAC and a deadline BridgeEChildInfoRetryCooldownMs (8 s)
            // ahead; a success clears both.
            if (isBridgeE)
            {
                if (result.IsSuccess)
                {
                    _bridgeEChildInfoCooldownMac = string.Empty;
                    _bridgeEChildInfoCooldownUntilUtc = DateTime.MinValue;
                }
                else
                {
                    _bridgeEChildInfoCooldownMac = BitConverter.ToString(childMac);
                    _bridgeEChildInfoCooldownUntilUtc = DateTime.UtcNow.AddMilliseconds(BridgeEChildInfoRetryCooldownMs);
                }
            }

            // Posts a redraw to the UI thread so the card picks up the stored values.
            RequestPreparationScreenRefresh();
        }

        /// <summary>
        /// スロットのバージョン取得元が USB Revision か
        /// </summary>
        private static bool IsRevisionVersionSource(int slotNumber)
        {
            // Only the word "Revision", trimmed and in any letter case, selects the USB revision
            // source.
            return string.Equals(
                ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "VersionSource"))?.Trim(),
                "Revision",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// USB Revision からバージョンを算出して表示キャッシュへ反映
        /// </summary>
        private void ApplyRevisionVersion(int slotNumber)
        {
            ushort revision = _hidConnection?.GetDeviceByFilterSlot(slotNumber)?.Revision ?? 0;
            if (revision == 0)
            {
                ClearSlotDeviceCache(slotNumber);
                return;
            }

            // Bits 8 to 15 give the major number, bits 4 to 7 the minor and bits 0 to 3 the patch.
            // Example: 0x0123 gives 1.2.3 and 0x1A05 gives 26.0.5.
            Version version = new Version(revision >> 8 & 0xFF, revision >> 4 & 0x0F, revision & 0x0F);
            // An unchanged version returns before a redraw is posted, so repeated refreshes from
            // the card code do not loop.
            if (_deviceVersionValueBySlot.TryGetValue(slotNumber, out Version currentVersion) && currentVersion.Equals(version))
            {
                return;
            }

            _deviceVersionValueBySlot[slotNumber] = version;
            _deviceVersionTextBySlot[slotNumber] = string.Format(GetLocalizedText("PreparationVersionFormat"), version.Major, version.Minor, version.Build);
            // Revision-sourced devices have no battery reading; the null level shows no battery
            // text and never counts as low.
            _deviceBatteryLevelBySlot[slotNumber] = null;
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed && IsPreparationPanelActive())
                {
                    UpdatePreparationScreenState();
                    UpdateNavigationButtons();
                }
            }));
        }

        /// <summary>
        /// スロットのバージョン取得要求を開始
        /// </summary>
        private CancellationToken BeginDeviceVersionRequest(int slotNumber)
        {
            // Any earlier request for the slot is cancelled before the new source replaces it.
            CancelDeviceVersionRequest(slotNumber);
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            _deviceVersionRequestCtsBySlot[slotNumber] = cancellationTokenSource;
            return cancellationTokenSource.Token;
        }

        /// <summary>
        /// スロットのバージョン取得要求を終了
        /// </summary>
        private void EndDeviceVersionRequest(int slotNumber)
        {
            if (!_deviceVersionRequestCtsBySlot.TryGetValue(slotNumber, out CancellationTokenSource cancellationTokenSource))
            {
                return;
            }

            _deviceVersionRequestCtsBySlot.Remove(slotNumber);
            // Disposes without cancelling, for a request that ended normally or after its
            // cancellation was handled.
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// スロットのバージョン取得要求を取消
        /// </summary>
        private void CancelDeviceVersionRequest(int slotNumber)
        {
            if (!_deviceVersionRequestCtsBySlot.TryGetValue(slotNumber, out CancellationTokenSource cancellationTokenSource))
            {
                return;
            }

            _deviceVersionRequestCtsBySlot.Remove(slotNumber);
            // The entry is removed first and the source is then cancelled and disposed; a read
            // awaiting its token ends with OperationCanceledException.
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// 全スロットのバージョン取得要求を取消
        /// </summary>
        private void CancelAllDeviceVersionRequests()
        {
            // Iterates over a copy of the keys, because CancelDeviceVersionRequest removes entries
            // from the dictionary.
            foreach (int slotNumber in new List<int>(_deviceVersionRequestCtsBySlot.Keys))
            {
                CancelDeviceVersionRequest(slotNumber);
            }
        }
    }
}
