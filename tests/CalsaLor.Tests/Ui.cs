// Runs every test body on one long-lived UI thread (WinForms under Mono wants a single one),
// pumps its messages while waiting, and gives each test a fresh Store.Folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalsaLor.Tests
{
    static class Ui
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Thread thread;

        /// <summary>Runs body on the UI thread with Store.Folder in a new temporary folder.</summary>
        public static void Run(Action body)
        {
            lock (work)
                if (thread == null)
                {
                    thread = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
            Exception failure = null; var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                Store.Folder = Path.Combine(Path.GetTempPath(), "calsalor-test-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Store.Folder);
                try { body(); } catch (Exception ex) { failure = ex; }
                finally
                {
                    foreach (var p in started) try { if (!p.HasExited) p.Kill(); p.WaitForExit(2000); } catch { }
                    started.Clear();
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) try { f.Close(); f.Dispose(); } catch { }
                    Pump(200);
                    try { Directory.Delete(Store.Folder, true); } catch { }
                    done.Set();
                }
            });
            done.Wait();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        static readonly List<Process> started = new List<Process>();

        /// <summary>The checkout's root, where stubs/ lies.</summary>
        public static string Root
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
        }

        /// <summary>Starts a stand-in from stubs/ for the rest of this test; it is ended when the test ends.</summary>
        public static Process StandIn(string script, string arguments)
        {
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", script) + "\" " + arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            started.Add(p);
            return p;
        }

        /// <summary>A stream stand-in on this host (loopback by default); returns its base address, e.g. http://127.0.0.1:PORT.</summary>
        public static string Stream(string host = "127.0.0.1")
        {
            int port = FreePort();
            StandIn("camera_stream.py", port + " --bind " + host);
            Listening(host, port);
            return "http://" + host + ":" + port;
        }

        /// <summary>Waits until a stand-in accepts connections on host:port.</summary>
        public static void Listening(string host, int port)
        {
            Until(() => { try { using (new TcpClient(host, port)) return true; } catch { return false; } }, 10, "a stand-in on " + host + ":" + port);
        }

        /// <summary>
        /// Presses the button with this text in the next modal window that shows one (message
        /// boxes, prompts), so that a test can answer a confirmation; null presses Esc, the
        /// window's cancel button. Returns the window's text through the callback, if one is given.
        /// </summary>
        public static void Answer(string button, Action<Form> seen = null)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (!f.Modal) continue;
                    var b = button == null ? f.CancelButton as Button : Find<Button>(f, x => x.Text == button);
                    if (b == null) continue;
                    timer.Stop(); timer.Dispose();
                    seen?.Invoke(f);
                    b.PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Calls open, which shows a T modally, while script drives the shown T from a timer; the
        /// dialog is closed after the script, and a failure inside it is rethrown here.
        /// </summary>
        public static void InDialog<T>(Action open, Action<T> script, Func<T, bool> match = null) where T : Form
        {
            Exception failure = null; bool seen = false;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Modal && (match == null || match(f)));
                if (dialog == null) return;
                timer.Stop(); seen = true;
                try { script(dialog); } catch (Exception ex) { failure = ex; }
                dialog.Close();
            };
            timer.Start();
            try { open(); Until(() => seen, what: typeof(T).Name); } finally { timer.Dispose(); }
            if (failure != null) throw new Exception("In " + typeof(T).Name + ": " + failure.Message, failure);
        }

        public static void Pump(int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>Pumps until the condition holds; fails after the timeout.</summary>
        public static void Until(Func<bool> condition, int seconds = 20, string what = "condition")
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
                Application.DoEvents(); Thread.Sleep(10);
            }
        }

        /// <summary>A shown main window over the stored settings, after its start-up has built the wall.</summary>
        public static MainForm Start(Settings saved = null)
        {
            if (saved != null) Store.Save(saved);
            var form = new MainForm(Store.Load());
            form.Show();
            Until(() => Get<System.Collections.Generic.List<Tile>>(form, "tiles").Count > 0, what: "the wall");
            return form;
        }

        public static T Get<T>(object target, string name)
        {
            var type = target.GetType();
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return (T)field.GetValue(target);
            return (T)type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(target, args);
        }

        /// <summary>Settings with the given cameras, as the program stores them.</summary>
        public static Settings Saved(params Camera[] cameras)
        {
            var settings = new Settings();
            settings.Cameras.AddRange(cameras);
            return settings;
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && match(t)) return t;
                var inner = Find(c, match); if (inner != null) return inner;
            }
            return null;
        }
    }
}
