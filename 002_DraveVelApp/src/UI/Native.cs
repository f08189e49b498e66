/*
 * Switches a control's repainting off and back on with WM_SETREDRAW so batched changes don't
 * flicker; resuming also invalidates the control and its children so the result is shown.
 */
using System.Runtime.InteropServices;

namespace DraveVel.App.UI;

internal static class Native
{
    private const int WmSetRedraw = 0x000B;

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public static void SuspendDrawing(Control c)
    {
        if (c.IsHandleCreated)
            SendMessage(c.Handle, WmSetRedraw, nint.Zero, nint.Zero);
    }

    public static void ResumeDrawing(Control c)
    {
        if (!c.IsHandleCreated)
            return;
        SendMessage(c.Handle, WmSetRedraw, (nint)1, nint.Zero);
        c.Invalidate(true);
    }
}
