using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RenroRel.Tests
{
    /// <summary>
    /// Drives the program's own form: each test body runs on the UI thread, reaches the form's
    /// controls and handlers by their names, and pumps messages until the form's asynchronous work
    /// has come back.
    /// </summary>
    internal sealed class FormHarness
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        internal readonly AssistantForm Form;

        private FormHarness()
        {
            Form = new AssistantForm(null);
            bool shown = false;
            Form.Shown += (_, __) => shown = true;
            Form.Show();
            Until(() => shown && Text("authStatusLabel") != "正在恢复登录状态...");
        }

        internal static void Run(Action<FormHarness> body)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                FormHarness harness = null;
                try
                {
                    harness = new FormHarness();
                    body(harness);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    if (harness != null) harness.Form.Dispose();
                    done.Set();
                }
            });
            done.Wait();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Mono's Windows Forms serves one UI thread well, not a new one for each test: every form of
        /// the tests lives on this one.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable()) action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        internal T Get<T>(string field)
        {
            return (T)typeof(AssistantForm).GetField(field, Private).GetValue(Form);
        }

        internal string Text(string control)
        {
            return Get<Control>(control).Text;
        }

        internal void Set(string control, string text)
        {
            Get<Control>(control).Text = text;
        }

        internal void Click(string handler)
        {
            typeof(AssistantForm).GetMethod(handler, Private).Invoke(Form, new object[] { null, EventArgs.Empty });
        }

        internal void Until(Func<bool> done)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "the form did not get there in time: " + Text("authStatusLabel") + " / " + Text("dashboardStatusLabel"));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal bool OnDashboard
        {
            get { return Get<Panel>("dashboardPanel").Visible && !Get<Panel>("authPanel").Visible; }
        }

        /// <summary>Logs in through the form, as the login button does, and waits for the dashboard.</summary>
        internal void LogIn(string account, string password)
        {
            Set("accountText", account);
            Set("passwordText", password);
            Click("SubmitAuthButtonClick");
            Until(() => OnDashboard);
        }
    }
}
