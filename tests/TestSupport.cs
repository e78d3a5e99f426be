using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xunit;

// The add-in keeps its settings in statics and shows modal dialogs: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvneRia.Tests
{
    /// <summary>Opens model files in the SolidWorks stand-in, as the host does.</summary>
    internal static class Models
    {
        public static string Dir => Path.GetDirectoryName(typeof(Models).Assembly.Location);

        public static string SettingsFile => Path.Combine(Dir, "SkyCiv_settings", "config.json");

        /// <summary>The example portal frame, changed by <paramref name="change"/> and opened as the active document.</summary>
        public static SldWorks Open(Action<JObject> change = null)
        {
            // Re-read on each call so one test's changes never reach another.
            JObject model = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "portal-frame.json")));
            change?.Invoke(model);
            // A new file per call, so open documents never share a path.
            string path = Path.Combine(Path.GetTempPath(), $"model-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, model.ToString());
            var sw = new SldWorks();
            int errors = 0, warnings = 0;
            sw.OpenDoc6(path, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            return sw;
        }
    }

    /// <summary>Waits for a command that SolidWorks would run on its UI thread, pumping that thread's messages meanwhile.</summary>
    internal static class Ui
    {
        public static void Run(System.Threading.Tasks.Task command)
        {
            // Blocking on the task would stop the message pump, and with it the dialogs and any
            // work the command posts back to this thread.
            while (!command.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // GetResult rethrows the command's own exception rather than an AggregateException.
            command.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Answers the modal dialogs (message boxes, the error dialog) that come up while it lives, as a
    /// user would: records each one's title and texts, then clicks the button named <c>answer</c>
    /// (or OK).
    /// </summary>
    internal sealed class DialogWatcher : IDisposable
    {
        private readonly string _answer;
        private readonly System.Threading.Timer _timer;
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        public ConcurrentQueue<string> Dialogs { get; } = new ConcurrentQueue<string>();

        public DialogWatcher(string answer = "OK")
        {
            _answer = answer;
            // Polls every 200 ms on a pool thread, starting 200 ms after creation.
            _timer = new System.Threading.Timer(_ => Poll(), null, 200, 200);
        }

        public string All => string.Join("\n----\n", Dialogs);

        /// <summary>Looks at each dialog, its details open, before it is answered.</summary>
        public Action<Form> Inspect { get; set; }

        private void Poll()
        {
            Form[] forms;
            try
            {
                // Read from a pool thread, the list can change mid-copy.
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return; // the list changed while reading: next time
            }

            // BeginInvoke needs a created handle, and only shown modal forms wait on a user.
            foreach (Form form in forms.Where(f => f.Modal && f.Visible && f.IsHandleCreated))
            {
                lock (_seen)
                {
                    // Timer ticks can overlap; the set makes sure each form is answered once.
                    if (!_seen.Add(form)) continue;
                }
                // Controls may be touched only on the form's own thread.
                form.BeginInvoke(new Action(() => Answer(form)));
            }
        }

        private void Answer(Form form)
        {
            // Open the error dialog's details before reading it
            Control details = form.Controls.Find("detailsButton", true).FirstOrDefault();
            (details as Button)?.PerformClick();
            Inspect?.Invoke(form);

            Dialogs.Enqueue(form.Text + "\n" + string.Join("\n", Texts(form)));
            // Strip the & of access keys before comparing; fall back to OK when the asked-for
            // button is absent.
            Button button = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == _answer)
                ?? Controls(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "OK");
            if (button != null) button.PerformClick();
            else form.Close();
        }

        /// <summary>
        /// Walks the whole tree, since buttons and texts sit inside nested containers.
        /// </summary>
        private static IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        private static IEnumerable<string> Texts(Form form)
        {
            // Mono draws a message box's text itself: read it from the form when no control has it
            var texts = Controls(form).Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)).ToList();
            var field = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field?.GetValue(form) is string text) texts.Insert(0, text);
            return texts;
        }

        /// <summary>Waits until <paramref name="count"/> dialogs have been answered.</summary>
        public void WaitFor(int count, int seconds = 20)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            // Returns on timeout without throwing, so callers must check the count.
            while (Dialogs.Count < count && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void Dispose() => _timer.Dispose();
    }
}
