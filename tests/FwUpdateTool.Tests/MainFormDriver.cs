using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FwUpdateTool.Properties;

namespace FwUpdateTool.Tests
{
    /// <summary>
    /// Starts MainForm as Program does and drives it by its controls' names, pumping the test
    /// thread's messages while it waits.
    /// </summary>
    internal sealed class MainFormDriver : IDisposable
    {
        public const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static readonly string[] Pages = { "pnlLanguage", "pnlReleaseNotes", "pnlPreparation", "pnlUpdating", "pnlComplete" };

        private readonly System.Windows.Forms.Timer _dialogWatch = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly Queue<string> _dialogAnswers = new Queue<string>();

        public MainFormDriver()
        {
            NativeDependencyLoader.Initialize();
            // Mono's WindowsFormsSynchronizationContext posts through one static control, bound to the
            // thread that first made it; xunit moves tests between threads, so it is made on this one.
            var invokeControl = new Control();
            invokeControl.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Private)?.SetValue(null, invokeControl);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new MainForm();
            Form.Show();
            _dialogWatch.Tick += (sender, e) => AnswerOpenDialog();
            _dialogWatch.Start();
            Pump();
        }

        public MainForm Form { get; }

        /// <summary>The messages of the dialogs answered so far, in order.</summary>
        public List<string> DialogMessages { get; } = new List<string>();

        public string Page => Pages.Single(name => Find<Control>(name).Visible).Substring(3);

        public T Find<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        public void Click(string name)
        {
            Find<Button>(name).PerformClick();
            Pump();
        }

        /// <summary>The next dialog the program shows is closed with this button (btnPrimary or btnSecondary).</summary>
        public void AnswerNextDialog(string buttonName)
        {
            _dialogAnswers.Enqueue(buttonName);
        }

        public bool PumpUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            return DevicesFile.WaitFor(() =>
            {
                Application.DoEvents();
                return condition();
            }, timeoutMs);
        }

        public void Pump()
        {
            PumpUntil(() => false, 200);
        }

        private void AnswerOpenDialog()
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form != Form);
            if (dialog == null || _dialogAnswers.Count == 0)
            {
                return;
            }

            Control message = dialog.Controls.Find("lblMessage", true).FirstOrDefault();
            DialogMessages.Add(message?.Text ?? dialog.Text);
            ((Button)dialog.Controls.Find(_dialogAnswers.Dequeue(), true).Single()).PerformClick();
        }

        /// <summary>A text in the language the program starts in (English unless the UI culture is Japanese).</summary>
        public static string Text(string key)
        {
            return ResourceCatalog.GetLocalizedText(key, System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ja");
        }

        /// <summary>Calls one of MainForm's own private methods, as the program would reach it.</summary>
        public static object Invoke(object form, string method, params object[] arguments)
        {
            return typeof(MainForm).GetMethod(method, Private).Invoke(form, arguments);
        }

        public void Dispose()
        {
            _dialogWatch.Dispose();
            if (!Form.IsDisposed)
            {
                Form.Close();
            }

            Form.Dispose();
            Pump();
            // A Bridge E monitor whose start was still running when the form closed starts afterwards
            // and keeps its link to the stand-in, which the next test's form shares: it is stopped here.
            PumpUntil(() => !(bool)typeof(MainForm).GetField("_bridgeEStarting", Private).GetValue(Form));
            ((IDisposable)typeof(MainForm).GetField("_bridgeEMonitor", Private).GetValue(Form))?.Dispose();
        }
    }
}
