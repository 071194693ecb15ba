/*
 * Manages the Bridge E route for slot 1, where a dongle found on filter slot 2 reports a child
 * device. EnsureSlot1BridgeEMonitoring runs on every connection refresh and decides whether a
 * BridgeEChildMonitor should watch the dongle. It starts the monitor on a worker task only after
 * EnsureBridgeEDongleVersionSupported accepts the dongle, and stops it when monitoring is no
 * longer wanted. OnBridgeEConnectionChanged copies the child count, MAC and address type into the
 * _slot1BridgeE* fields on the UI thread. The version check is cached per dongle path, and
 * _bridgeEUpdatePending freezes both monitoring and child state while an update is prepared.
 */
using System;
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
        /// Bridge E 子デバイス監視の初期化
        /// </summary>
        private void InitializeBridgeEMonitor(ReaderWriterLockSlim hardwareLock, object logger)
        {
            // The monitor receives the same lock and logger objects that the constructor passes to
            // FirmwareOperationService.
            _bridgeEMonitor = new BridgeEChildMonitor(hardwareLock, logger);
            // Child connect and disconnect reports are routed to OnBridgeEConnectionChanged, which
            // re-reads the monitor's snapshot into the cached slot 1 fields.
            _bridgeEMonitor.ConnectionChanged += OnBridgeEConnectionChanged;
        }

        /// <summary>
        /// Slot1 の Bridge E 接続が有効設定か
        /// </summary>
        private static bool IsSlot1BridgeEConnectionEnabled()
        {
            // A missing value becomes an empty string and fails bool.TryParse, so the feature is
            // off unless the resource holds "true" in any letter case; surrounding spaces are
            // trimmed, and "1" or "yes" do not count.
            return bool.TryParse((ResourceCatalog.GetUpdateProductValue("Device1BridgeEEnabled") ?? string.Empty).Trim(), out bool enabled)
                && enabled;
        }

        /// <summary>
        /// Bridge E Dongle の ReportId を取得
        /// </summary>
        private static byte GetBridgeEDongleReportId()
        {
            // The default report ID is 6. Values above 255 also fall back to 6 instead of being
            // truncated: "0x1FF" parses to 511 and is rejected, while "0x10" gives 16.
            ushort reportIdValue = ParseResourceUShort("Device1BridgeEDongleReportId", 6);
            if (reportIdValue > byte.MaxValue)
            {
                return 6;
            }

            return (byte)reportIdValue;
        }

        /// <summary>
        /// Bridge E 子デバイスの ReportId を取得
        /// </summary>
        private static byte GetBridgeEChildReportId()
        {
            // Same rule as the dongle report ID: the default is 6, and any parsed value above 255
            // is replaced by 6.
            ushort reportIdValue = ParseResourceUShort("Device1BridgeEChildReportId", 6);
            if (reportIdValue > byte.MaxValue)
            {
                return 6;
            }

            return (byte)reportIdValue;
        }

        /// <summary>
        /// Bridge E Dongle の ProductCode を取得
        /// </summary>
        private static NativeApiFunction.ProductCode GetBridgeEDongleProductCode()
        {
            // The resource default is 1. If the parsed number, the default included, is not a
            // defined ProductCode member, the fixed member returned below is used instead.
            ushort productCodeValue = ParseResourceUShort("Device1BridgeEDongleProductCode", 1);
            if (!Enum.IsDefined(typeof(NativeApiFunction.ProductCode), productCodeValue))
            {
                return NativeApiFunction.ProductCode.Telink_M_ER_10;
            }

            return (NativeApiFunction.ProductCode)productCodeValue;
        }

        /// <summary>
        /// Bridge E 子デバイス更新用 ProductCode を取得
        /// </summary>
        private static ushort GetBridgeEChildUpdateProductCode()
        {
            // There is no range check beyond ParseResourceUShort: a missing or unparsable value
            // gives 2004, and any other ushort is passed through as it stands.
            return ParseResourceUShort("Device1BridgeEChildUpdateProductCode", 2004);
        }

        /// <summary>
        /// Bridge E Dongle の対応最小バージョンを取得
        /// </summary>
        private static Version GetBridgeEMinDongleVersion()
        {
            // The resource must hold exactly three dot-separated integers; "1.2" or an empty value
            // falls back to DefaultBridgeEMinDongleVersion, which is 1.1.0.
            if (!TryParseVersion(ResourceCatalog.GetUpdateProductValue("Device1BridgeEMinDongleVersion"), out Version minVersion))
            {
                return DefaultBridgeEMinDongleVersion;
            }

            return minVersion;
        }

        /// <summary>
        /// Bridge E Dongle のバージョン判定結果を破棄
        /// </summary>
        private void InvalidateBridgeEDongleVersionCache()
        {
            // Clearing the checked path makes the next EnsureBridgeEDongleVersionSupported call
            // query the dongle again. Until then, both IsSlot1BridgeECapable and
            // IsBridgeEDongleKnownUnsupported answer false.
            _bridgeEVersionCheckedDonglePath = string.Empty;
            _bridgeEVersionSupported = false;
        }

        /// <summary>
        /// Dongle 取り外し時に Bridge E 関連状態を初期化
        /// </summary>
        private void ResetBridgeEStateOnDongleRemoved()
        {
            // The stop is requested in the background before the child fields are cleared. The
            // version cache and the child-info cooldown are also reset, so a reinserted dongle is
            // checked afresh.
            RequestStopBridgeEMonitor();
            InvalidateBridgeEDongleVersionCache();
            _slot1BridgeEChildCount = 0;
            _slot1BridgeEChildMac = Array.Empty<byte>();
            _slot1BridgeEChildAddrType = 0;
            _slot1BridgeEDonglePath = string.Empty;
            _bridgeEChildInfoCooldownMac = string.Empty;
            _bridgeEChildInfoCooldownUntilUtc = DateTime.MinValue;
            // Drops slot 1's cached version, battery and request key and cancels any version read
            // in flight, so the card no longer shows the removed child's values.
            ClearSlotDeviceCache(1);
        }

        /// <summary>
        /// Slot1 が Bridge E 経由で接続可能な状態か
        /// </summary>
        private bool IsSlot1BridgeECapable()
        {
            if (!IsSlot1BridgeEConnectionEnabled())
            {
                return false;
            }

            // Three conditions must hold: a dongle path currently present on filter slot 2, a
            // cached positive version result, and that result recorded for this same path
            // (compared case-insensitively). The monitor must then report at least one paired
            // child; a null monitor counts as zero.
            string donglePath = ResolveBridgeEDonglePath();
            if (string.IsNullOrWhiteSpace(donglePath) || !_bridgeEVersionSupported ||
                !string.Equals(_bridgeEVersionCheckedDonglePath, donglePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return (_bridgeEMonitor?.PairedChildCount ?? 0) > 0;
        }

        /// <summary>
        /// 指定 Dongle が非対応バージョンと判定済みか
        /// </summary>
        private bool IsBridgeEDongleKnownUnsupported(string donglePath)
        {
            // True only when this exact path was already checked and found unsupported. A path
            // that was never checked returns false, so the caller still gets to run the check.
            return string.Equals(_bridgeEVersionCheckedDonglePath, donglePath, StringComparison.OrdinalIgnoreCase) && !_bridgeEVersionSupported;
        }

        /// <summary>
        /// Dongle のバージョンが Bridge E 対応か確認し結果を記録
        /// </summary>
        private bool EnsureBridgeEDongleVersionSupported(string donglePath)
        {
            // A path that was already checked returns the stored answer without any hardware
            // traffic.
            if (string.Equals(_bridgeEVersionCheckedDonglePath, donglePath, StringComparison.OrdinalIgnoreCase))
            {
                return _bridgeEVersionSupported;
            }

            // Queries the dongle with the configured dongle report ID. The major, minor and patch
            // fields are then converted to System.Version so they can be compared with the
            // minimum.
            bool hasVersion = _firmwareOperationService.TryGetBridgeEDongleVersion(donglePath, GetBridgeEDongleReportId(), out SemanticVersion dongleVersion);
            Version version = new Version((int)dongleVersion.major, (int)dongleVersion.minor, (int)dongleVersion.patch);
            // A failed read or a 0.0.0 version returns false without recording the path, so the
            // next call reads the dongle again instead of reusing a cached answer.
            if (!hasVersion || version.Equals(new Version(0, 0, 0)))
            {
                return false;
            }

            // Example: a dongle at 1.0.9 against the default minimum 1.1.0 compares lower and is
            // recorded as unsupported, while 1.1.0 or 2.0.0 is supported. The path and the result
            // are stored together so later calls reuse them.
            bool supported = version.CompareTo(GetBridgeEMinDongleVersion()) >= 0;
            _bridgeEVersionCheckedDonglePath = donglePath;
            _bridgeEVersionSupported = supported;
            return supported;
        }

        /// <summary>
        /// 接続中の Bridge E Dongle パスを取得
        /// </summary>
        private string ResolveBridgeEDonglePath()
        {
            // The dongle is looked up only when filter slot 2 is configured with the Bridge E
            // vendor and product IDs. Otherwise the path is empty and monitoring is stopped rather
            // than started.
            if (!IsBridgeEUpdateProductTarget(2))
            {
                return string.Empty;
            }

            return _hidConnection?.GetDeviceInstancePathByFilterSlot(2) ?? string.Empty;
        }

        /// <summary>
        /// Slot1 の接続方式を取得
        /// </summary>
        private Slot1ConnectionMode GetSlot1ConnectionMode()
        {
            // Bluetooth takes priority: any HID device on filter slot 1 makes slot 1 count as
            // Bluetooth, even if the monitor also reports a child.
            if ((_hidConnection?.GetDeviceCountByFilterSlot(1) ?? 0) > 0)
            {
                return Slot1ConnectionMode.Bluetooth;
            }

            // With no direct device, the child count copied from the monitor decides between None
            // and BridgeE.
            if (_slot1BridgeEChildCount <= 0)
            {
                return Slot1ConnectionMode.None;
            }

            return Slot1ConnectionMode.BridgeE;
        }

        /// <summary>
        /// Slot1 が Bridge E 経由で接続中か
        /// </summary>
        private bool IsSlot1BridgeEActive()
        {
            return GetSlot1ConnectionMode() == Slot1ConnectionMode.BridgeE;
        }

        /// <summary>
        /// 6 バイト MAC のバイト順を反転
        /// </summary>
        private static byte[] ReverseMacBytes(byte[] mac)
        {
            // Any array that is not exactly six bytes long is returned unchanged, and null becomes
            // an empty array. Example: 11-22-33-44-55-66 becomes 66-55-44-33-22-11.
            if (mac == null || mac.Length != 6)
            {
                return mac ?? Array.Empty<byte>();
            }

            byte[] reversed = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                reversed[i] = mac[5 - i];
            }

            return reversed;
        }

        /// <summary>
        /// Slot1 に Bridge E 経由で接続された子デバイス数
        /// </summary>
        private int GetSlot1BridgeEConnectedCount()
        {
            // When the feature flag is off, the cached child count is ignored, so
            // RefreshConnectionState does not add Bridge E children to slot 1.
            if (!IsSlot1BridgeEConnectionEnabled())
            {
                return 0;
            }

            return _slot1BridgeEChildCount;
        }

        /// <summary>
        /// 状況に応じて Bridge E 子デバイス監視を開始・停止
        /// </summary>
        private void EnsureSlot1BridgeEMonitoring()
        {
            // While an update is pending the monitor is left alone:
            // BeginUpdateFromPreparationAsync has already stopped it synchronously, and ShowPage
            // clears the flag when the preparation page is shown again.
            if (_bridgeEMonitor == null || _bridgeEUpdatePending)
            {
                return;
            }

            bool donglePresent = !string.IsNullOrWhiteSpace(ResolveBridgeEDonglePath());
            // Only a change from present to absent resets the Bridge E state, so repeated
            // refreshes without a dongle do not keep clearing caches.
            if (_bridgeEDonglePresentPrev && !donglePresent)
            {
                ResetBridgeEStateOnDongleRemoved();
            }

            _bridgeEDonglePresentPrev = donglePresent;

            // Monitoring is wanted only while the feature is enabled, no update sequence is
            // running and the preparation page is on screen. Leaving that page or starting an
            // update requests a stop.
            bool shouldMonitor = IsSlot1BridgeEConnectionEnabled() && !_state.IsUpdatingSequenceRunning && IsPreparationPanelActive();
            string donglePath = shouldMonitor ? ResolveBridgeEDonglePath() : string.Empty;
            if (!shouldMonitor || string.IsNullOrWhiteSpace(donglePath))
            {
                RequestStopBridgeEMonitor();
                return;
            }

            // If the monitor runs on a different dongle path, the version cache is dropped and a
            // stop is requested. A later call starts it on the new path once IsStarted reports
            // false.
            if (_bridgeEMonitor.IsStarted)
            {
                if (!string.Equals(_bridgeEMonitor.DonglePath, donglePath, StringComparison.OrdinalIgnoreCase))
                {
                    _bridgeEVersionCheckedDonglePath = string.Empty;
                    RequestStopBridgeEMonitor();
                }

                return;
            }

            // A start or stop task is already in flight. Returning here keeps Start and Stop from
            // running concurrently; a later refresh re-evaluates.
            if (_bridgeEStarting || _bridgeEStopping)
            {
                return;
            }

            // A dongle already found too old is not retried until the cache is cleared by dongle
            // removal, a path change or re-entering the preparation page.
            if (IsBridgeEDongleKnownUnsupported(donglePath))
            {
                return;
            }

            // Resource values are read on the calling thread before the task starts. The child
            // vendor and product IDs come from filter slot 1 and default to 0.
            byte reportId = GetBridgeEDongleReportId();
            NativeApiFunction.ProductCode productCode = GetBridgeEDongleProductCode();
            ushort childVendorId = ParseResourceUShort("DeviceFilter1VendorId", 0);
            ushort childProductId = ParseResourceUShort("DeviceFilter1ProductId", 0);
            // The flag is set before Task.Run, so a refresh that arrives before the task runs
            // already sees a start in progress.
            _bridgeEStarting = true;
            Task.Run(() =>
            {
                try
                {
                    // The version check runs inside the task because it talks to the dongle. An
                    // unsupported result returns without starting, and the cached result stops
                    // later calls from retrying.
                    if (!EnsureBridgeEDongleVersionSupported(donglePath))
                    {
                        return;
                    }

                    _bridgeEMonitor.Start(donglePath, reportId, productCode, childVendorId, childProductId);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Exceptions from the check or from Start are caught and ignored. The finally
                    // block clears the flag on every path, so a later refresh can try again.
                    _bridgeEStarting = false;
                }
            });
        }

        /// <summary>
        /// Bridge E 子デバイス監視を同期的に停止
        /// </summary>
        private void StopBridgeEMonitorSync()
        {
            try
            {
                // Blocks the caller until Stop returns, so the monitor is stopped before the
                // update tasks are built. Exceptions are caught and ignored.
                _bridgeEMonitor?.Stop();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bridge E 子デバイス監視の停止をバックグラウンドで要求
        /// </summary>
        private void RequestStopBridgeEMonitor()
        {
            // Returns when the monitor is missing, not started, or already stopping, so repeated
            // refreshes queue at most one stop task.
            if (_bridgeEMonitor == null || !_bridgeEMonitor.IsStarted || _bridgeEStopping)
            {
                return;
            }

            _bridgeEStopping = true;
            Task.Run(() =>
            {
                try
                {
                    _bridgeEMonitor.Stop();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _bridgeEStopping = false;
                }
            });
        }

        /// <summary>
        /// Bridge E 子デバイスの接続状態変化通知
        /// </summary>
        private void OnBridgeEConnectionChanged()
        {
            // Apply reads the monitor's current child snapshot rather than event data, so a call
            // that runs late still stores the newest state.
            void Apply()
            {
                if (IsDisposed || _bridgeEMonitor == null)
                {
                    return;
                }

                // While an update is pending the cached child data stays frozen, so the Bridge E
                // update task keeps the MAC and dongle path it was built with.
                if (_bridgeEUpdatePending)
                {
                    return;
                }

                _bridgeEMonitor.GetConnectedChild(out int childCount, out byte[] childMac, out byte childAddrType);
                _slot1BridgeEChildCount = childCount;
                _slot1BridgeEChildMac = childMac;
                _slot1BridgeEChildAddrType = childAddrType;
                _slot1BridgeEDonglePath = _bridgeEMonitor.DonglePath;
                // The screen is redrawn only on the preparation page; on other pages the fields
                // are updated without a redraw.
                if (IsPreparationPanelActive())
                {
                    UpdatePreparationScreenState();
                    UpdateNavigationButtons();
                }
            }

            if (IsDisposed)
            {
                return;
            }

            // The monitor may raise its event off the UI thread, so Apply is queued with
            // BeginInvoke, which does not wait. ShowPage also calls this handler directly on the
            // UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(Apply));
                return;
            }

            Apply();
        }

        /// <summary>
        /// Bridge E 経由で子デバイス情報を取得
        /// </summary>
        private Task<FirmwareOperationService.DeviceInformationResult> GetBridgeEChildInformationAsync(byte[] macAddress, byte addressType, CancellationToken token)
        {
            // Runs the blocking child query on the thread pool. The cached MAC is reversed before
            // the query. Cancellation is checked only before and after the query, so a cancelled
            // request still waits for the query to return before throwing.
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                SytemexPlusDeviceInformation information = default(SytemexPlusDeviceInformation);
                bool success = _bridgeEMonitor != null && _bridgeEMonitor.TryGetChildInformation(ReverseMacBytes(macAddress), addressType, out information);
                token.ThrowIfCancellationRequested();
                return new FirmwareOperationService.DeviceInformationResult(success, information);
            }, token);
        }

        /// <summary>
        /// 準備画面の再描画を UI スレッドで要求
        /// </summary>
        private void RequestPreparationScreenRefresh()
        {
            if (IsDisposed)
            {
                return;
            }

            // Does the same check and redraw as the direct branch below, posted when called off
            // the UI thread. The disposed and page checks are repeated inside because the form may
            // close or change page before the posted action runs.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed && IsPreparationPanelActive())
                    {
                        UpdatePreparationScreenState();
                        UpdateNavigationButtons();
                    }
                }));
                return;
            }

            if (!IsDisposed && IsPreparationPanelActive())
            {
                UpdatePreparationScreenState();
                UpdateNavigationButtons();
            }
        }
    }
}
