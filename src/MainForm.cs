/*
 * Core of the main form: it holds the shared state, constants and fields used by the other parts,
 * builds the services and screens, and runs page navigation and HID device notifications. ShowPage
 * moves between the Language, ReleaseNotes, Preparation, Updating and Complete pages, showing one
 * panel, running that page's refresh and restyling the bottom buttons. Once the handle exists, the
 * HID device list is loaded and a device change watch is registered; WndProc forwards each message
 * to its hook. The arrival and removal handlers update the device list, check whether a running
 * update lost its target, and refresh the preparation page. Closing restarts a recorded external
 * process and tears down version requests, the watch and the Bridge E monitor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using FwUpdateTool.DeviceDetector;
using FwUpdateTool.Controls;
using FwUpdateTool.HidTransaction;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e;
using FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.update;
using FwUpdateTool.Properties;

namespace FwUpdateTool
{
    /// <summary>
    /// アプリケーションのメイン画面を表すフォーム
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Outcome of the next-button rules: which action to take, whether to ask for confirmation
        /// first, and which slots to update in order.
        /// </summary>
        private readonly struct PreparationStartDecision
        {
            public PreparationStartDecision(PreparationStartAction action, bool showWarning, int[] updateSlots)
            {
                Action = action;
                ShowWarning = showWarning;
                UpdateSlots = updateSlots;
            }

            public PreparationStartAction Action
            {
                get;
            }

            public bool ShowWarning
            {
                get;
            }

            public int[] UpdateSlots
            {
                get;
            }

            /// <summary>
            /// Only a Start decision carries slots; Finish and Disabled are built with an empty
            /// array.
            /// </summary>
            public bool IsEnabled => Action != PreparationStartAction.Disabled;
            public bool ShouldClose => Action == PreparationStartAction.Finish;
            public bool ShouldStartUpdate => Action == PreparationStartAction.Start;
        }

        /// <summary>
        /// Text and flags for the primary next button; Enabled and Highlighted are handed to
        /// NavigationButtonStyle.PrimaryNext.
        /// </summary>
        private readonly struct NavigationButtonState
        {
            public NavigationButtonState(string text, bool enabled, bool highlighted)
            {
                Text = text;
                Enabled = enabled;
                Highlighted = highlighted;
            }

            public string Text
            {
                get;
            }

            public bool Enabled
            {
                get;
            }

            public bool Highlighted
            {
                get;
            }
        }

        /// <summary>
        /// Mutable state shared by all parts of the form; it is set from UI handlers and from the
        /// continuations of the update run.
        /// </summary>
        private sealed class MainFormState
        {
            public UiLanguage CurrentLanguage
            {
                get; set;
            }

            public ScreenPage CurrentPage
            {
                get; set;
            }

            public int CurrentUpdatingProgress
            {
                get; set;
            }

            /// <summary>
            /// Incremented for each update run; UI callbacks compare it to drop work from older
            /// runs.
            /// </summary>
            public int UpdatingSequenceId
            {
                get; set;
            }

            public bool IsUpdatingSequenceRunning
            {
                get; set;
            }

            /// <summary>
            /// Slot being updated, or null when no run is active.
            /// </summary>
            public int? CurrentUpdatingSlotNumber
            {
                get; set;
            }

            /// <summary>
            /// Keeps a run from showing more than one failure dialog.
            /// </summary>
            public bool UpdateFailureDialogShown
            {
                get; set;
            }

            /// <summary>
            /// Set while a next-button action is awaited, which blocks further navigation clicks.
            /// </summary>
            public bool IsNavigationOperationRunning
            {
                get; set;
            }

            /// <summary>
            /// Set by the removal handler when slot 2's HID target disappears while slot 1 is
            /// updating.
            /// </summary>
            public bool Device2UpdateTargetDisconnectedWhileOtherSlotUpdating
            {
                get; set;
            }

            public bool IsLeftConnected
            {
                get; set;
            }

            public bool IsRightConnected
            {
                get; set;
            }

            /// <summary>
            /// Device counts per slot, where two or more mean a duplicate; the slot 1 count
            /// includes Bridge E children.
            /// </summary>
            public int LeftDeviceCount
            {
                get; set;
            }

            public int RightDeviceCount
            {
                get; set;
            }

            /// <summary>
            /// Set when an update is prepared and cleared when the run that owns it finishes.
            /// </summary>
            public UpdateScheduler CurrentUpdateScheduler
            {
                get; set;
            }

            /// <summary>
            /// Cancellation source of the current run, or null when none is active.
            /// </summary>
            public System.Threading.CancellationTokenSource UpdatingCancellationTokenSource
            {
                get; set;
            }
        }

        /// <summary>
        /// Bottom button sizes and margins in pixels; NavigationButtonHorizontalMargin also
        /// right-aligns the troubleshooting and recheck buttons.
        /// </summary>
        private const int NavigationButtonWidth = 120;
        private const int NavigationButtonHeight = 30;
        private const int PrimaryNavigationButtonWidth = 204;
        private const int NavigationButtonHorizontalMargin = 64;
        private const int TroubleshootingButtonWidth = 200;
        private const int TroubleshootingButtonHeight = 40;
        /// <summary>
        /// Device change watch; it supplies a hook delegate that WndProc calls for each window
        /// message.
        /// </summary>
        private HidConnectionEvent _hidConnectionEvent;
        /// <summary>
        /// Combined hook delegates added through AddDeviceChangeHook, or null when none are
        /// attached.
        /// </summary>
        private HidConnectionEvent.DeviceChangeHook _deviceChangeHook;
        private bool _isDeviceWatchEnabled;
        private HidConnection _hidConnection;
        /// <summary>
        /// Makes the first full device list load run once per form, even if the handle is
        /// recreated.
        /// </summary>
        private bool _isInitialDeviceListLoaded;
        /// <summary>
        /// Used by OnResize to detect the return from a minimized window.
        /// </summary>
        private FormWindowState _previousWindowState = FormWindowState.Normal;
        /// <summary>
        /// One lock passed to the hardware service, the firmware service and the Bridge E monitor.
        /// </summary>
        private readonly ReaderWriterLockSlim _plusHardwareLockSlim = new ReaderWriterLockSlim();
        private readonly FirmwareOperationService _firmwareOperationService;
        private bool _isWebBrowserWarmUpScheduled;
        /// <summary>
        /// Makes the restart attempt run once, even if FormClosing fires more than once.
        /// </summary>
        private bool _hasAttemptedMouseAssistantRestartBeforeClose;
        /// <summary>
        /// Executable path recorded after the uninstall wait; an empty value means no restart on
        /// close.
        /// </summary>
        private string _mouseAssistantRestartPath = string.Empty;
        private readonly MainFormState _state = new MainFormState();

        /// <summary>
        /// 画面表示言語
        /// </summary>
        private enum UiLanguage
        {
            Japanese,
            English,
        }

        /// <summary>
        /// 画面表示ページ
        /// </summary>
        private enum ScreenPage
        {
            /// <summary>
            /// Back and Next move along this order; Updating is reached only through the start
            /// action and is left by the run itself.
            /// </summary>
            Language,
            ReleaseNotes,
            Preparation,
            Updating,
            Complete
        }

        /// <summary>
        /// 準備画面カードの接続状態
        /// </summary>
        private enum PreparationConnectionState
        {
            /// <summary>
            /// NoLabel marks a connected slot whose versions cannot be compared, and it also
            /// selects the unlabeled device image.
            /// </summary>
            Disconnected,
            Duplicate,
            LowBattery,
            UpdateAvailable,
            Latest,
            NoLabel
        }

        /// <summary>
        /// 準備画面の表示パターン
        /// </summary>
        private enum PreparationDisplayPattern
        {
            WaitingForConnection,
            MixedReadySample,
            UpdateCompleted
        }

        /// <summary>
        /// 次へボタンで開始するアクション
        /// </summary>
        private enum PreparationStartAction
        {
            Disabled,
            Finish,
            Start
        }

        /// <summary>
        /// 準備画面スロットのアップデート判定状態
        /// </summary>
        private enum PreparationStartSlotState
        {
            /// <summary>
            /// Per-slot inputs to the next-button decision; NotReady is a connected slot without a
            /// usable version comparison.
            /// </summary>
            Disconnected,
            Latest,
            Updatable,
            LowBattery,
            Duplicate,
            NotReady
        }

        /// <summary>
        /// Slot1 接続方式
        /// </summary>
        private enum Slot1ConnectionMode
        {
            /// <summary>
            /// Bluetooth means a direct HID device on filter slot 1; BridgeE means a child reported
            /// through the dongle.
            /// </summary>
            None,
            Bluetooth,
            BridgeE,
        }

        /// <summary>
        /// デフォルト Bridge E Dongle 最小バージョン
        /// </summary>
        private static readonly Version DefaultBridgeEMinDongleVersion = new Version(1, 1, 0);

        /// <summary>
        /// デフォルト左デバイス ProductCode
        /// </summary>
        private static readonly NativeApiFunction.ProductCode DefaultLeftFunctionProductCode = NativeApiFunction.ProductCode.GTech_M_IT10MR;

        /// <summary>
        /// デフォルト右デバイス ProductCode
        /// </summary>
        private static readonly NativeApiFunction.ProductCode DefaultRightFunctionProductCode = NativeApiFunction.ProductCode.Telink_M_ER_10;

        /// <summary>
        /// デフォルト左デバイス更新用 ProductCode
        /// </summary>
        private static readonly ushort DefaultLeftUpdateProductCode = 1004;

        /// <summary>
        /// デフォルト右デバイス更新用 ProductCode
        /// </summary>
        private static readonly ushort DefaultRightUpdateProductCode = 1;

        /// <summary>
        /// デフォルト左デバイス BLE 更新用 ServiceUuid
        /// </summary>
        private static readonly Guid DefaultBleServiceUuid = Guid.Empty;

        /// <summary>
        /// デフォルト左デバイス BLE 更新用 WriteCharacteristicUuid
        /// </summary>
        private static readonly Guid DefaultBleWriteCharacteristicUuid = Guid.Empty;

        /// <summary>
        /// デフォルト左デバイス BLE 更新用 ReadCharacteristicUuid
        /// </summary>
        private static readonly Guid DefaultBleReadCharacteristicUuid = Guid.Empty;

        /// <summary>
        /// デフォルト左デバイス BLE 更新用 NotifyCharacteristicUuid
        /// </summary>
        private static readonly Guid DefaultBleNotifyCharacteristicUuid = Guid.Empty;

        /// <summary>
        /// 準備画面左側デバイス画像サイズ
        /// </summary>
        private static readonly Size PreparationLeftImageSize = new Size(258, 338);

        /// <summary>
        /// 準備画面右側デバイス画像サイズ
        /// </summary>
        private static readonly Size PreparationRightImageSize = new Size(208, 240);

        /// <summary>
        /// 準備画面 Device1 カードサイズ
        /// </summary>
        private static readonly Size PreparationDevice1CardSize = new Size(258, 337);

        /// <summary>
        /// 準備画面 Device2 カードサイズ
        /// </summary>
        private static readonly Size PreparationDevice2CardSize = new Size(208, 240);

        /// <summary>
        /// 準備画面カード間隔
        /// </summary>
        private const int PreparationCardGap = 16;

        /// <summary>
        /// 準備画面カード上端
        /// </summary>
        private const int PreparationCardsBaseTop = 156;

        /// <summary>
        /// Notice 表示時の準備画面カード上端
        /// </summary>
        private const int PreparationCardsNoticeTop = 183;

        /// <summary>
        /// 準備画面 Notice 表示位置
        /// </summary>
        private const int PreparationNoticeTop = 72;

        /// <summary>
        /// 準備画面 Notice 表示高さ
        /// </summary>
        private const int PreparationNoticeHeight = 40;

        /// <summary>
        /// 準備画面 Notice 本文表示位置
        /// </summary>
        private const int PreparationNoticeHeadlineTop = 111;

        /// <summary>
        /// 準備画面 Notice ヒント表示位置
        /// </summary>
        private const int PreparationNoticeHintTop = 151;

        /// <summary>
        /// リリースノート再チェックボタン幅
        /// </summary>
        private const int ReleaseNoteRecheckButtonWidth = 280;

        /// <summary>
        /// リリースノート再チェックボタン高さ
        /// </summary>
        private const int ReleaseNoteRecheckButtonHeight = 40;

        /// <summary>
        /// 低残量扱いのバッテリー残量しきい値
        /// </summary>
        private const byte PreparationLowBatteryThresholdPercent = 30;

        /// <summary>
        /// 準備画面バージョン再取得時の USB 再接続安定化待機時間
        /// </summary>
        private const int DeviceVersionRequestStabilizationDelayMs = 300;

        /// <summary>
        /// 型判別に使用する PLUS マウス Hardware ID
        /// </summary>
        private const ushort BridgeETargetVendorId = 0x056E;

        /// <summary>
        /// 型判別に使用する PLUS マウス Hardware ID
        /// </summary>
        private const ushort BridgeETargetProductId = 0x10FF;

        /// <summary>
        /// 準備画面ガイドページに埋め込んだ Web リソースのプレフィックス
        /// </summary>
        private const string PreparationGuideEmbeddedResourcePrefix = "FwUpdateTool.EmbeddedFiles.Web.";

        /// <summary>
        /// リリースノートページに埋め込んだ Web リソースのプレフィックス
        /// </summary>
        private const string ReleaseNotesEmbeddedResourcePrefix = "FwUpdateTool.EmbeddedFiles.Web.";

        /// <summary>
        /// MouseAssistant プロセス名
        /// </summary>
        private const string MouseAssistantProcessName = "MouseAssistant";

        /// <summary>
        /// MouseAssistantUi プロセス名
        /// </summary>
        private const string MouseAssistantUiProcessName = "MouseAssistantUi";

        /// <summary>
        /// MouseAssistant 実行ファイル名
        /// </summary>
        private const string MouseAssistantExecutableName = "MouseAssistant.exe";

        /// <summary>
        /// MouseAssistantUi 実行ファイル名
        /// </summary>
        private const string MouseAssistantUiExecutableName = "MouseAssistantUi.exe";

        /// <summary>
        /// MouseAssistant アンインストール引数
        /// </summary>
        private const string MouseAssistantUninstallArgument = "/Uninstall";

        /// <summary>
        /// MouseAssistant アンインストール直後に終了状態を確認するまでの待機時間
        /// </summary>
        private const int MouseAssistantInitialExitWaitMilliseconds = 1000;

        /// <summary>
        /// MouseAssistant 終了確認ループの間隔
        /// </summary>
        private const int MouseAssistantExitPollMilliseconds = 1000;

        /// <summary>
        /// MouseAssistant 終了待ち全体のタイムアウト
        /// </summary>
        private const int MouseAssistantExitTimeoutMilliseconds = 30 * 1000;

        /// <summary>
        /// デバイス間の更新開始までの待機時間
        /// </summary>
        private const int InterDeviceUpdateStartDelayMs = 5000;

        /// <summary>
        /// アップデート成功後から初期化モード送信までの待機時間
        /// </summary>
        private const int PostUpdateResetStartDelayMs = 3000;

        /// <summary>
        /// EmbeddedFiles/Firmware に格納したファームウェアリソースのプレフィックス
        /// </summary>
        private const string EmbeddedFirmwareResourcePrefix = "FwUpdateTool.EmbeddedFiles.Firmware.";

        /// <summary>
        /// スロット別のデバイスバージョン表示文字列
        /// </summary>
        private readonly Dictionary<int, string> _deviceVersionTextBySlot = new Dictionary<int, string>();

        /// <summary>
        /// スロット別のデバイスバージョン値
        /// </summary>
        private readonly Dictionary<int, Version> _deviceVersionValueBySlot = new Dictionary<int, Version>();
        /// <summary>
        /// Battery level per slot; a present key with a null value means the device has no battery
        /// or reports none.
        /// </summary>
        private readonly Dictionary<int, byte?> _deviceBatteryLevelBySlot = new Dictionary<int, byte?>();
        /// <summary>
        /// Target key of the latest version request per slot; results are stored only while it
        /// still matches.
        /// </summary>
        private readonly Dictionary<int, string> _deviceVersionRequestKeyBySlot = new Dictionary<int, string>();
        /// <summary>
        /// Token source of the running version request for each slot.
        /// </summary>
        private readonly Dictionary<int, CancellationTokenSource> _deviceVersionRequestCtsBySlot = new Dictionary<int, CancellationTokenSource>();
        /// <summary>
        /// Slots with a version read in flight.
        /// </summary>
        private readonly HashSet<int> _deviceVersionLoadingSlots = new HashSet<int>();
        /// <summary>
        /// Per-language cache of whether a troubleshooting page exists.
        /// </summary>
        private readonly Dictionary<UiLanguage, bool> _hasTroubleshootingGuideByLanguage = new Dictionary<UiLanguage, bool>();
        /// <summary>
        /// File name looked up under the embedded Images resources for the language page.
        /// </summary>
        private const string LanguageImageFileName = "LanguageImage.gif";
        /// <summary>
        /// True while ApplyLocalizedTexts rebuilds the combo box.
        /// </summary>
        private bool _isApplyingLanguage;
        /// <summary>
        /// Slot 1 child data copied from the Bridge E monitor on its connection events; frozen
        /// while an update is pending.
        /// </summary>
        private int _slot1BridgeEChildCount;
        private byte[] _slot1BridgeEChildMac = Array.Empty<byte>();
        private byte _slot1BridgeEChildAddrType;
        private string _slot1BridgeEDonglePath = string.Empty;
        /// <summary>
        /// MAC text and deadline of the last failed Bridge E child read; reads for that MAC wait
        /// until the deadline unless forced.
        /// </summary>
        private string _bridgeEChildInfoCooldownMac = string.Empty;
        private DateTime _bridgeEChildInfoCooldownUntilUtc = DateTime.MinValue;
        /// <summary>
        /// An 8-second retry cooldown after a failed child read, and a 1-second settling delay
        /// after a child connects.
        /// </summary>
        private const int BridgeEChildInfoRetryCooldownMs = 8000;
        private const int BridgeEReconnectInfoDelayMs = 1000;
        private BridgeEChildMonitor _bridgeEMonitor;
        /// <summary>
        /// Volatile because the start and stop tasks clear these flags on pool threads while the UI
        /// thread reads them.
        /// </summary>
        private volatile bool _bridgeEStarting;
        private volatile bool _bridgeEStopping;
        /// <summary>
        /// Path and result of the last dongle version check; an empty path means no check is
        /// cached.
        /// </summary>
        private string _bridgeEVersionCheckedDonglePath = string.Empty;
        private bool _bridgeEVersionSupported;
        /// <summary>
        /// Dongle presence at the previous monitoring check, used to detect removal.
        /// </summary>
        private bool _bridgeEDonglePresentPrev;
        /// <summary>
        /// True from the start of update preparation until the preparation page is shown again; it
        /// blocks monitor changes and child updates.
        /// </summary>
        private bool _bridgeEUpdatePending;
        /// <summary>
        /// Number of reset attempts, and the delay before each attempt except the last.
        /// </summary>
        private const int ResetDataAfterUpdateMaxAttempts = 5;
        private const int ResetDataAfterUpdateRetryDelayMs = 5000;
        private PreparationDisplayPattern _currentPreparationPattern = PreparationDisplayPattern.WaitingForConnection;
        /// <summary>
        /// Created only in the notice layout.
        /// </summary>
        private Label _preparationNoticeLabel;
        /// <summary>
        /// Created only when ShowReleaseNoteRecheckButton is "true".
        /// </summary>
        private IconTextButton _releaseNoteRecheckButton;
        private bool _showsPreparationNotice;
        private bool _showsReleaseNoteRecheckButton;

        /// <summary>
        /// HID クラス GUID 取得
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
        private static extern void HidD_GetHidGuid(out Guid guid);

        /// <summary>
        /// 準備画面コンストラクタ
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            // The icon associated with the running executable is used when one is returned;
            // otherwise the designer's icon stays.
            System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            if (ico != null)
            {
                this.Icon = ico;
            }

            // The language is chosen before the screens are built, so their first texts use it.
            _state.CurrentLanguage = ResolveDefaultUiLanguage();
            // One plain object serves as the logger for the hardware service, the firmware service
            // and the monitor.
            object updateLogger = new object();
            var plusHardwareService = new FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.HardwareService(_plusHardwareLockSlim, updateLogger);
            _firmwareOperationService = new FirmwareOperationService(plusHardwareService, _plusHardwareLockSlim, updateLogger);
            InitializeBridgeEMonitor(_plusHardwareLockSlim, updateLogger);
            InitializeLanguageScreen();
            InitializeReleaseNotesScreen();
            InitializePreparationScreen();
            InitializeCompleteScreen();
            InitializeUpdatingScreen();

            // Texts are applied after every screen exists, because ApplyLocalizedTexts touches
            // every page and ends by showing the current page.
            ApplyLocalizedTexts();
            ShowPage(ScreenPage.Language);
        }

        /// <summary>
        /// 戻るボタンのクリックイベント
        /// </summary>
        private void btnBack_Click(object sender, EventArgs e)
        {
            if (_state.IsNavigationOperationRunning)
                return;

            // Back moves one page earlier; the Language and Updating pages have no back step.
            if (_state.CurrentPage == ScreenPage.ReleaseNotes)
                ShowPage(ScreenPage.Language);
            else if (_state.CurrentPage == ScreenPage.Preparation)
                ShowPage(ScreenPage.ReleaseNotes);
            else if (_state.CurrentPage == ScreenPage.Complete)
                ShowPage(ScreenPage.Preparation);
        }

        /// <summary>
        /// 次へボタンのクリックイベント
        /// </summary>
        private async void btnNext_Click(object sender, EventArgs e)
        {
            if (_state.IsNavigationOperationRunning)
                return;

            if (_state.CurrentPage == ScreenPage.Language)
                ShowPage(ScreenPage.ReleaseNotes);
            else if (_state.CurrentPage == ScreenPage.ReleaseNotes)
            {
                // The flag and the disabled buttons cover the awaited dialog and the uninstall
                // wait; IsDisposed is checked afterwards because declining closes the form.
                _state.IsNavigationOperationRunning = true;
                UpdateNavigationButtons();
                try
                {
                    if (await PrepareReleaseNotesNextAsync())
                        ShowPage(ScreenPage.Preparation);
                }
                finally
                {
                    _state.IsNavigationOperationRunning = false;
                    if (!IsDisposed)
                    {
                        UpdateNavigationButtons();
                    }
                }
            }
            else if (_state.CurrentPage == ScreenPage.Preparation)
            {
                // Next on the preparation page awaits the version re-read and the start decision,
                // while the flag blocks repeat clicks.
                _state.IsNavigationOperationRunning = true;
                UpdateNavigationButtons();
                try
                {
                    await BeginUpdateFromPreparationAsync();
                }
                finally
                {
                    _state.IsNavigationOperationRunning = false;
                    UpdateNavigationButtons();
                }
            }
            else if (_state.CurrentPage == ScreenPage.Complete)
                Close();
        }

        /// <summary>
        /// ページを結びつけてパネル表示
        /// </summary>
        private void ShowPage(ScreenPage page)
        {
            // Focus moves only on a real page change, so refreshing the same page keeps the user's
            // focus.
            bool canFocusNavigation = page != _state.CurrentPage;

            _state.CurrentPage = page;

            pnlLanguage.Visible = (page == ScreenPage.Language);
            pnlReleaseNotes.Visible = (page == ScreenPage.ReleaseNotes);
            pnlPreparation.Visible = (page == ScreenPage.Preparation);
            pnlComplete.Visible = (page == ScreenPage.Complete);
            pnlUpdating.Visible = (page == ScreenPage.Updating);

            if (page == ScreenPage.Preparation)
            {
                // Entering the preparation page lifts the update freeze, takes up the child state
                // the stopped monitor reports, and forgets the dongle version result, so
                // monitoring can restart and re-check the dongle.
                _bridgeEUpdatePending = false;
                InvalidateBridgeEDongleVersionCache();
                OnBridgeEConnectionChanged();
                UpdatePreparationScreenState();
            }
            else if (page == ScreenPage.Complete)
            {
                UpdateCompleteScreenState();
            }

            // Entering Updating shows the stored progress and starts the run.
            if (page == ScreenPage.Updating)
            {
                UpdateUpdatingProgress(_state.CurrentUpdatingProgress);
                BeginUpdatingSequence();
            }

            UpdateNavigationButtons();

            if (canFocusNavigation && IsHandleCreated && Visible)
                SetInitialFocusForPage(page);
        }

        /// <summary>
        /// フォーム表示直後の初期フォーカスを設定
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SetInitialFocusForPage(_state.CurrentPage);
        }

        /// <summary>
        /// 実際に表示しているページでキーボード導線として機能するボタンへフォーカス
        /// </summary>
        private void SetInitialFocusForPage(ScreenPage page)
        {
            // Focus is skipped for controls that are hidden, disabled or not selectable.
            Control targetControl = ResolveInitialFocusControl(page);
            if (targetControl == null || !targetControl.Visible || !targetControl.Enabled || !targetControl.CanSelect)
                return;

            targetControl.Focus();
        }

        /// <summary>
        /// ページごとの初期フォーカス対象を取得
        /// </summary>
        private Control ResolveInitialFocusControl(ScreenPage page)
        {
            switch (page)
            {
                case ScreenPage.Language:
                case ScreenPage.ReleaseNotes:
                case ScreenPage.Complete:
                    return btnNext;
                case ScreenPage.Preparation:
                    // On the preparation page, focus falls back to Back when Next is unavailable.
                    return btnNext.Visible && btnNext.Enabled ? btnNext : btnBack;
                default:
                    return null;
            }
        }

        /// <summary>
        /// ボタン活性制御
        /// </summary>
        private void UpdateNavigationButtons()
        {
            // The bottom bar is hidden during the update; Back exists only on ReleaseNotes,
            // Preparation and Complete.
            pnlBottom.Visible = (_state.CurrentPage != ScreenPage.Updating);
            btnBack.Visible = (_state.CurrentPage == ScreenPage.ReleaseNotes || _state.CurrentPage == ScreenPage.Preparation || _state.CurrentPage == ScreenPage.Complete);
            // The troubleshooting button shows only on the preparation page, and only when a guide
            // exists for the current language.
            btnTroubleshooting.Visible = (_state.CurrentPage == ScreenPage.Preparation) && HasTroubleshootingGuide();

            NavigationButtonStyle backStyle;
            NavigationButtonStyle nextStyle;

            switch (_state.CurrentPage)
            {
                case ScreenPage.Preparation:
                    NavigationButtonState preparationButtonState = ResolvePreparationNextButtonState();
                    backStyle = NavigationButtonStyle.Back(GetLocalizedText("ButtonBack"), NavigationButtonWidth, NavigationButtonHeight, NavigationButtonHorizontalMargin);
                    nextStyle = NavigationButtonStyle.PrimaryNext(
                        preparationButtonState.Text,
                        PrimaryNavigationButtonWidth,
                        NavigationButtonHeight,
                        GetNextNavigationButtonLeft(PrimaryNavigationButtonWidth),
                        preparationButtonState.Enabled,
                        preparationButtonState.Highlighted);
                    break;
                case ScreenPage.Complete:
                    // On the complete page Back is styled as a primary continue action; its click
                    // returns to preparation.
                    backStyle = NavigationButtonStyle.PrimaryBack(
                        GetLocalizedText("ButtonContinueUpdate"),
                        PrimaryNavigationButtonWidth,
                        NavigationButtonHeight,
                        NavigationButtonHorizontalMargin);
                    nextStyle = NavigationButtonStyle.PrimaryNext(
                        GetLocalizedText("ButtonFinishUpdate"),
                        PrimaryNavigationButtonWidth,
                        NavigationButtonHeight,
                        GetNextNavigationButtonLeft(PrimaryNavigationButtonWidth),
                        true,
                        true);
                    break;
                default:
                    backStyle = NavigationButtonStyle.Back(GetLocalizedText("ButtonBack"), NavigationButtonWidth, NavigationButtonHeight, NavigationButtonHorizontalMargin);
                    nextStyle = NavigationButtonStyle.Next(GetLocalizedText("ButtonNext"), NavigationButtonWidth, NavigationButtonHeight, GetNextNavigationButtonLeft(NavigationButtonWidth));
                    break;
            }

            // Buttons are disabled during a navigation action on pages other than Preparation, or
            // during an update on pages other than Updating. On Preparation the computed state
            // stays, and repeat clicks are stopped by the flag check in btnNext_Click.
            if (_state.IsNavigationOperationRunning && _state.CurrentPage != ScreenPage.Preparation ||
                _state.IsUpdatingSequenceRunning && _state.CurrentPage != ScreenPage.Updating)
            {
                backStyle = backStyle.WithEnabled(false);
                nextStyle = nextStyle.WithEnabled(false);
            }

            backStyle.ApplyTo(btnBack);
            nextStyle.ApplyTo(btnNext);

            if (btnTroubleshooting.Visible)
            {
                // Uses the same position formula as PositionTroubleshootingButton.
                NavigationButtonStyle troubleshootingStyle = NavigationButtonStyle.Troubleshooting(
                    GetLocalizedText("ButtonTroubleshooting"),
                    TroubleshootingButtonWidth,
                    TroubleshootingButtonHeight,
                    Math.Max(0, pnlPreparation.ClientSize.Width - NavigationButtonHorizontalMargin - TroubleshootingButtonWidth));

                if (_state.IsUpdatingSequenceRunning && _state.CurrentPage != ScreenPage.Updating)
                {
                    troubleshootingStyle = troubleshootingStyle.WithEnabled(false);
                }

                troubleshootingStyle.ApplyTo(btnTroubleshooting);
                btnTroubleshooting.Top = cardDevice1.Top;
            }

            InvalidateNavigationButtons();
        }

        /// <summary>
        /// ナビゲーションボタンのLeft位置を計算
        /// </summary>
        private int GetNextNavigationButtonLeft(int width)
        {
            // Example: a 1000-wide client and a 204-wide button give 1000 - 64 - 204 = 732.
            return ClientSize.Width - NavigationButtonHorizontalMargin - width;
        }

        /// <summary>
        /// ナビゲーションボタンの再描画
        /// </summary>
        private void InvalidateNavigationButtons()
        {
            pnlBottom.PerformLayout();
            btnBack.Invalidate();
            btnNext.Invalidate();
            pnlBottom.Invalidate();
        }

        /// <summary>
        /// 最小化復帰時に描画を再同期
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // After restoring from minimized, the buttons are restyled and repainted on a later
            // turn of the message loop.
            if (_previousWindowState == FormWindowState.Minimized && WindowState != FormWindowState.Minimized)
            {
                BeginInvoke(new Action(() =>
                {
                    UpdateNavigationButtons();
                    pnlBottom.Refresh();
                    btnBack.Refresh();
                    btnNext.Refresh();
                }));
            }

            _previousWindowState = WindowState;
        }

        /// <summary>
        /// HidConnection に HID デバイス一覧を初期化させる処理
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // The HID connection is created on the first handle creation.
            if (_hidConnection == null)
            {
                _hidConnection = new HidConnection();
            }

            // The device list is loaded once; a recreated handle only registers the watch again.
            if (!_isInitialDeviceListLoaded)
            {
                _hidConnection.InitDeviceList();
                RefreshConnectionState();
                _isInitialDeviceListLoaded = true;
            }

            // Registration returns early once the watch is enabled, so repeated handle creation
            // does not add a second watch.
            RegisterHidConnectionEvent();

            if (!_isWebBrowserWarmUpScheduled)
            {
                _isWebBrowserWarmUpScheduled = true;
                // The browser warm-up is posted once, after the handle exists.
                BeginInvoke(new Action(() => WebBrowserViewHelper.WarmUpIfNeeded()));
            }
        }

        /// <summary>
        /// フォーム破棄時処理
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Order on close: cancel version reads, stop the device watch, then dispose the
            // monitor.
            CancelAllDeviceVersionRequests();
            UnregisterHidConnectionEvent();
            _bridgeEMonitor?.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// フォームクローズ時処理
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The external process restart runs before closing goes on, and only once.
            TryRestartMouseAssistantBeforeClose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Windows メッセージ処理
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Each message is offered to the device change hook first; a handled message gets the
            // hook's result and skips default processing.
            if (_deviceChangeHook != null)
            {
                bool handled = false;
                IntPtr result = _deviceChangeHook(m.HWnd, m.Msg, m.WParam, m.LParam, ref handled);
                if (handled)
                {
                    m.Result = result;
                    return;
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// リリースノート表示時のコピーキーをWebBrowserへ渡す
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // On the release notes page, copy shortcuts go to the browser and zoom shortcuts are
            // swallowed.
            if (_state.CurrentPage == ScreenPage.ReleaseNotes && WebBrowserViewHelper.TryHandleCopyShortcut(wbReleaseNotes, keyData))
            {
                return true;
            }

            if (ShouldSuppressReleaseNotesZoomShortcut(keyData))
            {
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// HID 接続イベント購読
        /// </summary>
        private void RegisterHidConnectionEvent()
        {
            if (!IsHandleCreated || _isDeviceWatchEnabled)
                return;

            // The event object receives callbacks to add and remove its hook, which WndProc then
            // calls.
            _hidConnectionEvent = new HidConnectionEvent(
                Handle,
                hook => AddDeviceChangeHook(hook),
                hook => RemoveDeviceChangeHook(hook));
            _hidConnectionEvent.Arrival += HidConnectionEvent_Arrival;
            _hidConnectionEvent.Removal += HidConnectionEvent_Removal;

            Guid hidGuid;
            // The HID interface class GUID from hid.dll selects which device interfaces are
            // watched.
            HidD_GetHidGuid(out hidGuid);

            // If enabling fails the flag stays false, so a later handle creation tries again.
            _isDeviceWatchEnabled = _hidConnectionEvent.EnableDeviceChangeWatch(hidGuid);
        }

        /// <summary>
        /// HID 接続イベント解除
        /// </summary>
        private void UnregisterHidConnectionEvent()
        {
            if (_hidConnectionEvent == null)
                return;

            if (_isDeviceWatchEnabled)
            {
                _hidConnectionEvent.DisableDeviceChangeWatch();
                _isDeviceWatchEnabled = false;
            }

            _hidConnectionEvent.Arrival -= HidConnectionEvent_Arrival;
            _hidConnectionEvent.Removal -= HidConnectionEvent_Removal;
            // The hook and the event object are dropped, so WndProc stops forwarding messages.
            _deviceChangeHook = null;
            _hidConnectionEvent = null;
        }

        /// <summary>
        /// HID 接続時通知
        /// </summary>
        private void HidConnectionEvent_Arrival(HidConnectionEventArgs e)
        {
            if (_hidConnection == null)
                return;

            string arrivalInstancePath = e?.InstancePath;
            // With a path, only that device is added and the target is rechecked by that path;
            // without one, the whole list is reloaded and the current slot rechecked.
            if (!string.IsNullOrEmpty(arrivalInstancePath))
            {
                _hidConnection.HandleArrival(arrivalInstancePath);
                CancelUpdatingSequenceIfDisconnectedTarget(arrivalInstancePath);
            }
            else
            {
                _hidConnection.InitDeviceList();
                CancelUpdatingSequenceIfDisconnectedTarget(string.Empty);
            }

            // Counts are refreshed after the list changes, then the preparation page is redrawn.
            RefreshConnectionState();
            UpdatePreparationScreenStateSafe();
        }

        /// <summary>
        /// HID 切断時通知
        /// </summary>
        private void HidConnectionEvent_Removal(HidConnectionEventArgs e)
        {
            if (_hidConnection == null)
                return;

            string devicePath = e?.InstancePath;
            if (!string.IsNullOrEmpty(devicePath))
            {
                // With a path, the slot 2 tracking and the cancellation check run before the
                // device is removed from the list.
                TrackPendingDevice2UpdateTargetDisconnection(devicePath);
                CancelUpdatingSequenceIfRemovedTarget(devicePath);
                _hidConnection.HandleRemoval(devicePath);
            }
            else
            {
                // Without a path, the cancellation check runs against the list as it was, and the
                // list is reloaded afterwards.
                CancelUpdatingSequenceIfRemovedTarget(string.Empty);
                _hidConnection.InitDeviceList();
            }

            RefreshConnectionState();
            UpdatePreparationScreenStateSafe();
        }

        /// <summary>
        /// HID 接続状態更新後の画面再計算
        /// </summary>
        private void UpdatePreparationScreenStateSafe()
        {
            // Off the UI thread both the page and the buttons are refreshed; on it, the buttons
            // are refreshed only while the preparation page is shown.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    UpdatePreparationScreenState();
                    UpdateNavigationButtons();
                }));
                return;
            }

            UpdatePreparationScreenState();
            if (IsPreparationPanelActive())
            {
                UpdateNavigationButtons();
            }
        }

        /// <summary>
        /// デバイス変更通知フック追加
        /// </summary>
        private void AddDeviceChangeHook(HidConnectionEvent.DeviceChangeHook hook)
        {
            // Uses delegate combination, so more than one hook can be attached.
            _deviceChangeHook += hook;
        }

        /// <summary>
        /// デバイス変更通知フック削除
        /// </summary>
        private void RemoveDeviceChangeHook(HidConnectionEvent.DeviceChangeHook hook)
        {
            _deviceChangeHook -= hook;
        }

        /// <summary>
        /// 更新失敗警告ダイアログ表示
        /// </summary>
        private DialogResult ShowUpdateFailedDialog()
        {
            CommonDialogRequest request = new CommonDialogRequest
            {
                Pattern = CommonDialogPattern.SingleAction,
                Title = GetLocalizedText("DialogWarningTitle"),
                Message = GetLocalizedText("DialogUpdateFailedMessage"),
                SecondaryButtonText = GetLocalizedText("DialogButtonClose")
            };
            return AppDialog.Show(this, request);
        }

        /// <summary>
        /// 更新中断警告ダイアログ表示
        /// </summary>
        private DialogResult ShowUpdateInterruptedDialog()
        {
            CommonDialogRequest request = new CommonDialogRequest
            {
                Pattern = CommonDialogPattern.SingleAction,
                Title = GetLocalizedText("DialogWarningTitle"),
                Message = GetLocalizedText("DialogUpdateInterruptedMessage"),
                SecondaryButtonText = GetLocalizedText("DialogButtonClose")
            };
            return AppDialog.Show(this, request);
        }

        /// <summary>
        /// 現在対象デバイス無し警告ダイアログ表示
        /// </summary>
        private DialogResult ShowNotReadyDeviceWarningDialog()
        {
            // Two-button dialog; BeginUpdateFromPreparationAsync continues only on
            // DialogResult.OK.
            CommonDialogRequest request = new CommonDialogRequest
            {
                Pattern = CommonDialogPattern.DualAction,
                Title = GetLocalizedText("DialogWarningTitle"),
                Message = GetLocalizedText("DialogDisconnectedDeviceMessage"),
                SecondaryButtonText = GetLocalizedText("DialogButtonClose"),
                PrimaryButtonText = GetLocalizedText("DialogButtonStartUpdate")
            };
            return AppDialog.Show(this, request);
        }

        /// <summary>
        /// アンインストール後に再起動する MouseAssistant のパスを保存
        /// </summary>
        private void RegisterMouseAssistantRestartPath(string mouseAssistantPath)
        {
            if (string.IsNullOrWhiteSpace(mouseAssistantPath))
            {
                return;
            }

            // Recorded so the close handler can start the same executable again.
            _mouseAssistantRestartPath = mouseAssistantPath;
        }

        /// <summary>
        /// FwUpdaterTool終了時に記録済みパスで MouseAssistant を再起動
        /// </summary>
        private void TryRestartMouseAssistantBeforeClose()
        {
            if (_hasAttemptedMouseAssistantRestartBeforeClose)
            {
                return;
            }

            // Set before any check, so the restart is attempted at most once per form.
            _hasAttemptedMouseAssistantRestartBeforeClose = true;

            // Skipped when no path was recorded or the file no longer exists.
            if (string.IsNullOrWhiteSpace(_mouseAssistantRestartPath) || !File.Exists(_mouseAssistantRestartPath))
            {
                return;
            }

            string mouseAssistantDirectory = Path.GetDirectoryName(_mouseAssistantRestartPath);
            if (string.IsNullOrWhiteSpace(mouseAssistantDirectory))
            {
                return;
            }

            try
            {
                // Started with its own folder as the working directory; the Process object is not
                // kept, and failures are ignored so closing goes on.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _mouseAssistantRestartPath,
                    WorkingDirectory = mouseAssistantDirectory,
                    UseShellExecute = false
                });
            }
            catch (Exception)
            {
            }
        }

    }
}
