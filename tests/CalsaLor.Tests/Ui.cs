// Runs every test body on one long-lived UI thread (WinForms under Mono wants a single one),
// pumps its messages while waiting, and gives each test a fresh Store.Folder.
using System;
using System.Collections.Concurrent;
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
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) try { f.Close(); f.Dispose(); } catch { }
                    Pump(200);
                    done.Set();
                }
            });
            done.Wait();
            if (failure != null) throw new Exception(failure.Message, failure);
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
