/*
 * Turns WinForms WebBrowser controls into read-only views: drop, the built-in menu and shortcuts
 * are off, a Copy-only ContextMenuStrip takes the menu's place, and each loaded document gets a
 * drag-blocking script and a hook that opens that strip. Configured browsers go into a static list
 * of weak references under one lock. The list maps document events back to their browser and feeds
 * a process-wide message filter, added once, that swallows Ctrl+mouse-wheel messages aimed at a
 * listed browser or a window inside it. Helpers also handle Ctrl+C, detect zoom shortcuts, warm up
 * a hidden browser once and open navigated links in the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    internal static class WebBrowserViewHelper
    {
        /// <summary>
        /// Set before the warm-up runs, so a skipped or failing warm-up is never retried.
        /// </summary>
        private static bool _isWarmedUp;
        private static readonly object BrowserRegistrationSync = new object();
        /// <summary>
        /// Entries do not keep a browser from being collected; dead ones are pruned on every
        /// lookup. Guarded by BrowserRegistrationSync, as is _isMessageFilterRegistered.
        /// </summary>
        private static readonly List<WeakReference<WebBrowser>> RegisteredBrowsers = new List<WeakReference<WebBrowser>>();
        private static readonly CtrlMouseWheelMessageFilter CtrlMouseWheelFilter = new CtrlMouseWheelMessageFilter();
        private static bool _isMessageFilterRegistered;

        /// <summary>
        /// Can be called again on the same browser: the menu is reused and relabeled, handlers are
        /// detached before being attached, and registration is deduplicated.
        /// </summary>
        internal static void ConfigureReadOnlyDisplay(WebBrowser browser, string copyMenuText = null)
        {
            if (browser == null)
            {
                return;
            }

            browser.AllowWebBrowserDrop = false;
            browser.IsWebBrowserContextMenuEnabled = false;
            browser.WebBrowserShortcutsEnabled = false;

            ConfigureCopyOnlyContextMenu(browser, copyMenuText);
            RegisterCtrlWheelSuppression(browser);
        }

        /// <summary>
        /// Runs the copy command when Control and C are down and focus is inside the browser; other
        /// modifiers held with them are not rejected. Returns false for any other key so the caller
        /// can pass it on; true only means the command ran without throwing.
        /// </summary>
        internal static bool TryHandleCopyShortcut(WebBrowser browser, Keys keyData)
        {
            if (browser == null)
            {
                return false;
            }

            if ((keyData & Keys.Control) != Keys.Control)
            {
                return false;
            }

            if ((keyData & Keys.KeyCode) != Keys.C)
            {
                return false;
            }

            if (!browser.ContainsFocus)
            {
                return false;
            }

            return TryExecCopyCommand(browser);
        }

        /// <summary>
        /// Builds a hidden browser, forces its handle, loads an empty page and disposes it, at most
        /// once per process; any exception is swallowed.
        /// </summary>
        internal static void WarmUpIfNeeded()
        {
            if (_isWarmedUp)
            {
                return;
            }

            _isWarmedUp = true;
            // Mono has no engine to warm, and disposing a browser there shuts its null engine down
            // for the browsers not yet shown, whose Refresh then throws when a dialog disables the
            // form.
            if (Type.GetType("Mono.Runtime") != null)
            {
                return;
            }

            try
            {
                using (var warmUp = new WebBrowser
                {
                    ScriptErrorsSuppressed = true,
                    ScrollBarsEnabled = false,
                    Visible = false
                })
                {
                    warmUp.CreateControl();
                    warmUp.DocumentText = "<!DOCTYPE html><html><head><meta charset=\"utf-8\" /></head><body></body></html>";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a one-item Copy menu only when the browser has none; an existing strip is kept,
        /// but its first item, if a menu item, is relabeled. Blank copyMenuText gives "Copy".
        /// </summary>
        private static void ConfigureCopyOnlyContextMenu(WebBrowser browser, string copyMenuText)
        {
            if (browser.ContextMenuStrip == null)
            {
                var menu = new ContextMenuStrip();
                var copyItem = new ToolStripMenuItem("Copy");
                copyItem.Click += (_, __) => TryExecCopyCommand(browser);
                menu.Items.Add(copyItem);
                browser.ContextMenuStrip = menu;
            }

            if (browser.ContextMenuStrip.Items.Count > 0)
            {
                var copyItem = browser.ContextMenuStrip.Items[0] as ToolStripMenuItem;
                if (copyItem != null)
                {
                    copyItem.Text = String.IsNullOrWhiteSpace(copyMenuText) ? "Copy" : copyMenuText;
                }
            }

            // Removing first keeps the handler attached once however often the browser is
            // configured.
            browser.DocumentCompleted -= Browser_DocumentCompleted;
            browser.DocumentCompleted += Browser_DocumentCompleted;
        }

        /// <summary>
        /// Each load brings a new document, so the drag script and menu hook are applied again
        /// after every completed navigation.
        /// </summary>
        private static void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            var browser = sender as WebBrowser;
            if (browser == null || browser.Document == null)
            {
                return;
            }

            DisableDragOnDocument(browser.Document);
            browser.Document.ContextMenuShowing -= BrowserDocument_ContextMenuShowing;
            browser.Document.ContextMenuShowing += BrowserDocument_ContextMenuShowing;
        }

        /// <summary>
        /// A window flag stops reruns on the same page from adding a second listener; dragstart is
        /// cancelled in the capture phase, and SVG elements and their descendants are marked not
        /// draggable. Script failures are ignored.
        /// </summary>
        private static void DisableDragOnDocument(HtmlDocument document)
        {
            try
            {
                document.InvokeScript(
                    "eval",
                    new object[]
                    {
                        "(function(){" +
                        "if(window.__fwDragDisabled){return;}" +
                        "window.__fwDragDisabled=true;" +
                        "document.addEventListener('dragstart',function(ev){if(ev&&ev.preventDefault){ev.preventDefault();}return false;},true);" +
                        "var setFalse=function(el){if(!el){return;}try{el.setAttribute('draggable','false');}catch(_){}};" +
                        "if(document.querySelectorAll){var nodes=document.querySelectorAll('svg,svg *');for(var i=0;i<nodes.length;i++){setFalse(nodes[i]);}}" +
                        "})();"
                    });
            }
            catch
            {
            }
        }

        /// <summary>
        /// ReturnValue = false cancels the browser's own menu, and the Copy strip opens at the
        /// cursor in browser coordinates. For an unregistered document the event is left alone.
        /// </summary>
        private static void BrowserDocument_ContextMenuShowing(object sender, HtmlElementEventArgs e)
        {
            var browser = FindBrowserByDocument(sender as HtmlDocument);
            var menu = browser?.ContextMenuStrip;
            if (menu == null)
            {
                return;
            }

            e.ReturnValue = false;
            menu.Show(browser, browser.PointToClient(Cursor.Position));
        }

        /// <summary>
        /// The document event gives no browser reference, so the owner is found by document
        /// equality among registered browsers; each Document read gives a new wrapper.
        /// </summary>
        private static WebBrowser FindBrowserByDocument(HtmlDocument document)
        {
            if (document == null)
            {
                return null;
            }

            lock (BrowserRegistrationSync)
            {
                CleanupDeadBrowserReferences();
                foreach (var weak in RegisteredBrowsers)
                {
                    WebBrowser browser;
                    if (!weak.TryGetTarget(out browser))
                    {
                        continue;
                    }

                    if (browser.IsDisposed || browser.Document == null)
                    {
                        continue;
                    }

                    if (browser.Document == document)
                    {
                        return browser;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True for Ctrl with 0 (main row or keypad), keypad plus or minus, or main-row plus and
        /// minus; other modifiers held with Ctrl don't change the result.
        /// </summary>
        internal static bool ShouldSuppressZoomShortcut(Keys keyData)
        {
            if ((keyData & Keys.Control) != Keys.Control)
            {
                return false;
            }

            Keys key = keyData & Keys.KeyCode;
            switch (key)
            {
                case Keys.D0:
                case Keys.NumPad0:
                case Keys.Add:
                case Keys.Subtract:
                case Keys.Oemplus:
                case Keys.OemMinus:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false when no document is loaded or the command throws.
        /// </summary>
        private static bool TryExecCopyCommand(WebBrowser browser)
        {
            try
            {
                HtmlDocument document = browser.Document;
                if (document == null)
                {
                    return false;
                }

                document.ExecCommand("Copy", false, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds each browser at most once, comparing by reference; the message filter is ensured
        /// either way.
        /// </summary>
        private static void RegisterCtrlWheelSuppression(WebBrowser browser)
        {
            lock (BrowserRegistrationSync)
            {
                CleanupDeadBrowserReferences();
                foreach (WeakReference<WebBrowser> weak in RegisteredBrowsers)
                {
                    WebBrowser item;
                    if (!weak.TryGetTarget(out item))
                    {
                        continue;
                    }

                    if (ReferenceEquals(item, browser))
                    {
                        EnsureMessageFilterRegistered();
                        return;
                    }
                }

                RegisteredBrowsers.Add(new WeakReference<WebBrowser>(browser));
                EnsureMessageFilterRegistered();
            }
        }

        /// <summary>
        /// Only called while BrowserRegistrationSync is held. This class never removes the filter
        /// once added.
        /// </summary>
        private static void EnsureMessageFilterRegistered()
        {
            if (_isMessageFilterRegistered)
            {
                return;
            }

            Application.AddMessageFilter(CtrlMouseWheelFilter);
            _isMessageFilterRegistered = true;
        }

        /// <summary>
        /// Walks backward so RemoveAt doesn't shift entries not yet visited. Callers must hold
        /// BrowserRegistrationSync.
        /// </summary>
        private static void CleanupDeadBrowserReferences()
        {
            for (int i = RegisteredBrowsers.Count - 1; i >= 0; i--)
            {
                WebBrowser browser;
                if (!RegisteredBrowsers[i].TryGetTarget(out browser))
                {
                    RegisteredBrowsers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Matches the target window against each live browser's handle or any window nested below
        /// it. IsHandleCreated is checked first because reading Handle would otherwise create one.
        /// </summary>
        private static bool IsRegisteredBrowserWindow(IntPtr targetHandle)
        {
            lock (BrowserRegistrationSync)
            {
                CleanupDeadBrowserReferences();
                foreach (WeakReference<WebBrowser> weak in RegisteredBrowsers)
                {
                    WebBrowser browser;
                    if (!weak.TryGetTarget(out browser))
                    {
                        continue;
                    }

                    if (browser.IsDisposed || !browser.IsHandleCreated)
                    {
                        continue;
                    }

                    IntPtr browserHandle = browser.Handle;
                    if (browserHandle == targetHandle || IsChild(browserHandle, targetHandle))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when hWnd is a child or further descendant of hWndParent.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsChild")]
        private static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        /// <summary>
        /// Cancels every navigation except about: URLs, which DocumentText loading uses, and opens
        /// the target through the shell instead. urlResolver may replace the URL; a null resolver
        /// or a blank result falls back to e.Url. Launch failures are ignored.
        /// </summary>
        internal static void OpenExternalOnNavigating(WebBrowserNavigatingEventArgs e, Func<Uri, string> urlResolver = null)
        {
            if (e?.Url == null || e.Url.Scheme == "about")
            {
                return;
            }

            e.Cancel = true;
            string url = urlResolver != null
                ? urlResolver(e.Url)
                : null;

            string target = String.IsNullOrWhiteSpace(url) ? e.Url.ToString() : url;
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returning true consumes the message before dispatch, so Ctrl+wheel never reaches a
        /// registered browser while other windows still get it. Control.ModifierKeys reads the
        /// keyboard state at filtering time.
        /// </summary>
        private sealed class CtrlMouseWheelMessageFilter : IMessageFilter
        {
            private const int WmMouseWheel = 0x020A;

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WmMouseWheel)
                {
                    return false;
                }

                if ((Control.ModifierKeys & Keys.Control) != Keys.Control)
                {
                    return false;
                }

                return IsRegisteredBrowserWindow(m.HWnd);
            }
        }
    }
}
