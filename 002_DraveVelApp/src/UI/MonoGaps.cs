namespace DraveVel.App.UI;

/// <summary>
/// .NET 4.7 members of Control that Mono's WinForms does not have; on Windows the control's own
/// members are found first and these are never called.
/// </summary>
internal static class MonoGaps
{
    extension(Control control)
    {
        /// <summary>The screen's dots per inch, as the control would report it.</summary>
        public int DeviceDpi
        {
            get
            {
                using var g = Graphics.FromHwnd(IntPtr.Zero);
                return (int)Math.Round(g.DpiX);
            }
        }

        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * control.DeviceDpi / 96d);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}
