namespace DraveVel.App.UI;

/// <summary>The stream and mic settings window, from the ☰ menu; the next stream uses what it saves.</summary>
public sealed partial class MainForm
{
    /// <summary>A value of a setting with the words the player sees for it.</summary>
    private sealed record Choice(string Value, string Label)
    {
        /// <summary>
        /// Combo boxes show an item's ToString, so the player sees Label while Value is what gets
        /// saved.
        /// </summary>
        public override string ToString() => Label;
    }

    private static readonly Choice[] Resolutions =
    [
        new("1280x720", "1280 × 720 (HD)"), new("1600x900", "1600 × 900"), new("1920x1080", "1920 × 1080 (Full HD)"),
        new("2560x1440", "2560 × 1440 (2K)"), new("3840x2160", "3840 × 2160 (4K)"),
    ];
    private static readonly Choice[] FrameRates = [new("30", "30 fps"), new("60", "60 fps"), new("90", "90 fps"), new("120", "120 fps")];
    private static readonly Choice[] DisplayModes = [new("fullscreen", "เต็มจอ"), new("borderless", "เต็มจอแบบไร้ขอบ"), new("windowed", "หน้าต่าง")];
    private static readonly Choice[] VideoCodecs = [new("auto", "อัตโนมัติ"), new("H.264", "H.264"), new("HEVC", "HEVC (H.265)"), new("AV1", "AV1")];

    private void ShowSettings()
    {
        const int w = 520, pad = 24, inner = w - pad * 2;
        var settings = StreamSettings.Load(AppSettings.StreamSettingsPath);
        // Used only for the level preview here; the window's close stops it.
        using var mic = new MicSender();
        using var dialog = DarkDialog("ตั้งค่าภาพและไมค์");
        var y = 20;
        Label Row(string caption, Control control, int height)
        {
            var label = Theme.Label(caption, 9.5f, Theme.Muted);
            label.Location = new Point(pad, y);
            control.Bounds = new Rectangle(pad, y + 22, inner, height);
            dialog.Controls.AddRange([label, control]);
            // Each row is a 22 px caption, the control, then 14 px: a 36 px select moves y by 72.
            y += 22 + height + 14;
            return label;
        }
        DarkSelect Select(string caption, Choice[] choices, string current)
        {
            var select = new DarkSelect();
            Row(caption, select, 36);
            select.Items.AddRange(choices);
            // A saved value that is not among the choices falls back to the first one.
            select.SelectedIndex = Math.Max(0, Array.FindIndex(choices, c => c.Value == current));
            return select;
        }

        var resolution = Select("ความละเอียดภาพ", Resolutions, settings.Resolution);
        var fps = Select("เฟรมเรต", FrameRates, settings.Fps.ToString());
        var mode = Select("การแสดงผล", DisplayModes, settings.DisplayMode);
        var codec = Select("การเข้ารหัสภาพ", VideoCodecs, settings.VideoCodec);
        // The slider is in Mbps, the setting in kbps: 20000 kbps shows as 20.
        var bitrate = new DarkSlider { Minimum = 5, Maximum = 80, Value = settings.BitrateKbps / 1000 };
        var bitrateCaption = Row("", bitrate, 30);
        void ShowBitrate() => bitrateCaption.Text = $"บิตเรต {bitrate.Value} Mbps";
        bitrate.ValueChanged += (_, _) => ShowBitrate();
        ShowBitrate();

        var micOn = new CheckBox
        {
            Text = "ส่งเสียงไมค์ไปที่เครื่องในร้านระหว่างเล่น", Checked = settings.MicEnabled, FlatStyle = FlatStyle.Flat,
            ForeColor = Theme.Text, BackColor = Theme.Background, AutoSize = true, Location = new Point(pad, y),
        };
        dialog.Controls.Add(micOn);
        y += 34;
        var devices = MicSender.Devices();
        var device = Select("ไมค์", devices.Select(d => new Choice(d.Id, d.Name)).ToArray(), settings.MicDeviceId ?? "");
        // With no mic there is one disabled item, and the saved device id is left unchanged when
        // saving.
        if (devices.Count == 0)
        {
            device.Enabled = false;
            device.Items.Add(new Choice("", "ไม่พบไมค์ในเครื่องนี้"));
            device.SelectedIndex = 0;
        }
        var gain = new DarkSlider { Minimum = 0, Maximum = 200, Value = settings.MicGainPercent };
        var gainCaption = Row("", gain, 30);
        void ShowGain() => gainCaption.Text = $"ความดังไมค์ {gain.Value}%";
        ShowGain();

        // The chosen mic runs while the window is open, only to show its level.
        var level = 0f;
        var meter = new Panel { BackColor = Theme.Background };
        Row("ระดับเสียง", meter, 12);
        meter.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var track = Theme.RoundRect(new RectangleF(0, 0, meter.Width - 1, meter.Height - 1), 6);
            using var back = new SolidBrush(Theme.Field);
            e.Graphics.FillPath(back, track);
            if (level <= 0) return;
            // At least 12 px so a faint level still shows, and never wider than the track; above
            // 0.9 it turns red.
            using var fill = Theme.RoundRect(new RectangleF(0, 0, Math.Max(12, (meter.Width - 1) * Math.Min(1f, level)), meter.Height - 1), 6);
            using var brush = new SolidBrush(level > 0.9f ? Theme.Danger : Theme.Success);
            e.Graphics.FillPath(brush, fill);
        };
        var micMessage = Theme.Label("", 9f, Theme.Danger);
        micMessage.MaximumSize = new Size(inner, 0);
        micMessage.Location = new Point(pad, y - 6);
        dialog.Controls.Add(micMessage);
        y += 24;
        mic.Level += peak =>
        {
            // Levels arrive off the UI thread; until the window has a handle there is nothing to
            // marshal to.
            if (!dialog.IsHandleCreated || dialog.IsDisposed) return;
            dialog.BeginInvoke(new Action(() =>
            {
                level = peak;
                meter.Invalidate();
            }));
        };
        mic.Failed += message => dialog.BeginInvoke(new Action(() => micMessage.Text = message));
        void StartMic()
        {
            // Each start clears the old reading and any earlier error first.
            level = 0;
            meter.Invalidate();
            micMessage.Text = "";
            if (devices.Count == 0) return;
            try
            {
                mic.Start(((Choice)device.SelectedItem!).Value, gain.Value);
            }
            catch (InvalidOperationException ex)
            {
                micMessage.Text = ex.Message;
            }
        }
        device.SelectedIndexChanged += (_, _) => StartMic();
        gain.ValueChanged += (_, _) =>
        {
            ShowGain();
            // Percent to factor: 150 becomes 1.5.
            mic.Gain = gain.Value / 100f;
        };
        // Started on Shown, once the handle exists for the BeginInvoke calls above.
        dialog.Shown += (_, _) => StartMic();
        dialog.FormClosed += (_, _) => mic.Stop();

        var cancel = Theme.Button("ยกเลิก", width: 140, height: 42);
        cancel.Location = new Point(pad, y);
        cancel.DialogResult = DialogResult.Cancel;
        var save = Theme.Button("บันทึก", primary: true, width: inner - 150, height: 42);
        save.Location = new Point(pad + 150, y);
        save.DialogResult = DialogResult.OK;
        dialog.Controls.AddRange([cancel, save]);
        dialog.CancelButton = cancel;
        dialog.ClientSize = new Size(w, y + 42 + 20);

        // On cancel nothing is written, and the settings file stays as it was.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        settings.Resolution = ((Choice)resolution.SelectedItem!).Value;
        settings.Fps = int.Parse(((Choice)fps.SelectedItem!).Value);
        settings.DisplayMode = ((Choice)mode.SelectedItem!).Value;
        settings.VideoCodec = ((Choice)codec.SelectedItem!).Value;
        settings.BitrateKbps = bitrate.Value * 1000;
        settings.MicEnabled = micOn.Checked;
        if (devices.Count > 0) settings.MicDeviceId = ((Choice)device.SelectedItem!).Value;
        settings.MicGainPercent = gain.Value;
        settings.Save(AppSettings.StreamSettingsPath);
    }
}
