/*
 * Lets only one copy of the app run per session. A second launch signals the first through a named
 * event and exits. The first copy runs the main form, and a background thread brings that form
 * forward on each signal.
 */
namespace DraveVel.App;

using DraveVel.App.UI;

internal static class Program
{
    const string ActivateEventName = @"Local\DraveVel.App.Activate";

    [STAThread]
    static void Main(string[] args)
    {
        // firstInstance is false when another process already holds this mutex. The mutex stays
        // held until Main returns.
        using var mutex = new Mutex(true, @"Local\DraveVel.App", out var firstInstance);

        // Both copies open the same auto-reset event, so each Set wakes exactly one WaitOne.
        using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        if (!firstInstance)
        {
            activate.Set();
            return;
        }

        ApplicationConfiguration.Initialize();

        var form = new MainForm(AppSettings.Load());

        // Second-instance activation may arrive while Program is still blocked in
        // Application.Run, so the waiter must never block on UI messages.
        new Thread(() =>
        {
            while (activate.WaitOne())
            {
                if (form.IsDisposed)
                    return;
                try
                {
                    // If the form's handle is already gone, this throws InvalidOperationException,
                    // which is ignored.
                    form.BeginInvoke(form.ActivateFromLink);
                }
                catch (InvalidOperationException)
                {
                }
            }
        })
        { IsBackground = true, Name = "DraveVel activate" }.Start();

        Application.Run(form);
    }
}
