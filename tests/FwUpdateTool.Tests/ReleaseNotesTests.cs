/*
 * Exercises the release-notes page of the main form through MainFormDriver. The tests cover what
 * Next does when an assistant process is or is not running, how the release-notes browser handles
 * language, links, its copy menu and zoom keys, and which assistant processes the program counts
 * or kills. Each test writes a devices file with a mouse and a dongle and opens a form already
 * moved to ReleaseNotes by OnReleaseNotes. It queues dialog answers before clicking, then pumps
 * messages until a page, a dialog count or a process state is reached. AssistantFolder launches
 * copies of one prebuilt executable from a private folder and recognises its own processes by
 * their module path, so copies from elsewhere are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using FwUpdateTool.Controls;
using FwUpdateTool.Properties;
using Xunit;

using static FwUpdateTool.Tests.MainFormDriver;

namespace FwUpdateTool.Tests
{
    public class ReleaseNotesTests
    {
        [Fact]
        public void WithoutAssistantNextGoesStraightToPreparation()
        {
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            using (var driver = OnReleaseNotes())
            {
                // Should the running-assistant dialog show, No ends the test instead of leaving it open.
                driver.AnswerNextDialog("btnSecondary");
                driver.Click("btnNext");
                Assert.True(driver.PumpUntil(() => driver.Page == "Preparation", 3000));
                // An empty message list shows the running-assistant check found nothing, so the
                // queued answer was never consumed.
                Assert.Empty(driver.DialogMessages);
            }
        }

        [Fact]
        public void YesUninstallsTheAssistantGoesToPreparationAndClosingStartsItAgain()
        {
            using (var assistants = new AssistantFolder())
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            {
                // Start returns only once the copy is seen running, so the form's check at Next is
                // certain to find it.
                assistants.Start();
                using (var driver = OnReleaseNotes())
                {
                    // btnPrimary answers Yes to the running-assistant dialog, the single dialog
                    // the assertion below expects.
                    driver.AnswerNextDialog("btnPrimary");
                    driver.Click("btnNext");
                    // The assertion after this expects the assistant already gone when Preparation
                    // shows, so the wait is longer than the 3 s used elsewhere.
                    Assert.True(driver.PumpUntil(() => driver.Page == "Preparation", 8000));
                    Assert.Equal(new[] { Text("DialogMouseAssistantRunningMessage") }, driver.DialogMessages);
                    Assert.Empty(assistants.Running());

                    // Closing the form is what must start the assistant again; the check below
                    // runs after the driver is disposed and polls, since the relaunch need not be
                    // immediate.
                    driver.Form.Close();
                }

                Assert.True(DevicesFile.WaitFor(() => assistants.Running().Count == 1), "the assistant is started again on close");
            }
        }

        [Fact]
        public void NoClosesTheProgramAndLeavesTheAssistantRunning()
        {
            using (var assistants = new AssistantFolder())
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            {
                assistants.Start();
                using (var driver = OnReleaseNotes())
                {
                    driver.AnswerNextDialog("btnSecondary");
                    driver.Click("btnNext");
                    // After No the form closes, so the pump waits for disposal rather than for a
                    // page.
                    Assert.True(driver.PumpUntil(() => driver.Form.IsDisposed, 3000));
                }

                // Only the one copy started above is listed, so answering No ended no assistant.
                Assert.Equal(new[] { "MouseAssistant.exe" }, assistants.Running());
            }
        }

        [Fact]
        public void AnUninstallerThatCannotStartShowsTheFailureAndStaysOnReleaseNotes()
        {
            using (var assistants = new AssistantFolder())
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            {
                string path = assistants.Start();
                // Clears the execute bit on the running copy's file and waits for chmod to finish
                // before the form opens; the process keeps running, and the test expects the
                // uninstall step to fail to start.
                Process.Start("chmod", "-x " + path).WaitForExit();
                using (var driver = OnReleaseNotes())
                {
                    // Answers are queued in order: Yes for the running-assistant dialog, then the
                    // secondary button for the failure dialog that follows.
                    driver.AnswerNextDialog("btnPrimary");
                    driver.AnswerNextDialog("btnSecondary");
                    driver.Click("btnNext");
                    // Two messages mean both dialogs were shown; index 1 is the failure, which
                    // must leave the page unchanged.
                    Assert.True(driver.PumpUntil(() => driver.DialogMessages.Count == 2, 3000));
                    Assert.Equal(Text("DialogMouseAssistantUninstallFailedMessage"), driver.DialogMessages[1]);
                    Assert.Equal("ReleaseNotes", driver.Page);
                }
            }
        }

        [Fact]
        public void ReleaseNotesOfTheLanguageLinksOutsideCopyMenuAndZoomKeys()
        {
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            using (var driver = OnReleaseNotes())
            {
                // The assertion below expects index 0 to select the Japanese release notes.
                driver.Find<FocusRingComboBox>("cmbLanguage").SelectedIndex = 0;
                WebBrowser browser = driver.Find<WebBrowser>("wbReleaseNotes");

                // Mono's browser drops DocumentText, so the HTML is read as ApplyReleaseNotesContent reads it.
                string resource = (string)Invoke(null, "ResolveReleaseNotesResourceName", ResourceCatalog.GetLocalizedText("ReleaseNotesHtml", false));
                Assert.Contains("<html lang=\"ja\">", (string)Invoke(null, "ReadEmbeddedTextResource", resource));
                // The browser's context menu starts with the localized copy command.
                Assert.Equal(ResourceCatalog.GetLocalizedText("ContextMenuCopy", false), browser.ContextMenuStrip.Items[0].Text);

                // A link is cancelled in the browser and handed to the shell, which finds no opener on this PATH.
                var link = new WebBrowserNavigatingEventArgs(new Uri("https://example.invalid/notes"), string.Empty);
                // about:blank is the control case: it must stay in the browser and not be
                // cancelled.
                var blank = new WebBrowserNavigatingEventArgs(new Uri("about:blank"), string.Empty);
                string path = Environment.GetEnvironmentVariable("PATH");
                // PATH points at a freshly named folder that is never created, so no program for
                // opening the link can be found; finally restores PATH even if the call throws.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
                try
                {
                    // OnNavigating is not public, so it is raised by reflection, which runs the
                    // form's Navigating handling for the link.
                    typeof(WebBrowser).GetMethod("OnNavigating", Private).Invoke(browser, new object[] { link });
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }

                typeof(WebBrowser).GetMethod("OnNavigating", Private).Invoke(browser, new object[] { blank });
                Assert.True(link.Cancel);
                Assert.False(blank.Cancel);

                // Ctrl with Oemplus must be reported as handled; an empty Message is passed, so
                // the test expects the result to depend on the key data alone.
                Assert.True((bool)Invoke(driver.Form, "ProcessCmdKey", new Message(), Keys.Control | Keys.Oemplus));
            }
        }

        [Fact]
        public void OnlyMouseAssistantExeCountsAndTheTimeoutEndsOnlyCopiesFromItsFolder()
        {
            using (var assistants = new AssistantFolder())
            using (var others = new AssistantFolder())
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
            {
                // The copy has no .exe extension; Next then goes straight to Preparation with no
                // dialog, so a process from such a file is not counted.
                assistants.Start("MouseAssistant");
                using (var driver = OnReleaseNotes())
                {
                    driver.AnswerNextDialog("btnSecondary");
                    driver.Click("btnNext");
                    Assert.True(driver.PumpUntil(() => driver.Page == "Preparation", 3000));
                    Assert.Empty(driver.DialogMessages);
                }

                // The kill after the 31 s exit timeout, called directly.
                string path = assistants.Start();
                // A MouseAssistantUi.exe copy beside the target and a MouseAssistant.exe copy in
                // another folder set up the cases the kill must tell apart.
                assistants.Start("MouseAssistantUi.exe");
                others.Start();
                Invoke(null, "KillMouseAssistantProcessesInSameDirectory", path);
                Assert.True(DevicesFile.WaitFor(() => assistants.Running().Count == 1));
                // Of the three copies in this folder only the extensionless one is left, so the
                // kill ended both the .exe copy at path and the Ui copy beside it, while the copy
                // in the other folder keeps running.
                Assert.Equal(new[] { "MouseAssistant" }, assistants.Running());
                Assert.Equal(new[] { "MouseAssistant.exe" }, others.Running());
            }
        }

        /// <summary>
        /// Opens a fresh form and clicks Next once from its first page, asserting it lands on
        /// ReleaseNotes; the caller owns and disposes the returned driver.
        /// </summary>
        private static MainFormDriver OnReleaseNotes()
        {
            // The browser warm-up runs once a process: each form here starts as a new program would.
            typeof(WebBrowserViewHelper).GetField("_isWarmedUp", Private).SetValue(null, false);
            var driver = new MainFormDriver();
            driver.Click("btnNext");
            Assert.Equal("ReleaseNotes", driver.Page);
            return driver;
        }

        /// <summary>
        /// Copies of the assistant stand-in (stubs/MouseAssistant.c) run from a temporary folder of
        /// their own; every copy still running from it is ended on Dispose.
        /// </summary>
        private sealed class AssistantFolder : IDisposable
        {
            /// <summary>
            /// Resolved from the test output directory, five levels up and then into the stubs
            /// build folder; every copy is made from this one file.
            /// </summary>
            private static readonly string StandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/build/MouseAssistant.exe");
            /// <summary>
            /// A new Guid per instance gives each AssistantFolder its own folder, so two instances,
            /// as in the last test, never see each other's processes; the folder is created on the
            /// first Start.
            /// </summary>
            private readonly string _folder = Path.Combine(Path.GetTempPath(), "fwassistant-" + Guid.NewGuid().ToString("N"));

            public string Start(string fileName = "MouseAssistant.exe")
            {
                // CreateDirectory does nothing if the folder exists, so Start can be called
                // several times.
                Directory.CreateDirectory(_folder);
                string path = Path.Combine(_folder, fileName);
                File.Copy(StandIn, path, true);
                // UseShellExecute false runs the file directly; the Process object is disposed at
                // once while the process keeps running and is found again by name.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = false }).Dispose();
                // Running returns file names, so the wait ends when a process from exactly this
                // file name is seen in the folder.
                Assert.True(DevicesFile.WaitFor(() => Running().Contains(fileName)));
                return path;
            }

            /// <summary>The file names of the copies running from this folder.</summary>
            public List<string> Running()
            {
                var names = new List<string>();
                Each((process, path) => names.Add(Path.GetFileName(path)));
                return names;
            }

            public void Dispose()
            {
                // Kills each matching copy, waits without asserting until none is listed, then
                // deletes the folder with its contents.
                Each((process, path) => process.Kill());
                DevicesFile.WaitFor(() => Running().Count == 0);
                Directory.Delete(_folder, true);
            }

            /// <summary>
            /// Looks at processes named MouseAssistant or MouseAssistantUi, which covers files with
            /// or without .exe, and calls action only for those whose module lies directly in this
            /// folder; each Process is disposed after use.
            /// </summary>
            private void Each(Action<Process, string> action)
            {
                foreach (string name in new[] { "MouseAssistant", "MouseAssistantUi" })
                {
                    foreach (Process process in Process.GetProcessesByName(name))
                    {
                        using (process)
                        {
                            string path;
                            try
                            {
                                // MainModule can throw for a process that has exited or cannot be
                                // inspected; such a process is skipped.
                                path = process.MainModule.FileName;
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            // An exact string comparison, so a path in another folder, including a
                            // subfolder, does not match.
                            if (Path.GetDirectoryName(path) == _folder)
                            {
                                action(process, path);
                            }
                        }
                    }
                }
            }
        }
    }
}
