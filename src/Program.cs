/*
 * Starts the WinForms app at most once per Windows session. Main creates a named mutex; if another
 * instance already holds it, Main brings that instance's window forward and exits. Otherwise it
 * loads native dependencies, runs MainForm, and releases the mutex when the form's message loop
 * ends.
 */
using System;
using System.Windows.Forms;

namespace FwUpdateTool
{
    static class Program
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current Windows session, so instances running
        /// in other sessions don't block each other.
        /// </summary>
        private const string SingleInstanceMutexName =
            @"Local\FwUpdateTool_{9ACA6456-D648-4C8B-A827-83D83B0AB7B3}";
        private const int SwRestore = 9;

        private static System.Threading.Mutex _singleInstanceMutex;

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            _singleInstanceMutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out createdNew);
            if (!createdNew)
            {
                TryActivateExistingInstance();

                // This thread did not gain ownership of an already existing mutex, so it only
                // disposes the mutex and does not release it.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                return;
            }

            try
            {
                NativeDependencyLoader.Initialize();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            finally
            {
                // Sits in finally so the mutex is released on the thread that owns it, even if
                // MainForm throws.
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }
        }

        private static void TryActivateExistingInstance()
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Scans processes with the same name, skipping the current one and any that have no
            // main window, and activates only the first match.
            foreach (var existingProcess in System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (existingProcess.Id == currentProcess.Id)
                {
                    continue;
                }

                var targetWindow = existingProcess.MainWindowHandle;
                if (targetWindow == IntPtr.Zero)
                {
                    continue;
                }

                if (IsIconic(targetWindow))
                {
                    // SW_RESTORE (9) restores a minimized window before the window is brought to
                    // the foreground.
                    ShowWindowAsync(targetWindow, SwRestore);
                }

                SetForegroundWindow(targetWindow);
                return;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
    }
}
