namespace DraveVel.App.UI;

/// <summary>
/// The program's one main window; Program creates it and hands a second launch to ActivateFromLink.
/// </summary>
public sealed partial class MainForm : Form
{
    private readonly AppSettings _settings;

    public MainForm(AppSettings settings)
    {
        _settings = settings;
        Text = "ZB Cloud Cafe";
        Icon = Theme.AppIcon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(900, 600);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);
    }

    /// <summary>A second launch (or a sign-in link) brings this window back to the front.</summary>
    public void ActivateFromLink()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Show();
        BringToFront();
        Activate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.UseDarkTitleBar(this);
    }
}
