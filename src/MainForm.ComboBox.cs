/*
 * Holds the form's logic that is not tied to one screen: language switching, per-slot connection
 * counting, and the rules that turn cached versions and battery levels into card states and
 * next-button actions. It also detects a lost or swapped target during an update and builds
 * UpdateTask objects and the parameters for each transport. Configuration comes from
 * Device{slot}... keys read through ResourceCatalog.GetUpdateProductValue and parsed by helpers
 * that fall back to defaults on bad input. RefreshConnectionState fills _state's counts and flags,
 * which IsSlotConnected and IsSlotDuplicate read. PnP handlers call the Cancel... methods, which
 * compare the scheduler's task with the current device and cancel the run's token at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using FwUpdateTool.DeviceDetector;
using FwUpdateTool.Controls;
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
        /// 言語選択画面初期化
        /// </summary>
        private void InitializeLanguageScreen()
        {
            // The combo box items are filled later by ApplyLocalizedTexts, which the constructor
            // calls after all screens are initialized.
            cmbLanguage.SelectedIndexChanged += cmbLanguage_SelectedIndexChanged;
            // The embedded image named by LanguageImageFileName is used; if it is missing,
            // CreateLanguagePlaceholderImage draws one at the picture box's size.
            picLanguage.Image = LoadEmbeddedImageFromFileName(LanguageImageFileName) ??
                CreateLanguagePlaceholderImage(picLanguage.Width, picLanguage.Height);
        }

        /// <summary>
        /// 言語選択変更
        /// </summary>
        private void cmbLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // ApplyLocalizedTexts clears and refills the items and sets SelectedIndex, which
            // raises this event; the flag keeps that from being taken as a user choice.
            if (_isApplyingLanguage)
            {
                return;
            }

            // Index 1 maps to English. Every other index, including -1 for no selection, maps to
            // Japanese, matching the item order added in ApplyLocalizedTexts.
            UiLanguage selectedLanguage = cmbLanguage.SelectedIndex == 1 ? UiLanguage.English : UiLanguage.Japanese;
            if (selectedLanguage == _state.CurrentLanguage)
            {
                return;
            }

            _state.CurrentLanguage = selectedLanguage;
            ApplyLocalizedTexts();
        }

        /// <summary>
        /// 画面表示テキスト更新
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            // The guard flag must be set before cmbLanguage is refilled below, because refilling
            // raises SelectedIndexChanged.
            _isApplyingLanguage = true;
            Text = GetLocalizedText("AppTitle");
            lblTitle.Text = GetLocalizedText("LanguageScreenTitle");
            lblInstruction.Text = GetLocalizedText("LanguageInstruction");
            lblReleaseNotesTitle.Text = GetLocalizedText("ReleaseNotesTitle");
            ApplyPreparationLocalizedTexts();
            ApplyCompleteLocalizedTexts();
            ApplyUpdatingLocalizedTexts();

            // Items are rebuilt in the new language, Japanese at index 0 and English at index 1,
            // and the selection is restored from the state.
            cmbLanguage.Items.Clear();
            cmbLanguage.Items.Add(GetLocalizedText("LanguageOptionJapanese"));
            cmbLanguage.Items.Add(GetLocalizedText("LanguageOptionEnglish"));
            cmbLanguage.SelectedIndex = _state.CurrentLanguage == UiLanguage.English ? 1 : 0;

            ApplyReleaseNotesContent();
            // Showing the current page again reruns that page's refresh and restyles the
            // navigation buttons with the new texts.
            ShowPage(_state.CurrentPage);

            _isApplyingLanguage = false;
        }

        /// <summary>
        /// 現在言語のテキスト取得
        /// </summary>
        private string GetLocalizedText(string baseKey)
        {
            // Every localized string in the form comes through here, so the language stored in
            // _state decides which variant is returned.
            return ResourceCatalog.GetLocalizedText(baseKey, _state.CurrentLanguage == UiLanguage.English);
        }

        /// <summary>
        /// OSの表示言語に応じて初期言語を決定
        /// </summary>
        private static UiLanguage ResolveDefaultUiLanguage()
        {
            // Any UI culture whose two-letter name is "ja" (ja-JP for example) starts in Japanese;
            // every other culture starts in English.
            if (string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase))
            {
                return UiLanguage.Japanese;
            }

            return UiLanguage.English;
        }

        /// <summary>
        /// 接続状態更新
        /// </summary>
        private void RefreshConnectionState()
        {
            // Slot 1 counts direct HID devices on filter slot 1 plus children reported through the
            // Bridge E dongle. Example: one Bluetooth mouse plus one Bridge E child gives 2, which
            // IsSlotDuplicate treats as a duplicate.
            int slot1Device1Count = _hidConnection?.GetDeviceCountByFilterSlot(1) ?? 0;
            _state.LeftDeviceCount = slot1Device1Count + GetSlot1BridgeEConnectedCount();
            // Slot 2 is counted only when its title resource enables it; otherwise its count is 0.
            _state.RightDeviceCount = IsDeviceSlotEnabled(2) ? (_hidConnection?.GetDeviceCountByFilterSlot(2) ?? 0) : 0;
            _state.IsLeftConnected = _state.LeftDeviceCount > 0;
            _state.IsRightConnected = _state.RightDeviceCount > 0;
            // Each connection refresh also re-evaluates Bridge E monitoring, which starts or stops
            // the monitor and detects dongle removal.
            EnsureSlot1BridgeEMonitoring();
        }

        /// <summary>
        /// 準備画面表示パターンの判定
        /// </summary>
        private PreparationDisplayPattern ResolvePreparationDisplayPattern()
        {
            // Before OnHandleCreated creates the HID connection, nothing can be connected.
            if (_hidConnection == null)
            {
                return PreparationDisplayPattern.WaitingForConnection;
            }

            bool leftConnected = IsSlotConnected(1);
            bool rightConnected = IsDeviceSlotEnabled(2) && IsSlotConnected(2);

            // One connected slot is enough for the mixed pattern; each card then shows its own
            // connected or disconnected state.
            if (leftConnected || rightConnected)
            {
                return PreparationDisplayPattern.MixedReadySample;
            }

            return PreparationDisplayPattern.WaitingForConnection;
        }

        /// <summary>
        /// Hardware ID が PLUS マウス製品名書き込み対象かどうか
        /// </summary>
        private static bool IsBridgeEUpdateProductTarget(int slotNumber)
        {
            // Compares the slot's configured vendor and product IDs, default 0, with the Bridge E
            // constants; both must match exactly.
            return ParseResourceUShort($"DeviceFilter{slotNumber}VendorId", 0) == BridgeETargetVendorId
                && ParseResourceUShort($"DeviceFilter{slotNumber}ProductId", 0) == BridgeETargetProductId;
        }

        /// <summary>
        /// 準備画面カードの描画レイアウトを取得
        /// </summary>
        private static DeviceStatusCardLayoutMode GetPreparationCardLayoutMode(int slotNumber)
        {
            // Slot 2 defaults to the dongle layout and every other slot to the mouse layout; the
            // LayoutMode resource can override either.
            DeviceStatusCardLayoutMode defaultMode = slotNumber == 2
                ? DeviceStatusCardLayoutMode.Dongle
                : DeviceStatusCardLayoutMode.Mouse;
            string configured = ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "LayoutMode"));
            if (string.IsNullOrWhiteSpace(configured))
            {
                return defaultMode;
            }

            // The enum name is parsed case-insensitively, and an unknown name falls back to the
            // slot default. Enum.TryParse also accepts numeric strings.
            if (!Enum.TryParse(configured.Trim(), true, out DeviceStatusCardLayoutMode resourceMode))
            {
                return defaultMode;
            }

            return resourceMode;
        }

        /// <summary>
        /// 準備画面ガイド HTML の取得
        /// </summary>
        private string GetPreparationGuideHtml(int slotNumber)
        {
            // Lookup order: the guide for the current language, then the Japanese guide, then a
            // generated page that names the missing file.
            string localizedResourceName = GetPreparationGuideResourceName(slotNumber, _state.CurrentLanguage == UiLanguage.English);
            string html = ReadPreparationGuideResource(localizedResourceName);
            if (!string.IsNullOrWhiteSpace(html))
            {
                return html;
            }

            string fallbackResourceName = GetPreparationGuideResourceName(slotNumber, false);
            html = ReadPreparationGuideResource(fallbackResourceName);
            if (!string.IsNullOrWhiteSpace(html))
            {
                return html;
            }

            return BuildMissingPreparationGuideHtml(slotNumber);
        }

        /// <summary>
        /// 準備画面ガイド HTML リソース名の取得
        /// </summary>
        private static string GetPreparationGuideResourceName(int slotNumber, bool isEnglish)
        {
            // A configured resource name under a key such as Device1SetupHtml_En is used as it
            // stands. Otherwise the name is built: slot 2 in Japanese gives the web prefix
            // followed by device2-setup-ja.html.
            string configuredResourceName = ResourceCatalog.GetUpdateProductValue(
                "Device" + slotNumber + "SetupHtml_" + (isEnglish ? "En" : "Ja"));
            if (!string.IsNullOrWhiteSpace(configuredResourceName))
            {
                return configuredResourceName;
            }

            string languageSuffix = isEnglish ? "en" : "ja";
            return PreparationGuideEmbeddedResourcePrefix + "device" + slotNumber + "-setup-" + languageSuffix + ".html";
        }

        /// <summary>
        /// 準備画面ガイド HTML リソースの読込
        /// </summary>
        private static string ReadPreparationGuideResource(string resourceName)
        {
            // A missing resource yields an empty string rather than an exception, and callers
            // treat that as not found.
            using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return string.Empty;
                }

                // Reads as UTF-8 unless a byte order mark selects another encoding.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 準備画面ガイド HTML が見つからない時のフォールバック HTML 生成
        /// </summary>
        private string BuildMissingPreparationGuideHtml(int slotNumber)
        {
            // The fallback page shows the slot title and the expected file name, built with the
            // same pattern as the default resource name.
            string title = GetLocalizedText(GetDeviceSlotResourceKey(slotNumber, "Title"));
            string guideFileName = "device" + slotNumber + "-setup-" + (_state.CurrentLanguage == UiLanguage.English ? "en" : "ja") + ".html";
            if (_state.CurrentLanguage == UiLanguage.English)
            {
                return "<!DOCTYPE html><html><head><meta charset=\"utf-8\" /></head><body style=\"font-family:'Yu Gothic UI','Meiryo UI',sans-serif;color:#555c75;\">" +
                    "<h2>" + title + "</h2>" +
                    "<p>The guide HTML file could not be found.</p>" +
                    "<p>Please add <strong>" + guideFileName + "</strong> under <strong>EmbeddedFiles/Web</strong>.</p>" +
                    "</body></html>";
            }

            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\" /></head><body style=\"font-family:'Yu Gothic UI','Meiryo UI',sans-serif;color:#555c75;\">" +
                "<h2>" + title + "</h2>" +
                "<p>ガイド用の HTML ファイルが見つかりませんでした。</p>" +
                "<p><strong>EmbeddedFiles/Web</strong> 配下に <strong>" + guideFileName + "</strong> を配置してください。</p>" +
                "</body></html>";
        }

        /// <summary>
        /// 未接続時の接続誘導文を返す
        /// </summary>
        private string GetDisconnectedNoticeText(int slotNumber)
        {
            // A "true" value shows the wired prompt for every slot, ahead of the slot's own
            // connection type.
            if (bool.TryParse(ResourceCatalog.GetUpdateProductValue("DisconnectedPromptIsWired").Trim(), out bool isWired) && isWired)
            {
                return GetLocalizedText("NoticeConnectWired");
            }

            string connectionType = ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "ConnectionType"));
            if (string.Equals(connectionType, "Bluetooth", StringComparison.OrdinalIgnoreCase))
            {
                // Only slot 1 can offer the Bridge E route, and only when IsSlot1BridgeECapable
                // confirms a present, supported dongle with a paired child.
                if (slotNumber == 1 && IsSlot1BridgeECapable())
                {
                    return GetLocalizedText("NoticeConnectBluetoothOrBridgeE");
                }

                return GetLocalizedText("NoticeConnectBluetooth");
            }

            // Any connection type other than Bluetooth, an empty one included, uses the HID
            // prompt.
            return GetLocalizedText("NoticeConnectHid");
        }

        /// <summary>
        /// デバイスバージョン表示を取得
        /// </summary>
        private string GetDeviceVersionText(int slotNumber)
        {
            // Returns the cached text from the last device read; a missing or blank entry shows
            // the unknown-version text.
            if (_deviceVersionTextBySlot.TryGetValue(slotNumber, out string versionText) &&
                !string.IsNullOrWhiteSpace(versionText))
            {
                return versionText;
            }

            return GetLocalizedText("PreparationVersionUnknown");
        }

        /// <summary>
        /// デバイスバッテリー表示を取得
        /// </summary>
        private string GetDeviceBatteryText(int slotNumber)
        {
            // Products configured without a battery show no battery text.
            if (!HasBatteryInSlot(slotNumber))
            {
                return string.Empty;
            }

            // A null level means the device reported no battery and is also shown as an empty
            // string. Example: a level of 45 gives "45%".
            if (!_deviceBatteryLevelBySlot.TryGetValue(slotNumber, out byte? batteryLevel) ||
                !batteryLevel.HasValue)
            {
                return string.Empty;
            }

            return batteryLevel.Value + "%";
        }

        /// <summary>
        /// プロダクト固有リソースのバージョン文字列を "vM.m.r" 形式に整形して返す
        /// </summary>
        private string GetProductVersionText(string baseKey)
        {
            // The product resource is tried first, then the localized text with the same key.
            string raw = ResourceCatalog.GetUpdateProductValue(baseKey);
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = GetLocalizedText(baseKey);
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                return GetLocalizedText("PreparationVersionUnknown");
            }

            raw = raw.Trim();
            string[] parts = raw.Split('.');
            // Only values with exactly three dot parts are formatted. "1.2.3" passes the strings
            // "1", "2" and "3" to PreparationVersionFormat without numeric parsing, while "1.2" is
            // returned unchanged.
            if (parts.Length == 3)
            {
                return string.Format(GetLocalizedText("PreparationVersionFormat"), parts[0], parts[1], parts[2]);
            }

            // A single dash in the resource means the version is unknown.
            if (raw == "-")
            {
                return GetLocalizedText("PreparationVersionUnknown");
            }

            return raw;
        }

        /// <summary>
        /// 準備表示スロットが取得できた ProductCode を取得
        /// </summary>
        private static NativeApiFunction.ProductCode GetPreparationFunctionProductCode(int slotNumber)
        {
            string resourceKey = GetDeviceSlotResourceKey(slotNumber, "FunctionProductCode");
            // Slot 1 defaults to DefaultLeftFunctionProductCode and every other slot to
            // DefaultRightFunctionProductCode. A parsed value that is not a defined member reverts
            // to that default.
            ushort defaultValue = slotNumber == 1
                ? (ushort)DefaultLeftFunctionProductCode
                : (ushort)DefaultRightFunctionProductCode;
            ushort productCodeValue = ParseResourceUShort(resourceKey, defaultValue);
            if (!Enum.IsDefined(typeof(NativeApiFunction.ProductCode), productCodeValue))
            {
                return (NativeApiFunction.ProductCode)defaultValue;
            }

            return (NativeApiFunction.ProductCode)productCodeValue;
        }

        /// <summary>
        /// 準備表示スロットが取得できた ReportId を取得
        /// </summary>
        private static byte GetPreparationReportId(int slotNumber)
        {
            // The default is 0, and values above 255 also give 0 instead of being truncated.
            ushort reportIdValue = ParseResourceUShort(GetDeviceSlotResourceKey(slotNumber, "ReportId"), 0);
            if (reportIdValue > byte.MaxValue)
            {
                return 0;
            }

            return (byte)reportIdValue;
        }

        /// <summary>
        /// スロット別リソースキーの生成
        /// </summary>
        private static string GetDeviceSlotResourceKey(int slotNumber, string suffix)
        {
            // Example: slot 2 with suffix "ReportId" gives "Device2ReportId".
            return "Device" + slotNumber + suffix;
        }

        /// <summary>
        /// ResourceFormat が持つ数値文字列を ushort に変換し、不正時は既定値を返す
        /// </summary>
        private static ushort ParseResourceUShort(string resourceKey, ushort defaultValue)
        {
            // Accepts a decimal number or a "0x"-prefixed hex number after trimming. Examples:
            // "0x1F" gives 31 and "42" gives 42, while "70000", "-1", "0x" or "abc" give the
            // default.
            string value = ResourceCatalog.GetUpdateProductValue(resourceKey);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            value = value.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!ushort.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort hexValue))
                {
                    return defaultValue;
                }

                return hexValue;
            }

            ushort result;
            if (!ushort.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// 準備画面の接続済み状態を判定
        /// </summary>
        private PreparationConnectionState ResolveConnectedState(int slotNumber)
        {
            // Duplicate is checked first, so a slot with two devices never gets a version label,
            // even if a version is cached.
            if (IsSlotDuplicate(slotNumber))
            {
                return PreparationConnectionState.Duplicate;
            }
            // No cached version yet (read not finished or failed) or no valid VersionLatest
            // resource leaves the card without a label.
            if (!_deviceVersionValueBySlot.TryGetValue(slotNumber, out Version deviceVersion))
            {
                return PreparationConnectionState.NoLabel;
            }

            if (!TryParseVersion(ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "VersionLatest")), out Version latestVersion))
            {
                return PreparationConnectionState.NoLabel;
            }

            // Version.CompareTo orders by major, minor and then build. Example: device 1.0.4
            // against latest 1.1.0 is older, giving LowBattery when the battery is at or below 30
            // percent and UpdateAvailable otherwise. An equal or newer version is Latest.
            int versionCompare = deviceVersion.CompareTo(latestVersion);
            if (versionCompare < 0)
            {
                if (HasLowBatteryInSlot(slotNumber, PreparationLowBatteryThresholdPercent))
                {
                    return PreparationConnectionState.LowBattery;
                }

                return PreparationConnectionState.UpdateAvailable;
            }

            if (versionCompare >= 0)
            {
                return PreparationConnectionState.Latest;
            }

            return PreparationConnectionState.NoLabel;
        }

        /// <summary>
        /// X.Y.Z形式の数値文字列からシステムバージョンを生成
        /// </summary>
        private static bool TryParseVersion(string versionText, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            string[] parts = versionText.Trim().Split('.');
            if (parts.Length != 3)
            {
                return false;
            }

            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int major) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int minor) ||
                !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int patch))
            {
                return false;
            }

            version = new Version(major, minor, patch);
            return true;
        }

        /// <summary>
        /// 準備画面で次へ操作可能かを判定
        /// </summary>
        private bool CanStartUpdateFromPreparation()
        {
            // True when slot 1 is connected, or slot 2 is enabled and connected; version state is
            // not considered here.
            return IsSlotConnected(1) || (IsDeviceSlotEnabled(2) && IsSlotConnected(2));
        }

        /// <summary>
        /// 準備画面から進む前の処理判定を取得
        /// </summary>
        private PreparationStartDecision ResolvePreparationStartDecision()
        {
            // A disabled slot 2 counts as disconnected, so the single-slot rules below never see
            // it.
            PreparationStartSlotState slot1State = GetPreparationStartSlotState(1);
            PreparationStartSlotState slot2State = IsDeviceSlotEnabled(2)
                ? GetPreparationStartSlotState(2)
                : PreparationStartSlotState.Disconnected;

            if (!IsDeviceSlotEnabled(2))
            {
                return ResolveSingleSlotPreparationStartDecision(slot1State);
            }

            return ResolveDualSlotPreparationStartDecision(slot1State, slot2State);
        }

        /// <summary>
        /// 単一スロット使用時の次へ操作判定を取得
        /// </summary>
        private PreparationStartDecision ResolveSingleSlotPreparationStartDecision(PreparationStartSlotState state)
        {
            // With one slot, Latest turns the button into Finish, Updatable starts an update of
            // slot 1, and every other state disables it. No warning dialog is used in this mode.
            switch (state)
            {
                case PreparationStartSlotState.Latest:
                    return new PreparationStartDecision(PreparationStartAction.Finish, false, Array.Empty<int>());
                case PreparationStartSlotState.Updatable:
                    return new PreparationStartDecision(PreparationStartAction.Start, false, new[] { 1 });
                default:
                    return new PreparationStartDecision(PreparationStartAction.Disabled, false, Array.Empty<int>());
            }
        }

        /// <summary>
        /// 二スロット使用時の次へ操作判定を取得
        /// </summary>
        private PreparationStartDecision ResolveDualSlotPreparationStartDecision(
            PreparationStartSlotState left,
            PreparationStartSlotState right)
        {
            // Any updatable slot starts an update of the updatable slots only. Example: left
            // Updatable with right LowBattery updates slot 1 alone after the warning, while left
            // Latest with right Updatable updates slot 2 with no warning.
            if (left == PreparationStartSlotState.Updatable || right == PreparationStartSlotState.Updatable)
            {
                return new PreparationStartDecision(
                    PreparationStartAction.Start,
                    ShouldWarnForPreparationStart(left, right),
                    BuildPreparationUpdateSlots(left, right));
            }

            // Finish needs both slots at Latest; Latest mixed with Disconnected, Duplicate or
            // NotReady disables the button.
            if (left == PreparationStartSlotState.Latest && right == PreparationStartSlotState.Latest)
            {
                return new PreparationStartDecision(PreparationStartAction.Finish, false, Array.Empty<int>());
            }

            return new PreparationStartDecision(PreparationStartAction.Disabled, false, Array.Empty<int>());
        }

        /// <summary>
        /// 更新開始対象スロットを準備画面の判定結果から生成
        /// </summary>
        private static int[] BuildPreparationUpdateSlots(
            PreparationStartSlotState left,
            PreparationStartSlotState right)
        {
            // Array order is the update order, with slot 1 before slot 2.
            if (left == PreparationStartSlotState.Updatable && right == PreparationStartSlotState.Updatable)
            {
                return new[] { 1, 2 };
            }

            if (left == PreparationStartSlotState.Updatable)
            {
                return new[] { 1 };
            }

            if (right == PreparationStartSlotState.Updatable)
            {
                return new[] { 2 };
            }

            return Array.Empty<int>();
        }

        /// <summary>
        /// 確認ダイアログを表示すべき次へ操作かを判定
        /// </summary>
        private static bool ShouldWarnForPreparationStart(
            PreparationStartSlotState left,
            PreparationStartSlotState right)
        {
            // Warns when either slot is in a state other than Latest or Updatable, so a device
            // that will be left out of this update is confirmed first.
            return left == PreparationStartSlotState.LowBattery ||
                right == PreparationStartSlotState.LowBattery ||
                left == PreparationStartSlotState.Duplicate ||
                right == PreparationStartSlotState.Duplicate ||
                left == PreparationStartSlotState.Disconnected ||
                right == PreparationStartSlotState.Disconnected ||
                left == PreparationStartSlotState.NotReady ||
                right == PreparationStartSlotState.NotReady;
        }

        /// <summary>
        /// 準備画面で次へ操作を進められるスロットかを判定
        /// </summary>
        private PreparationStartSlotState GetPreparationStartSlotState(int slotNumber)
        {
            // Follows the same checks as ResolveConnectedState but separates Disconnected from
            // NotReady, so a missing device and a missing version comparison can be told apart.
            if (!IsDeviceSlotEnabled(slotNumber) || !IsSlotConnected(slotNumber))
            {
                return PreparationStartSlotState.Disconnected;
            }

            if (IsSlotDuplicate(slotNumber))
            {
                return PreparationStartSlotState.Duplicate;
            }

            if (!_deviceVersionValueBySlot.TryGetValue(slotNumber, out Version deviceVersion))
            {
                return PreparationStartSlotState.NotReady;
            }

            if (!TryParseVersion(ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "VersionLatest")), out Version latestVersion))
            {
                return PreparationStartSlotState.NotReady;
            }

            // Uses the same comparison and battery threshold as the card state, so the card label
            // and the next button agree.
            int versionCompare = deviceVersion.CompareTo(latestVersion);
            if (versionCompare < 0)
            {
                if (HasLowBatteryInSlot(slotNumber, PreparationLowBatteryThresholdPercent))
                {
                    return PreparationStartSlotState.LowBattery;
                }

                return PreparationStartSlotState.Updatable;
            }

            if (versionCompare >= 0)
            {
                return PreparationStartSlotState.Latest;
            }

            return PreparationStartSlotState.NotReady;
        }

        /// <summary>
        /// 現在表示中のスロットのいずれかが重複状態か
        /// </summary>
        private bool IsAnyDuplicateDeviceConnected()
        {
            return IsSlotDuplicate(1) || IsSlotDuplicate(2);
        }

        /// <summary>
        /// 重複警告を即時表示して良い状態か
        /// </summary>
        private bool ShouldShowDuplicateDeviceWarning()
        {
            bool leftDuplicate = IsSlotDuplicate(1);
            bool rightDuplicate = IsSlotDuplicate(2);

            // Both slots duplicated always warns. One duplicated slot warns only when the other
            // slot is not connected; with a disabled slot 2 that is always the case.
            if (leftDuplicate && rightDuplicate)
            {
                return true;
            }

            if (leftDuplicate)
            {
                return !IsSlotConnected(2);
            }

            if (rightDuplicate)
            {
                return !IsSlotConnected(1);
            }

            return false;
        }

        /// <summary>
        /// 表示中の最新デバイスかを判定
        /// </summary>
        private bool AreBothDevicesLatest()
        {
            // Single-slot products ignore slot 2. Otherwise both slots must be connected, neither
            // duplicated, and both at or above VersionLatest.
            if (!IsDeviceSlotEnabled(2))
            {
                return IsSlotConnected(1) && !IsSlotDuplicate(1) && IsSlotLatest(1);
            }

            return IsSlotConnected(1) && IsSlotConnected(2) && !IsAnyDuplicateDeviceConnected() &&
                IsSlotLatest(1) && IsSlotLatest(2);
        }

        /// <summary>
        /// 指定スロットが重複状態かを判定
        /// </summary>
        private bool IsSlotDuplicate(int slotNumber)
        {
            if (!IsDeviceSlotEnabled(slotNumber))
            {
                return false;
            }

            // Two or more devices counted on a slot make it a duplicate, including a Bluetooth
            // device plus a Bridge E child on slot 1.
            int deviceCount = slotNumber == 1 ? _state.LeftDeviceCount : _state.RightDeviceCount;
            return deviceCount >= 2;
        }

        /// <summary>
        /// 指定スロットの接続状態を取得
        /// </summary>
        private bool IsSlotConnected(int slotNumber)
        {
            if (!IsDeviceSlotEnabled(slotNumber))
            {
                return false;
            }

            // Reads the flags stored by RefreshConnectionState, so the answer is only as current
            // as the last refresh.
            return slotNumber == 1 ? _state.IsLeftConnected : _state.IsRightConnected;
        }

        /// <summary>
        /// 片方向がそれぞれのスロットから切断されているか確認
        /// </summary>
        private bool IsSingleSideDisconnected()
        {
            if (!IsDeviceSlotEnabled(2))
            {
                return false;
            }

            // Exclusive or: true when exactly one of the two slots is connected.
            return IsSlotConnected(1) ^ IsSlotConnected(2);
        }

        /// <summary>
        /// スロットが使用中かを判定
        /// </summary>
        private bool IsDeviceSlotEnabled(int slotNumber)
        {
            // Slot 1 is always in use. Any other slot is disabled when its localized title reads
            // "None", in any case and ignoring surrounding spaces.
            if (slotNumber == 1)
            {
                return true;
            }

            return !IsNoneResourceValue(GetLocalizedText(GetDeviceSlotResourceKey(slotNumber, "Title")));
        }

        /// <summary>
        /// リソース値が None かどうか
        /// </summary>
        private static bool IsNoneResourceValue(string value)
        {
            return string.Equals(value?.Trim(), "None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// スロットのデバイスが最新の場合はtrue
        /// </summary>
        private bool IsSlotLatest(int slotNumber)
        {
            // A missing cached version or VersionLatest resource counts as not latest.
            if (!_deviceVersionValueBySlot.TryGetValue(slotNumber, out Version deviceVersion))
            {
                return false;
            }

            Version latestVersion;
            if (!TryParseVersion(ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "VersionLatest")), out latestVersion))
            {
                return false;
            }

            return deviceVersion.CompareTo(latestVersion) >= 0;
        }

        /// <summary>
        /// 指定スロットがアップデート開始可能か
        /// </summary>
        private bool IsSlotUpdatableForStart(int slotNumber)
        {
            // Checks in order: connected, fewer than two HID devices on the filter slot, battery
            // above the threshold, a cached version, and that version older than VersionLatest.
            // Unlike IsSlotDuplicate, the device count here does not include Bridge E children.
            if (!IsSlotConnected(slotNumber))
            {
                return false;
            }

            if ((_hidConnection?.GetDeviceCountByFilterSlot(slotNumber) ?? 0) >= 2)
            {
                return false;
            }

            if (HasLowBatteryInSlot(slotNumber, PreparationLowBatteryThresholdPercent))
            {
                return false;
            }

            if (!_deviceVersionValueBySlot.TryGetValue(slotNumber, out Version deviceVersion))
            {
                return false;
            }

            Version latestVersion;
            if (!TryParseVersion(ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "VersionLatest")), out latestVersion))
            {
                return false;
            }

            return deviceVersion.CompareTo(latestVersion) < 0;
        }

        /// <summary>
        /// 指定スロットの低残量状態を判定
        /// </summary>
        private bool HasLowBatteryInSlot(int slotNumber, byte thresholdPercent)
        {
            // A disconnected slot or a product without a battery is never low. With the threshold
            // of 30, a level of 30 is low, 31 is not, and a null level is not.
            if (!IsSlotConnected(slotNumber))
            {
                return false;
            }

            if (!HasBatteryInSlot(slotNumber))
            {
                return false;
            }

            return _deviceBatteryLevelBySlot.TryGetValue(slotNumber, out byte? batteryLevel)
                && batteryLevel.HasValue
                && batteryLevel.Value <= thresholdPercent;
        }

        /// <summary>
        /// 指定スロットがバッテリーを持つ製品か
        /// </summary>
        private static bool HasBatteryInSlot(int slotNumber)
        {
            // Missing or unparsable values count as having a battery; only a parsed "false" turns
            // it off.
            string configured = ResourceCatalog.GetUpdateProductValue(GetDeviceSlotResourceKey(slotNumber, "HasBattery"));
            if (string.IsNullOrWhiteSpace(configured))
            {
                return true;
            }

            if (!bool.TryParse(configured.Trim(), out bool hasBattery))
            {
                return true;
            }

            return hasBattery;
        }

        /// <summary>
        /// 指定スロットの表示キャッシュを初期化
        /// </summary>
        private void ClearSlotDeviceCache(int slotNumber)
        {
            // The running read is cancelled and its request key removed together, so a read that
            // completes later fails the key check in RefreshDeviceVersionTextAsync and stores
            // nothing.
            CancelDeviceVersionRequest(slotNumber);
            _deviceVersionTextBySlot.Remove(slotNumber);
            _deviceVersionValueBySlot.Remove(slotNumber);
            _deviceBatteryLevelBySlot.Remove(slotNumber);
            _deviceVersionRequestKeyBySlot.Remove(slotNumber);
        }

        /// <summary>
        /// 更新中に全表示対象デバイスが切断されたか
        /// </summary>
        private bool IsDisconnectedDuringUpdate(UpdateTask currentTask)
        {
            // Counts and flags are refreshed first, so the check below uses current data.
            RefreshConnectionState();

            if (currentTask == null)
            {
                return false;
            }

            // Without a task the answer is false; otherwise only the current task's slot is
            // examined.
            return IsUpdateSlotDisconnectedDuringUpdate(currentTask.SlotNumber);
        }

        /// <summary>
        /// 更新対象スロットが物理切断、または照合対象の差し替えになったか
        /// </summary>
        private bool IsUpdateSlotDisconnectedDuringUpdate(int slotNumber)
        {
            UpdateTask task = _state.CurrentUpdateScheduler?.GetTaskBySlot(slotNumber);
            if (task == null)
            {
                return false;
            }

            // Once the slot's transfer is marked complete, losing the device, for example while it
            // restarts, no longer counts as an interruption.
            if (IsUpdateTransferCompleted(slotNumber))
            {
                return false;
            }

            if (!IsSlotConnected(slotNumber))
            {
                return true;
            }

            // A different HID instance path on the slot means another device was plugged in, which
            // counts as interrupted even though the slot is connected.
            string expectedInstancePath = task.DeviceInstancePath;
            if (!string.IsNullOrWhiteSpace(expectedInstancePath))
            {
                string currentInstancePath = _hidConnection?.GetDeviceInstancePathByFilterSlot(slotNumber) ?? string.Empty;
                if (!string.Equals(expectedInstancePath, currentInstancePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Addresses are compared after colons and dashes are removed, so "AA:BB:..." and
            // "AA-BB-..." match.
            string expectedBluetoothAddress = NormalizeBluetoothAddress(task.BluetoothAddress);
            if (!string.IsNullOrWhiteSpace(expectedBluetoothAddress))
            {
                string currentBluetoothAddress = NormalizeBluetoothAddress(_hidConnection?.GetDeviceByFilterSlot(slotNumber)?.BluetoothAddress ?? string.Empty);
                if (!string.Equals(expectedBluetoothAddress, currentBluetoothAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // A task aimed at the Bridge E dongle product returns false here once the path and
            // address checks have passed, so no dongle MAC is read while its update runs.
            if (IsTargetedBridgeEUpdateSlot(slotNumber))
            {
                return false;
            }

            if (task.IsBridgeEUpdateProductTarget && !IsBridgeEUpdateTargetCurrent(task))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Bridge E dongle targeted update の対象が更新中も現在の対象と一致しているか
        /// </summary>
        private bool IsBridgeEUpdateTargetCurrent(UpdateTask task)
        {
            // Tasks not aimed at the Bridge E dongle always count as current.
            if (!task.IsBridgeEUpdateProductTarget)
            {
                return true;
            }

            // The instance path and dongle MAC recorded when the task was built must both still
            // match. An empty recorded value means the target cannot be confirmed and gives false.
            string expectedInstancePath = task.DeviceInstancePath;
            if (string.IsNullOrWhiteSpace(expectedInstancePath))
            {
                return false;
            }

            int slotNumber = task.SlotNumber;
            string currentInstancePath = _hidConnection?.GetDeviceInstancePathByFilterSlot(slotNumber) ?? string.Empty;
            if (!string.Equals(expectedInstancePath, currentInstancePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string expectedMacAddress = task.BridgeEDongleMacAddress;
            if (string.IsNullOrWhiteSpace(expectedMacAddress))
            {
                return false;
            }

            // Reads the MAC from the dongle again, so each call is a hardware query.
            string currentMacAddress = GetCurrentBridgeEDongleMacAddress(slotNumber, currentInstancePath);
            return string.Equals(expectedMacAddress, currentMacAddress, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// PnP 切断通知から更新対象の差し替えを検知した場合に中断要求を出す
        /// </summary>
        private void CancelUpdatingSequenceIfRemovedTarget(string removedInstancePath)
        {
            // Acts only while a sequence runs with a live cancellation source and a known current
            // slot.
            if (!_state.IsUpdatingSequenceRunning || _state.UpdatingCancellationTokenSource == null)
            {
                return;
            }

            int? currentSlotNumber = _state.CurrentUpdatingSlotNumber;
            if (!currentSlotNumber.HasValue)
            {
                return;
            }

            // Without a path, the current slot is rechecked against the current connection data.
            // With a path, only an exact case-insensitive match with the task's recorded instance
            // path cancels the run.
            if (string.IsNullOrWhiteSpace(removedInstancePath))
            {
                if (IsInterruptibleUpdateSlot(currentSlotNumber.Value) && IsUpdateSlotDisconnectedDuringUpdate(currentSlotNumber.Value))
                {
                    RequestUpdatingSequenceCancellation();
                }

                return;
            }

            if (IsRemovedUpdateTarget(currentSlotNumber.Value, removedInstancePath))
            {
                RequestUpdatingSequenceCancellation();
            }
        }

        /// <summary>
        /// Slot1の更新中に、後続のSlot2対象が先に切断されたかを記録
        /// </summary>
        private void TrackPendingDevice2UpdateTargetDisconnection(string removedInstancePath)
        {
            // Records that slot 2's HID target was unplugged while another slot was updating; the
            // flag is set once per run. RunUpdatingSequenceAsync checks it and ends the run before
            // slot 2 starts.
            if (!_state.IsUpdatingSequenceRunning || string.IsNullOrWhiteSpace(removedInstancePath) || _state.Device2UpdateTargetDisconnectedWhileOtherSlotUpdating)
            {
                return;
            }

            UpdateScheduler scheduler = _state.CurrentUpdateScheduler;
            // Nothing is tracked without a scheduler or after slot 2's transfer is complete.
            if (scheduler == null || scheduler.IsTransferCompleted(2))
            {
                return;
            }

            UpdateTask device2Task = scheduler.GetTaskBySlot(2);
            // Bluetooth targets and tasks without a recorded instance path are not matched by
            // removal path.
            if (device2Task == null || device2Task.IsBluetooth || string.IsNullOrWhiteSpace(device2Task.DeviceInstancePath))
            {
                return;
            }

            // While slot 2 itself is updating, its removal is handled by the cancellation path
            // instead.
            if (_state.CurrentUpdatingSlotNumber == 2)
            {
                return;
            }

            if (string.Equals(device2Task.DeviceInstancePath, removedInstancePath, StringComparison.OrdinalIgnoreCase))
            {
                _state.Device2UpdateTargetDisconnectedWhileOtherSlotUpdating = true;
            }
        }

        /// <summary>
        /// USB 経路で再接続が完了した場合に、現在の更新対象なら中断を解除せず、異なる対象なら更新中断とする
        /// </summary>
        private void CancelUpdatingSequenceIfDisconnectedTarget(string arrivalInstancePath)
        {
            if (!_state.IsUpdatingSequenceRunning || _state.UpdatingCancellationTokenSource == null)
            {
                return;
            }

            int? currentSlotNumber = _state.CurrentUpdatingSlotNumber;
            if (!currentSlotNumber.HasValue)
            {
                return;
            }

            // An arrival for an unrelated device is ignored. An empty path or a path matching the
            // current target triggers the recheck.
            if (!string.IsNullOrWhiteSpace(arrivalInstancePath) &&
                !IsArrivalForCurrentUpdatingTarget(currentSlotNumber.Value, arrivalInstancePath))
            {
                return;
            }

            // A device that came back as the same target passes the path checks and the run
            // continues; a swapped device fails them and the run is cancelled.
            bool isInterruptedAgain = IsInterruptibleUpdateSlot(currentSlotNumber.Value) && IsUpdateSlotDisconnectedDuringUpdate(currentSlotNumber.Value);
            if (isInterruptedAgain)
            {
                RequestUpdatingSequenceCancellation();
            }
        }

        /// <summary>
        /// PnP 到着通知が現在の更新対象そのものかを判定
        /// </summary>
        private bool IsArrivalForCurrentUpdatingTarget(int slotNumber, string arrivalInstancePath)
        {
            // Matches either the path recorded in the task or the path currently shown on the
            // task's filter slot.
            UpdateTask task = _state.CurrentUpdateScheduler?.GetTaskBySlot(slotNumber);
            if (task == null)
            {
                return false;
            }

            if (string.Equals(task.DeviceInstancePath, arrivalInstancePath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string currentInstancePath = _hidConnection?.GetDeviceInstancePathByFilterSlot(slotNumber) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(currentInstancePath) &&
                string.Equals(currentInstancePath, arrivalInstancePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 更新中断要求を一度のみ発行
        /// </summary>
        private void RequestUpdatingSequenceCancellation()
        {
            // Cancel is issued at most once per source. RunUpdatingSequenceAsync sets the field to
            // null before disposing the source, so a finished run's source is not touched here.
            if (_state.UpdatingCancellationTokenSource == null || _state.UpdatingCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _state.UpdatingCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// PnP 切断通知が更新対象を指すか
        /// </summary>
        private bool IsRemovedUpdateTarget(int slotNumber, string removedInstancePath)
        {
            // Only a slot whose transfer is not complete can be interrupted by removal, and an
            // empty recorded path never matches.
            if (!IsInterruptibleUpdateSlot(slotNumber))
            {
                return false;
            }

            string targetPath = _state.CurrentUpdateScheduler?.GetTaskBySlot(slotNumber)?.DeviceInstancePath ?? string.Empty;
            return !string.IsNullOrWhiteSpace(targetPath) &&
                string.Equals(targetPath, removedInstancePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 更新対象スロットの実通信開始後は USB 双方向チャネル切断を更新失敗扱いにしない
        /// </summary>
        private bool IsTargetedBridgeEUpdateSlot(int slotNumber)
        {
            // True for any task aimed at the Bridge E dongle product, whatever its transfer state.
            UpdateTask task = _state.CurrentUpdateScheduler?.GetTaskBySlot(slotNumber);
            return task != null && task.IsBridgeEUpdateProductTarget;
        }

        /// <summary>
        /// 指定スロットの更新が実通信開始まで完了したか
        /// </summary>
        private bool IsUpdateTransferCompleted(int slotNumber)
        {
            return _state.CurrentUpdateScheduler?.IsTransferCompleted(slotNumber) ?? false;
        }

        /// <summary>
        /// 指定スロットが更新開始済みで、ケーブル抜けによる中断判定の対象か
        /// </summary>
        private bool IsInterruptibleUpdateSlot(int slotNumber)
        {
            // A slot is interruptible while it belongs to the current scheduler and its transfer
            // is not yet marked complete.
            return (_state.CurrentUpdateScheduler?.ContainsSlot(slotNumber) ?? false) && !IsUpdateTransferCompleted(slotNumber);
        }

        /// <summary>
        /// いずれかのスロットが中断判定の対象か
        /// </summary>
        private bool HasInterruptibleUpdatingTarget()
        {
            return IsInterruptibleUpdateSlot(1) || IsInterruptibleUpdateSlot(2);
        }

        /// <summary>
        /// 現在 USB に繋がっている Bridge E Dongle MAC を文字列化して返す
        /// </summary>
        private string GetCurrentBridgeEDongleMacAddress(int slotNumber, string deviceInstancePath)
        {
            // Only slots configured with the Bridge E IDs and a known instance path are queried;
            // any other case or a failed read gives an empty string.
            if (!IsBridgeEUpdateProductTarget(slotNumber) || string.IsNullOrWhiteSpace(deviceInstancePath))
            {
                return string.Empty;
            }

            // The slot's update product code and report ID are also used to address the dongle for
            // this read.
            NativeApiFunction.ProductCode productCode = (NativeApiFunction.ProductCode)GetUpdateProductCode(slotNumber);
            byte[] macAddress;
            if (!_firmwareOperationService.TryGetBridgeEDongleMacAddress(deviceInstancePath, GetPreparationReportId(slotNumber), productCode, out macAddress))
            {
                return string.Empty;
            }

            return FormatMacAddress(macAddress);
        }

        /// <summary>
        /// 6 バイト MAC を大文字 16 進文字列に整形
        /// </summary>
        private static string FormatMacAddress(byte[] macAddress)
        {
            if (macAddress == null || macAddress.Length != 6)
            {
                return string.Empty;
            }

            // Example: bytes 0A 1B 2C 3D 4E 5F give "0A1B2C3D4E5F"; BitConverter emits upper-case
            // hex.
            return BitConverter.ToString(macAddress).Replace("-", string.Empty);
        }

        /// <summary>
        /// Bluetooth アドレスの形式差を吸収する
        /// </summary>
        private static string NormalizeBluetoothAddress(string value)
        {
            // Only colons and dashes are removed and letter case is kept, so callers compare with
            // OrdinalIgnoreCase.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace(":", string.Empty).Replace("-", string.Empty).Trim();
        }

        /// <summary>
        /// 更新後の初期化モード送信前に対象ターゲットの再接続を待つ
        /// </summary>
        private async System.Threading.Tasks.Task WaitForDeviceReconnectAfterUpdateAsync(bool waitLeft, bool waitRight)
        {
            if (!waitLeft && !waitRight)
            {
                return;
            }

            // Polls every 200 ms for up to 30 seconds. On timeout it returns without signalling,
            // and the caller goes on to the reset step.
            DateTime timeoutAt = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < timeoutAt)
            {
                RefreshConnectionState();

                bool leftReady = !waitLeft || IsSlotConnected(1);
                bool rightReady = !waitRight || IsSlotConnected(2);
                if (leftReady && rightReady)
                {
                    return;
                }

                await System.Threading.Tasks.Task.Delay(200);
            }
        }

        /// <summary>
        /// 更新中デバイスの表示文字列を取得
        /// </summary>
        private string GetUpdatingDeviceDisplayText(int slotNumber)
        {
            // Joins the slot title and the formatted VersionLatest as "title : version". Any slot
            // number other than 1 uses the Device2 keys.
            string deviceTitle = GetLocalizedText(slotNumber == 1 ? "Device1Title" : "Device2Title");
            string latestVersion = GetProductVersionText(slotNumber == 1 ? "Device1VersionLatest" : "Device2VersionLatest");
            return string.Format(CultureInfo.InvariantCulture, "{0} : {1}", deviceTitle, latestVersion);
        }

        /// <summary>
        /// Bluetooth アドレスを16 進数値に変換
        /// </summary>
        private static bool TryParseBluetoothAddress(string rawAddress, out ulong address)
        {
            // Colons and dashes are removed and the rest is parsed as hex. Example:
            // "AA:BB:CC:DD:EE:FF" gives 0xAABBCCDDEEFF, while an empty string or a non-hex
            // character fails and leaves 0.
            address = 0;
            if (string.IsNullOrWhiteSpace(rawAddress))
            {
                return false;
            }

            return ulong.TryParse(
                rawAddress.Replace(":", string.Empty).Replace("-", string.Empty).Trim(),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out address);
        }

        /// <summary>
        /// カード用 GUID リソースを解析
        /// </summary>
        private static Guid ParseResourceGuid(string resourceKey, Guid defaultValue)
        {
            // A missing or unparsable value gives the default, which for every BLE UUID here is
            // Guid.Empty.
            if (!Guid.TryParse(ResourceCatalog.GetUpdateProductValue(resourceKey), out Guid value))
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// 準備画面が持つ更新パラメータを取得
        /// </summary>
        private static ushort GetUpdateProductCode(int slotNumber)
        {
            // Slot 1 reads Device1UpdateProductCode with a default of 1004; every other slot reads
            // the Device2 key with a default of 1.
            string resourceKey = slotNumber == 1 ? "Device1UpdateProductCode" : "Device2UpdateProductCode";
            ushort defaultValue = slotNumber == 1 ? DefaultLeftUpdateProductCode : DefaultRightUpdateProductCode;
            return ParseResourceUShort(resourceKey, defaultValue);
        }

        /// <summary>
        /// リソース設定として比較するための接続種別を取得
        /// </summary>
        private static string GetConnectionType(int slotNumber)
        {
            return ResourceCatalog.GetUpdateProductValue($"Device{slotNumber}ConnectionType");
        }

        /// <summary>
        /// 準備画面のデバイス情報に応じたファームウェアパスを解決
        /// </summary>
        private static string ResolveFirmwarePath(int slotNumber)
        {
            // Only embedded firmware is supported. A missing resource name or resource gives an
            // empty path, and the parameter builders then return null, which fails the update.
            string configuredResource = ResourceCatalog.GetUpdateProductValue($"Device{slotNumber}FirmwareResourceName");
            if (!string.IsNullOrWhiteSpace(configuredResource))
            {
                string embeddedPath = ExtractManifestResourceToTempFile(configuredResource, slotNumber);
                if (!string.IsNullOrWhiteSpace(embeddedPath))
                {
                    return embeddedPath;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 埋め込み Manifest Resource を一時ファイルへ展開
        /// </summary>
        private static string ExtractManifestResourceToTempFile(string resourceName, int slotNumber)
        {
            Assembly assembly = typeof(MainForm).Assembly;
            string fullResourceName = resourceName;
            // The firmware prefix is added unless the name already starts with it, compared
            // case-insensitively.
            if (!resourceName.StartsWith(EmbeddedFirmwareResourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                fullResourceName = EmbeddedFirmwareResourcePrefix + resourceName;
            }

            Stream resourceStream = assembly.GetManifestResourceStream(fullResourceName);
            if (resourceStream == null)
            {
                // Fallback search: the first resource whose name ends with "." plus the given
                // name, so "fw.bin" matches a name ending in ".fw.bin".
                string suffix = "." + resourceName;
                foreach (string candidateName in assembly.GetManifestResourceNames())
                {
                    if (!candidateName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    resourceStream = assembly.GetManifestResourceStream(candidateName);
                    break;
                }
            }

            // A using statement on a null stream is allowed and skips disposal, so the null check
            // can sit inside it.
            using (resourceStream)
            {
                if (resourceStream == null)
                {
                    return string.Empty;
                }

                // The temporary file keeps the resource's extension (".bin" when there is none)
                // and a new GUID in its name, so repeated runs do not collide. This method does
                // not delete the file.
                string extension = Path.GetExtension(resourceName);
                if (string.IsNullOrWhiteSpace(extension))
                {
                    extension = ".bin";
                }

                string tempFileName = $"FwUpdateTool_Device{slotNumber}_{Guid.NewGuid():N}{extension}";
                string tempPath = Path.Combine(Path.GetTempPath(), tempFileName);

                using (FileStream destinationStream = File.Create(tempPath))
                {
                    resourceStream.CopyTo(destinationStream);
                }

                return tempPath;
            }
        }

        /// <summary>
        /// ファームウェアファイルのサイズとハッシュを検査
        /// </summary>
        private static bool ValidateFirmwareFile(int slotNumber, string firmwarePath)
        {
            // Three gates: the file exists, is larger than 1024 bytes, and its SHA-512 matches the
            // DeviceNFirmwareSha512 resource. A missing hash resource rejects the file.
            if (string.IsNullOrWhiteSpace(firmwarePath) || !File.Exists(firmwarePath))
            {
                return false;
            }

            FileInfo fileInfo = new FileInfo(firmwarePath);
            if (fileInfo.Length <= 1024)
            {
                return false;
            }

            string expectedHash = ResourceCatalog.GetUpdateProductValue($"Device{slotNumber}FirmwareSha512");
            if (string.IsNullOrWhiteSpace(expectedHash))
            {
                return false;
            }

            // The expected hash may contain dashes or spaces and any letter case; the computed
            // hash is upper-case hex without separators.
            string normalized = NormalizeHash(expectedHash);
            if (string.Equals(ComputeSha512Hex(firmwarePath), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// ハッシュ文字列から区切り文字と空白を除去
        /// </summary>
        private static string NormalizeHash(string hash)
        {
            return (hash ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
        }

        /// <summary>
        /// ファイルSHA512を算出
        /// </summary>
        private static string ComputeSha512Hex(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            {
                using (SHA512 sha = SHA512.Create())
                {
                    byte[] bytes = sha.ComputeHash(stream);
                    // The 64-byte SHA-512 digest becomes 128 hex characters.
                    return BitConverter.ToString(bytes).Replace("-", string.Empty);
                }
            }
        }

        /// <summary>
        /// 0-100 の進捗を指定レンジにマッピング
        /// </summary>
        private static int MapProgress(int startPercent, int endPercent, double progress)
        {
            // Progress is clamped to 0..100, scaled to the range and rounded half away from zero.
            // Examples: (0, 100, 58.5) gives 59, (20, 60, 50) gives 40, and a progress of 120
            // gives the end value.
            double clamped = Math.Max(0, Math.Min(100, progress));
            int range = endPercent - startPercent;
            return startPercent + (int)Math.Round(range * clamped / 100.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// アップデート完了後のデータを削除する処理
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ExecuteResetDataAfterUpdateAsync(UpdateTask task, System.Threading.CancellationToken cancellationToken)
        {
            // A reset code of 0 means the task has no reset step, which counts as success.
            if (task.ResetProductCode == 0)
            {
                return true;
            }

            // The blocking retry loop runs on the thread pool, so its sleeps do not block the UI
            // thread.
            return await System.Threading.Tasks.Task.Run(() => ExecuteResetDataAfterUpdate(task, cancellationToken));
        }

        /// <summary>
        /// アップデート完了後のデータを削除する処理
        /// </summary>
        private bool ExecuteResetDataAfterUpdate(UpdateTask task, System.Threading.CancellationToken cancellationToken)
        {
            // Up to five attempts. A 5-second sleep comes before every attempt except the last,
            // the first included, so the worst case adds 20 seconds to the time of the five calls.
            for (int attempt = 1; attempt <= ResetDataAfterUpdateMaxAttempts; attempt++)
            {
                if (attempt < ResetDataAfterUpdateMaxAttempts)
                {
                    System.Threading.Thread.Sleep(ResetDataAfterUpdateRetryDelayMs);
                }

                bool success;
                // Bridge E children are reset through the dongle after its path is re-resolved;
                // direct devices use their current instance path. .Result blocks this pool thread
                // until each call finishes.
                if (task.IsBridgeEChildConnection)
                {
                    BridgeEChildUpdateInfo child = task.BridgeEChild;
                    string resetDonglePath = ResolveBridgeEResetDonglePath(child);
                    success = _firmwareOperationService.TryExecuteResetDataViaBridgeE(
                        resetDonglePath,
                        child.DongleReportId,
                        (NativeApiFunction.ProductCode)child.DongleProductCode,
                        child.AddressType,
                        ReverseMacBytes(child.MacAddress)).Result;
                }
                else
                {
                    string currentDeviceInstancePath = ResolveResetDeviceInstancePath(task);
                    success = _firmwareOperationService.TryExecuteResetData(
                        currentDeviceInstancePath,
                        task.ReportId,
                        (NativeApiFunction.ProductCode)task.ResetProductCode).Result;
                }

                if (success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// リセットとデータ削除実行時点のBridge E Dongleパスを再解決する
        /// </summary>
        private string ResolveBridgeEResetDonglePath(BridgeEChildUpdateInfo child)
        {
            // The HID list is reloaded so a dongle that re-enumerated after the update is found
            // under its current path. If none is found, the path recorded in the child info is
            // used.
            _hidConnection?.InitDeviceList();
            RefreshConnectionState();
            string currentPath = IsBridgeEUpdateProductTarget(2)
                ? _hidConnection?.GetDeviceInstancePathByFilterSlot(2) ?? string.Empty
                : string.Empty;
            return string.IsNullOrWhiteSpace(currentPath) ? child.DonglePath : currentPath;
        }

        /// <summary>
        /// リセットとデータ削除実行時点のHID対象パスを再解決する
        /// </summary>
        private string ResolveResetDeviceInstancePath(UpdateTask task)
        {
            // Prefers the task's recorded path if it is the slot's current device or still in the
            // device list, then the slot's current path, and finally the recorded path even if it
            // is absent.
            _hidConnection?.InitDeviceList();
            RefreshConnectionState();
            string currentPath = _hidConnection?.GetDeviceInstancePathByFilterSlot(task.SlotNumber);
            if (!string.IsNullOrWhiteSpace(task.DeviceInstancePath))
            {
                if (string.Equals(currentPath, task.DeviceInstancePath, StringComparison.OrdinalIgnoreCase))
                {
                    return task.DeviceInstancePath;
                }

                if (_hidConnection?.CurrentDeviceList.ContainsKey(task.DeviceInstancePath) == true)
                {
                    return task.DeviceInstancePath;
                }
            }

            if (!string.IsNullOrWhiteSpace(currentPath))
            {
                return currentPath;
            }

            return string.IsNullOrWhiteSpace(task.DeviceInstancePath) ? string.Empty : task.DeviceInstancePath;
        }

        /// <summary>
        /// 指定スロットの更新スケジューラを作成
        /// </summary>
        private UpdateScheduler CreateUpdateScheduler(IReadOnlyList<int> slotNumbers)
        {
            // Bluetooth slots need a fresh device list so their addresses are current before the
            // tasks are built.
            RefreshUpdateTaskSources(slotNumbers);

            var tasks = new List<UpdateTask>();
            foreach (int slotNumber in slotNumbers)
            {
                tasks.Add(CreateUpdateTask(slotNumber));
            }

            // Tasks keep the order of slotNumbers, which the update loop follows.
            return new UpdateScheduler(tasks);
        }

        /// <summary>
        /// 更新対象情報を作成
        /// </summary>
        private UpdateTask CreateUpdateTask(int slotNumber)
        {
            // Slot 1 over Bridge E uses the dongle path and the child data cached from the monitor
            // instead of a direct HID device.
            if (slotNumber == 1 && IsSlot1BridgeEActive())
            {
                return CreateBridgeEChildUpdateTask();
            }

            string instancePath = _hidConnection?.GetDeviceInstancePathByFilterSlot(slotNumber) ?? string.Empty;
            HardwareInfoFormat device = _hidConnection?.GetDeviceByFilterSlot(slotNumber);
            // An empty Bluetooth address makes Bluetooth slots reload the device list once more.
            string bluetoothAddress = ResolveUpdateTaskBluetoothAddress(slotNumber, device?.BluetoothAddress ?? string.Empty);
            // The dongle MAC is read now for Bridge E product slots, so
            // IsBridgeEUpdateTargetCurrent can later detect a swapped dongle. The last argument is
            // null because no Bridge E child is involved.
            return new UpdateTask(
                slotNumber,
                GetConnectionType(slotNumber),
                instancePath,
                bluetoothAddress,
                GetCurrentBridgeEDongleMacAddress(slotNumber, instancePath),
                ResolveFirmwarePath(slotNumber),
                GetPreparationReportId(slotNumber),
                GetUpdateProductCode(slotNumber),
                IsBridgeEUpdateProductTarget(slotNumber),
                GetResetProductCode(slotNumber),
                ParseResourceGuid($"Device{slotNumber}ServiceUuid", DefaultBleServiceUuid),
                ParseResourceGuid($"Device{slotNumber}WriteCharacteristicUuid", DefaultBleWriteCharacteristicUuid),
                ParseResourceGuid($"Device{slotNumber}ReadCharacteristicUuid", DefaultBleReadCharacteristicUuid),
                ParseResourceGuid($"Device{slotNumber}NotifyCharacteristicUuid", DefaultBleNotifyCharacteristicUuid),
                null);
        }

        /// <summary>
        /// スロット1が Bridge E 親経路として接続されているアップデートタスクを作成する
        /// </summary>
        private UpdateTask CreateBridgeEChildUpdateTask()
        {
            // The dongle path cached by OnBridgeEConnectionChanged becomes the task's instance
            // path. The Bluetooth address and dongle MAC stay empty because the child is reached
            // through the dongle.
            string donglePath = _slot1BridgeEDonglePath;
            // The child info carries two sets of IDs: the child's update product code and report
            // ID for the transfer, and the dongle's product code and report ID for the reset
            // request.
            var child = new BridgeEChildUpdateInfo(
                donglePath,
                _slot1BridgeEChildMac,
                _slot1BridgeEChildAddrType,
                GetBridgeEChildUpdateProductCode(),
                GetBridgeEChildReportId(),
                (ushort)GetBridgeEDongleProductCode(),
                GetBridgeEDongleReportId());
            return new UpdateTask(
                1,
                GetConnectionType(1),
                donglePath,
                string.Empty,
                string.Empty,
                ResolveFirmwarePath(1),
                GetBridgeEChildReportId(),
                GetBridgeEChildUpdateProductCode(),
                IsBridgeEUpdateProductTarget(1),
                GetResetProductCode(1),
                ParseResourceGuid("Device1ServiceUuid", DefaultBleServiceUuid),
                ParseResourceGuid("Device1WriteCharacteristicUuid", DefaultBleWriteCharacteristicUuid),
                ParseResourceGuid("Device1ReadCharacteristicUuid", DefaultBleReadCharacteristicUuid),
                ParseResourceGuid("Device1NotifyCharacteristicUuid", DefaultBleNotifyCharacteristicUuid),
                child);
        }

        /// <summary>
        /// 更新準備時点のBLEなどの更新対象情報を再取得する
        /// </summary>
        private void RefreshUpdateTaskSources(IReadOnlyList<int> slotNumbers)
        {
            // One reload covers all slots, so the loop returns after the first Bluetooth slot.
            foreach (int slotNumber in slotNumbers)
            {
                if (!IsUpdateSlotBluetooth(slotNumber))
                {
                    continue;
                }

                _hidConnection?.InitDeviceList();
                RefreshConnectionState();
                return;
            }
        }

        /// <summary>
        /// Bluetooth更新対象のアドレスを準備表示値に依存せず解決する
        /// </summary>
        private string ResolveUpdateTaskBluetoothAddress(int slotNumber, string currentAddress)
        {
            // Non-Bluetooth slots, and Bluetooth slots that already have an address, return the
            // given value without reloading.
            if (!IsUpdateSlotBluetooth(slotNumber) || !string.IsNullOrWhiteSpace(currentAddress))
            {
                return currentAddress;
            }

            _hidConnection?.InitDeviceList();
            RefreshConnectionState();
            HardwareInfoFormat device = _hidConnection?.GetDeviceByFilterSlot(slotNumber);
            return device?.BluetoothAddress ?? string.Empty;
        }

        /// <summary>
        /// 更新対象スロットがBluetooth接続設定かを判定
        /// </summary>
        private static bool IsUpdateSlotBluetooth(int slotNumber)
        {
            return string.Equals(GetConnectionType(slotNumber), "Bluetooth", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// アップデート完了後に初期化モードを送信するProductCodeを取得
        /// </summary>
        private static ushort GetResetProductCode(int slotNumber)
        {
            // Slot 1 defaults to reset code 4 and any other slot to 0, which means no reset.
            ushort defaultValue = slotNumber == 1 ? (ushort)4 : (ushort)0;
            return ParseResourceUShort($"Device{slotNumber}ResetProductCode", defaultValue);
        }

        /// <summary>
        /// HID用アップデータへ渡すパラメータを作成
        /// </summary>
        private static HidUpdater.UpdateParameters BuildHidUpdateParameters(UpdateTask task)
        {
            // Returns null when the instance path or the firmware path is missing; UpdateSlotAsync
            // treats null as a failed update.
            if (string.IsNullOrWhiteSpace(task.DeviceInstancePath) || string.IsNullOrWhiteSpace(task.FirmwarePath))
            {
                return null;
            }

            return new HidUpdater.UpdateParameters
            {
                DeviceId = task.DeviceInstancePath,
                FirmwarePath = task.FirmwarePath,
                ReportId = task.ReportId,
                ProductCode = task.ProductCode
            };
        }

        /// <summary>
        /// Bridge E 経由の子デバイス向けアップデータ用パラメータを作成する
        /// </summary>
        private BridgeEUpdater.UpdateParameters BuildBridgeEUpdateParameters(UpdateTask task)
        {
            // Returns null if the child info, the dongle path, a six-byte MAC or the firmware path
            // is missing. The MAC is passed as stored, whereas the information and reset requests
            // reverse it first.
            BridgeEChildUpdateInfo child = task.BridgeEChild;
            if (child == null || string.IsNullOrWhiteSpace(child.DonglePath))
            {
                return null;
            }

            byte[] macAddress = child.MacAddress;
            if (macAddress == null || macAddress.Length != 6)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(task.FirmwarePath))
            {
                return null;
            }

            return new BridgeEUpdater.UpdateParameters
            {
                DeviceId = child.DonglePath,
                DeviceDisplay = GetLocalizedText("Device1Title"),
                FirmwarePath = task.FirmwarePath,
                ReportId = child.UpdateReportId,
                ProductCode = child.UpdateProductCode,
                AddrType = child.AddressType,
                MacAddress = macAddress
            };
        }

        /// <summary>
        /// BLE 用アップデータへ渡すパラメータを作成
        /// </summary>
        private BleUpdater.BleUpdateParameters BuildBleUpdateParameters(UpdateTask task)
        {
            // A missing or non-hex Bluetooth address, or a missing firmware path, gives null,
            // which fails the update.
            if (!TryParseBluetoothAddress(task.BluetoothAddress, out ulong bluetoothAddress))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(task.FirmwarePath))
            {
                return null;
            }

            return new BleUpdater.BleUpdateParameters
            {
                BluetoothAddress = bluetoothAddress,
                DeviceDisplay = GetLocalizedText(task.SlotNumber == 1 ? "Device1Title" : "Device2Title"),
                FirmwarePath = task.FirmwarePath,
                ProductCode = task.ProductCode,
                ServiceUuid = task.ServiceUuid,
                WriteCharacteristicUuid = task.WriteCharacteristicUuid,
                ReadCharacteristicUuid = task.ReadCharacteristicUuid,
                NotifyCharacteristicUuid = task.NotifyCharacteristicUuid
            };
        }
    }
}
