using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace DraveVel.Tests;

/// <summary>
/// Runs window tests on one thread of their own, one at a time (Mono's WinForms has one UI thread),
/// and pumps its messages while a test waits for what the window should show.
/// </summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> Work = [];

    static Ui()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true, Name = "UI tests" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                done.Set();
            }
        });
        done.Wait();
        failure?.Throw();
    }

    public static void WaitUntil(Func<bool> condition, string what, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("waited for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Every control under root, depth first.</summary>
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static bool Shows(Control root, string text) => All(root).Any(c => c.Visible && c.Text.Contains(text));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text.Contains(text));

    /// <summary>Clicks an item of the main window's ☰ menu.</summary>
    public static void Menu(DraveVel.App.UI.MainForm form, string item) =>
        ((ContextMenuStrip)typeof(DraveVel.App.UI.MainForm).GetField("_menu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(form)!).Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();

    /// <summary>Calls handle for each modal dialog of type T that opens while the test waits.</summary>
    public static System.Windows.Forms.Timer OnDialog<T>(Action<T> handle) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.OfType<T>().Where(f => f.Visible).ToList())
                handle(dialog);
        };
        timer.Start();
        return timer;
    }
}
