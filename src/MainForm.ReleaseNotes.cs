/*
 * Shows the release notes in a read-only browser control and guards the step from the notes to
 * preparation. PrepareReleaseNotesNextAsync looks for a running process named by
 * MouseAssistantProcessName whose executable file name matches MouseAssistantExecutableName. If it
 * finds one, the user is asked to confirm, the executable is started with the uninstall argument,
 * and the code waits for it to exit; on timeout it ends the process and its UI process in the same
 * folder. The path is then recorded so TryRestartMouseAssistantBeforeClose can start it again when
 * the form closes. Declining closes the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FwUpdateTool.Controls;
using FwUpdateTool.Properties;

namespace FwUpdateTool
{
    /// <summary>
    /// アプリケーションのメイン画面を表すフォーム
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// リリースノート画面初期化
        /// </summary>
        private void InitializeReleaseNotesScreen()
        {
            // Configured once at start and again on each content reload, so the copy menu text
            // follows the current language.
            WebBrowserViewHelper.ConfigureReadOnlyDisplay(wbReleaseNotes, GetLocalizedText("ContextMenuCopy"));
            // Link navigation inside the notes goes through wbReleaseNotes_Navigating.
            wbReleaseNotes.Navigating += wbReleaseNotes_Navigating;
        }

        /// <summary>
        /// リリースノート表示中のズーム操作を抑止するか
        /// </summary>
        private bool ShouldSuppressReleaseNotesZoomShortcut(Keys keyData)
        {
            // Zoom keys are intercepted only while the release notes page is shown.
            if (_state.CurrentPage != ScreenPage.ReleaseNotes)
            {
                return false;
            }

            return WebBrowserViewHelper.ShouldSuppressZoomShortcut(keyData);
        }

        /// <summary>
        /// リリースノートから次へ進む前に MouseAssistant の起動状態を確認
        /// </summary>
        private async Task<bool> PrepareReleaseNotesNextAsync()
        {
            // No matching process means nothing to do, and the caller moves on to preparation.
            string mouseAssistantPath = FindRunningMouseAssistantPath();
            if (string.IsNullOrWhiteSpace(mouseAssistantPath))
            {
                return true;
            }

            // Declining closes the whole form and returns false, so the caller does not change
            // page.
            if (ShowMouseAssistantRunningDialog() != DialogResult.OK)
            {
                Close();
                return false;
            }

            // If the process cannot be started, the user is told and the page stays on the release
            // notes.
            if (!StartMouseAssistantUninstall(mouseAssistantPath))
            {
                ShowMouseAssistantUninstallFailedDialog();
                return false;
            }

            // The restart path is recorded only after the wait, so a launch that failed never
            // schedules a restart.
            await WaitForMouseAssistantExitAsync(mouseAssistantPath);
            RegisterMouseAssistantRestartPath(mouseAssistantPath);
            return true;
        }

        /// <summary>
        /// リリースノート HTML を表示
        /// </summary>
        private void ApplyReleaseNotesContent()
        {
            WebBrowserViewHelper.ConfigureReadOnlyDisplay(wbReleaseNotes, GetLocalizedText("ContextMenuCopy"));
            // The localized ReleaseNotesHtml value gives a file or resource name. If it yields no
            // content, the product's Japanese value is tried.
            string html = ReadEmbeddedTextResource(ResolveReleaseNotesResourceName(GetLocalizedText("ReleaseNotesHtml")));
            if (string.IsNullOrWhiteSpace(html))
            {
                html = ReadEmbeddedTextResource(ResolveReleaseNotesResourceName(ResourceCatalog.GetUpdateProductValue("ReleaseNotesHtml_Ja")));
            }

            wbReleaseNotes.DocumentText = html;
        }

        /// <summary>
        /// リリースノートのファイル名からリソース名を解決
        /// </summary>
        private static string ResolveReleaseNotesResourceName(string fileNameOrResourceName)
        {
            if (string.IsNullOrWhiteSpace(fileNameOrResourceName))
            {
                return string.Empty;
            }

            // Ordinal, case-sensitive prefix test. Example: "notes.html" becomes the web prefix
            // plus "notes.html", while a name that already starts with the prefix is kept.
            if (!fileNameOrResourceName.StartsWith(ReleaseNotesEmbeddedResourcePrefix))
            {
                return ReleaseNotesEmbeddedResourcePrefix + fileNameOrResourceName;
            }

            return fileNameOrResourceName;
        }

        /// <summary>
        /// 埋め込みテキストリソースの読込
        /// </summary>
        private static string ReadEmbeddedTextResource(string resourceName)
        {
            // An empty name and a missing resource both give an empty string.
            if (string.IsNullOrEmpty(resourceName))
            {
                return string.Empty;
            }

            using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return string.Empty;
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// MouseAssistant 起動中確認ダイアログ表示
        /// </summary>
        private DialogResult ShowMouseAssistantRunningDialog()
        {
            CommonDialogRequest request = new CommonDialogRequest
            {
                Pattern = CommonDialogPattern.DualAction,
                Title = GetLocalizedText("DialogMouseAssistantRunningTitle"),
                Message = GetLocalizedText("DialogMouseAssistantRunningMessage"),
                SecondaryButtonText = GetLocalizedText("DialogButtonNo"),
                PrimaryButtonText = GetLocalizedText("DialogButtonYes"),
                PrimaryButtonLeft = true
            };
            // The caller continues only when this returns DialogResult.OK.
            return AppDialog.Show(this, request);
        }

        /// <summary>
        /// MouseAssistant アンインストール失敗ダイアログ表示
        /// </summary>
        private DialogResult ShowMouseAssistantUninstallFailedDialog()
        {
            CommonDialogRequest request = new CommonDialogRequest
            {
                Pattern = CommonDialogPattern.SingleAction,
                Title = GetLocalizedText("DialogWarningTitle"),
                Message = GetLocalizedText("DialogMouseAssistantUninstallFailedMessage"),
                SecondaryButtonText = GetLocalizedText("DialogButtonClose")
            };
            return AppDialog.Show(this, request);
        }

        /// <summary>
        /// 起動中の MouseAssistant 実行ファイルパスを取得
        /// </summary>
        private static string FindRunningMouseAssistantPath()
        {
            // Each Process object is disposed after it is examined; the first whose executable
            // file name matches is returned.
            foreach (Process process in Process.GetProcessesByName(MouseAssistantProcessName))
            {
                using (process)
                {
                    // Reading MainModule can fail when access is denied; TryGetProcessPath then
                    // returns an empty path, which never matches.
                    string processPath = TryGetProcessPath(process);
                    if (IsExpectedExecutablePath(processPath, MouseAssistantExecutableName))
                    {
                        return processPath;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// MouseAssistant のアンインストールを開始
        /// </summary>
        private static bool StartMouseAssistantUninstall(string mouseAssistantPath)
        {
            try
            {
                // UseShellExecute is false, so the executable is started directly. The returned
                // Process is disposed at once because only the launch matters here.
                Process.Start(new ProcessStartInfo
                {
                    FileName = mouseAssistantPath,
                    Arguments = MouseAssistantUninstallArgument,
                    UseShellExecute = false
                })?.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// MouseAssistant の終了を待ち、タイムアウト時は強制終了
        /// </summary>
        private static async Task WaitForMouseAssistantExitAsync(string mouseAssistantPath)
        {
            // Timeline: a 1-second wait, then up to 30 checks one second apart, about 31 seconds
            // in all, before a forced end, followed by one more second.
            await Task.Delay(MouseAssistantInitialExitWaitMilliseconds);
            for (int elapsedMilliseconds = 0; elapsedMilliseconds < MouseAssistantExitTimeoutMilliseconds; elapsedMilliseconds += MouseAssistantExitPollMilliseconds)
            {
                if (!IsMouseAssistantRunningFromPath(mouseAssistantPath))
                {
                    return;
                }

                await Task.Delay(MouseAssistantExitPollMilliseconds);
            }

            // Only processes in the same folder as the recorded executable are ended, both the
            // main and the UI process.
            KillMouseAssistantProcessesInSameDirectory(mouseAssistantPath);
            await Task.Delay(MouseAssistantExitPollMilliseconds);
        }

        /// <summary>
        /// 指定パスの MouseAssistant が起動中か
        /// </summary>
        private static bool IsMouseAssistantRunningFromPath(string mouseAssistantPath)
        {
            foreach (Process process in Process.GetProcessesByName(MouseAssistantProcessName))
            {
                using (process)
                {
                    if (PathsEqual(TryGetProcessPath(process), mouseAssistantPath))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 同一フォルダの MouseAssistant 関連プロセスを終了
        /// </summary>
        private static void KillMouseAssistantProcessesInSameDirectory(string mouseAssistantPath)
        {
            KillProcessesInDirectory(MouseAssistantProcessName, MouseAssistantExecutableName, mouseAssistantPath);
            KillProcessesInDirectory(MouseAssistantUiProcessName, MouseAssistantUiExecutableName, mouseAssistantPath);
        }

        /// <summary>
        /// 基準ファイルと同一フォルダで起動しているプロセスを終了
        /// </summary>
        private static void KillProcessesInDirectory(string processName, string executableName, string referenceExecutablePath)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    // Both the file name and the folder must match, so processes of the same name
                    // elsewhere are left alone.
                    if (!IsSameDirectoryExecutable(TryGetProcessPath(process), executableName, referenceExecutablePath))
                    {
                        continue;
                    }

                    TryKillProcess(process);
                }
            }
        }

        /// <summary>
        /// プロセスの終了を試行
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            try
            {
                // Errors from Kill, including a process that already exited, are caught and
                // ignored.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// プロセスの実行ファイルパスを取得
        /// </summary>
        private static string TryGetProcessPath(Process process)
        {
            try
            {
                // MainModule may be null or throw; either way an empty string is returned.
                return process.MainModule?.FileName ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 候補パスが基準ファイルと同一フォルダの指定実行ファイルか
        /// </summary>
        private static bool IsSameDirectoryExecutable(string candidatePath, string executableName, string referenceExecutablePath)
        {
            if (!IsExpectedExecutablePath(candidatePath, executableName))
            {
                return false;
            }

            // Folders are compared as case-insensitive strings, without resolving links or
            // normalizing the paths.
            string candidateDirectory = Path.GetDirectoryName(candidatePath);
            string referenceDirectory = Path.GetDirectoryName(referenceExecutablePath);
            return string.Equals(candidateDirectory, referenceDirectory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// パスのファイル名が指定実行ファイル名か
        /// </summary>
        private static bool IsExpectedExecutablePath(string path, string executableName)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            return string.Equals(Path.GetFileName(path), executableName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// パスの一致判定
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            // Case-insensitive ordinal comparison with no path normalization.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// リリースノート内リンクを外部ブラウザで開く
        /// </summary>
        private void wbReleaseNotes_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Every navigation is handed to WebBrowserViewHelper.OpenExternalOnNavigating, with
            // null as the second argument.
            WebBrowserViewHelper.OpenExternalOnNavigating(e, null);
        }
    }
}
