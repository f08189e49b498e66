/*
 * Runs the streaming client from a private copy in the user data folder to pair with a host,
 * stream from it and quit its app. Every process start goes through PrepareRuntime, which recopies
 * the installed client whenever the installed executable's size or write time changes, and falls
 * back to the installed copy when the copy fails. Pairing passes a random PIN to a caller-supplied
 * submitter and detects success from a saved server certificate in the client's ini file.
 * Successful pairings are recorded per host and session in a JSON file, which is cleared when the
 * runtime is recopied or pairings are forgotten. Only one stream process is tracked at a time.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraveVel.Shared;

namespace DraveVel.App;

public sealed class MoonlightLauncher
{
    private readonly AppSettings _settings;
    private Process? _stream;

    public MoonlightLauncher(AppSettings settings)
    {
        _settings = settings;
    }

    public bool IsInstalled => File.Exists(_settings.MoonlightFullPath);

    public bool IsStreaming => _stream is { HasExited: false };

    public int? StreamProcessId
    {
        get
        {
            // A process that exits between the check and the read of Id throws
            // InvalidOperationException, which is reported as null.
            try { return _stream is { HasExited: false } p ? p.Id : null; }
            catch (InvalidOperationException) { return null; }
        }
    }

    private static string PairedPath => Path.Combine(AppSettings.DataDir, "paired-hosts.json");

    private static string RuntimeDir => Path.Combine(AppSettings.DataDir, "moonlight");

    private string SourceDir => Path.GetDirectoryName(_settings.MoonlightFullPath)!;

    /// <summary>
    /// A pairing counts only for the exact host and session; the same host with a new session id is
    /// unpaired.
    /// </summary>
    public bool IsPaired(string host, int sessionId) => LoadPaired().Contains(Key(host, sessionId));

    public void ForgetPairings()
    {
        if (File.Exists(PairedPath)) File.Delete(PairedPath);
        KillRuntimeProcesses();
        if (!Directory.Exists(RuntimeDir) || !Directory.Exists(SourceDir))
            return;

        // These are the relative paths of the installed files, compared case-insensitively;
        // portable.dat is added because the runtime copy also needs it.
        var shipped = Directory.EnumerateFiles(SourceDir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(SourceDir, f))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        shipped.Add("portable.dat");
        // Everything else in the runtime folder is deleted, including the client's saved ini and
        // the version stamp. Losing the stamp also makes the next start recopy the whole runtime.
        foreach (var file in Directory.EnumerateFiles(RuntimeDir, "*", SearchOption.AllDirectories).ToList())
        {
            if (!shipped.Contains(Path.GetRelativePath(RuntimeDir, file)))
                TryDelete(file);
        }
    }

    public async Task<bool> PairAsync(string host, int sessionId, Func<string, Task> submitPin, CancellationToken ct)
    {
        // The upper bound is exclusive, so the PIN runs from 0000 to 9999 and is zero-padded: 7
        // becomes "0007".
        var pin = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
        using var pair = Start("pair", host, "--pin", pin);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            var pinSentAt = DateTime.UtcNow;
            PairLog($"pair start, ini written {IniWrittenLocal():HH:mm:ss.fff}");
            await submitPin(pin);
            PairLog($"pin accepted after {(DateTime.UtcNow - pinSentAt).TotalSeconds:0.0}s, ini written {IniWrittenLocal():HH:mm:ss.fff}");

            // The 60-second limit is linked to the caller's token, so either one ends the wait;
            // the catch clauses below tell the two apart.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            while (!pair.HasExited)
            {
                await Task.Delay(400, timeout.Token);
                // Success requires that at least 1.5 s have passed since the PIN was sent and that
                // the ini was written after that moment with a non-empty srvcert entry.
                if (DateTime.UtcNow - pinSentAt > TimeSpan.FromSeconds(1.5) && SavedPairingSince(pinSentAt))
                {
                    // After a further 800 ms the still-running process is killed; as the log line
                    // records, this closes the confirmation box, and success is decided by the ini
                    // check, not by the exit code.
                    await Task.Delay(TimeSpan.FromMilliseconds(800), timeout.Token);
                    PairLog($"saved at {IniWrittenLocal():HH:mm:ss.fff}: closing the OK box");
                    TryKill(pair);
                    pair.WaitForExit(3000);
                    RememberPaired(host, sessionId);
                    return true;
                }
            }

            // Reached only when the client exits on its own; its exit code then decides the result
            // below.
            PairLog($"Moonlight closed by itself (code {pair.ExitCode}), ini written {IniWrittenLocal():HH:mm:ss.fff}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal 60-second timeout lands here and returns false; a caller
            // cancellation falls through to the next catch, which kills the process and rethrows.
            TryKill(pair);
            return false;
        }
        catch
        {
            TryKill(pair);
            throw;
        }

        if (pair.ExitCode != 0)
            return false;

        RememberPaired(host, sessionId);
        return true;
    }

    private static void RememberPaired(string host, int sessionId)
    {
        var paired = LoadPaired();
        paired.RemoveWhere(k => k.StartsWith(host + "#", StringComparison.Ordinal));
        paired.Add(Key(host, sessionId));
        File.WriteAllText(PairedPath, JsonSerializer.Serialize(paired));
    }

    private static DateTime IniWrittenLocal()
    {
        // Used for logging only; MinValue when the file cannot be read.
        try { return File.Exists(MoonlightIni) ? File.GetLastWriteTimeUtc(MoonlightIni).ToLocalTime() : DateTime.MinValue; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTime.MinValue; }
    }

    private static void PairLog(string line)
    {
        try
        {
            var file = Path.Combine(AppSettings.DataDir, "pair-log.txt");
            // Keeps the last 60 lines plus the new one, so the log holds at most 61 lines.
            var all = File.Exists(file) ? File.ReadAllLines(file).TakeLast(60).ToList() : [];
            all.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}");
            File.WriteAllLines(file, all);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string MoonlightIni =>
        Path.Combine(RuntimeDir, "Moonlight Game Streaming Project", "Moonlight.ini");

    private static bool SavedPairingSince(DateTime utc)
    {
        try
        {
            // A matching line must contain "\srvcert=" and must not end there, meaning it carries
            // a value.
            return File.Exists(MoonlightIni)
                   && File.GetLastWriteTimeUtc(MoonlightIni) > utc
                   && File.ReadLines(MoonlightIni).Any(l =>
                       l.Contains("\\srvcert=", StringComparison.Ordinal) &&
                       !l.EndsWith("srvcert=", StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public void StartStream(string host)
    {
        if (IsStreaming)
            return;
        // A stream process that has exited is let go of before the next starts.
        CloseStream();

        // The arguments are the stream verb, the host and the configured app name, followed by the
        // options from the saved stream settings.
        _stream = Start([
            "stream", host, _settings.StreamApp,
            .. StreamSettings.Load(AppSettings.StreamSettingsPath).ToArguments(),
        ]);
    }

    public void CloseStream()
    {
        // Kill(true) ends the whole process tree.
        if (_stream is { HasExited: false })
            TryKill(_stream);

        _stream?.Dispose();
        _stream = null;
    }

    public async Task QuitAppAsync(string host)
    {
        CloseStream();
        if (!IsInstalled)
            return;

        try
        {
            // Any failure here, including a missing client or one still running after 8 s, is
            // absorbed.
            using var quit = Start("quit", host);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try
            {
                await quit.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                TryKill(quit);
            }
        }
        catch (Exception)
        {
            // เกมที่ค้างไม่ควรขัดการเริ่มเซสชันถัดไป
        }
    }

    public bool NeedsPreparing => !RuntimeIsCurrent();

    public Task PrepareAsync() => Task.Run(PrepareRuntime);

    private Process Start(params string[] args)
    {
        if (!IsInstalled)
            throw new InvalidOperationException("ไม่พบโปรแกรม Moonlight กรุณาติดตั้งแอป ZB Cloud Cafe ใหม่");

        // PrepareRuntime returns null on an IO or access error, and the installed executable is
        // then started directly.
        var exe = PrepareRuntime() ?? _settings.MoonlightFullPath; // หาย/ล็อกอยู่ = ใช้ของเดิมใน Program Files แบบที่เคยเป็น
        // The working directory is set to the executable's own folder, which is where portable.dat
        // sits when the runtime copy is used.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        return Process.Start(psi) ?? throw new InvalidOperationException("เปิด Moonlight ไม่สำเร็จ");
    }

    private string? PrepareRuntime()
    {
        try
        {
            var source = new FileInfo(_settings.MoonlightFullPath);
            var exe = Path.Combine(RuntimeDir, source.Name);

            // Logs older than seven days are pruned, but only when the copy is already current.
            if (RuntimeIsCurrent())
            {
                foreach (var log in Directory.EnumerateFiles(RuntimeDir, "Moonlight-*.log"))
                {
                    if (File.GetLastWriteTimeUtc(log) < DateTime.UtcNow.AddDays(-7))
                        TryDelete(log);
                }
                return exe;
            }

            // Running copies are killed first, since files in use could not be deleted or
            // overwritten.
            KillRuntimeProcesses();
            if (Directory.Exists(RuntimeDir))
                Directory.Delete(RuntimeDir, true);

            foreach (var file in Directory.EnumerateFiles(SourceDir, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(SourceDir, file);
                var dest = Path.Combine(RuntimeDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
            }

            // portable.dat ต้องอยู่ร่วมโฟลเดอร์ ไม่งั้นมันกลับไปเขียน %APPDATA% (ที่ SYSTEM agent กับผู้เล่นคนละคน)
            File.WriteAllText(Path.Combine(RuntimeDir, "portable.dat"), "");
            // The stamp is written only after every file has been copied, so an interrupted copy
            // leaves no stamp and is redone on the next call.
            File.WriteAllText(StampPath, SourceVersion());

            // ของใหม่อาจเปลี่ยนการ pair ห้าม trust ของเก่า
            if (File.Exists(PairedPath)) File.Delete(PairedPath);
            return exe;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string StampPath => Path.Combine(RuntimeDir, ".dravevel-source");

    /// <summary>ตรวจไฟล์จริงด้วย ไม่งั้น restore/app-repair ที่ไม่ได้แก้ ProductVersion ทุก exe จะค้าง runtime เก่า</summary>
    private string SourceVersion()
    {
        var f = new FileInfo(_settings.MoonlightFullPath);
        // A 1,048,576-byte executable gives "1048576:" followed by its UTC write-time ticks; a
        // change in either value triggers a recopy.
        return $"{f.Length}:{f.LastWriteTimeUtc.Ticks}";
    }

    private bool RuntimeIsCurrent()
    {
        try
        {
            // The copy is current only if the copied executable exists and the stamp matches the
            // installed executable's current size and write time.
            return File.Exists(Path.Combine(RuntimeDir, Path.GetFileName(_settings.MoonlightFullPath)))
                   && File.Exists(StampPath)
                   && File.ReadAllText(StampPath) == SourceVersion();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void KillRuntimeProcesses()
    {
        foreach (var p in Process.GetProcessesByName("Moonlight"))
        {
            try
            {
                // Only client processes running from the runtime folder are killed; MainModule can
                // throw for processes that cannot be inspected, and those are skipped.
                if (p.MainModule?.FileName?.StartsWith(RuntimeDir, StringComparison.OrdinalIgnoreCase) == true)
                    TryKill(p);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            finally
            {
                p.Dispose();
            }
        }
    }

    private static string Key(string host, int sessionId) => host + "#" + sessionId;
    private static HashSet<string> LoadPaired()
    {
        try
        {
            // Malformed JSON yields an empty set; errors while reading the file are not caught
            // here.
            return File.Exists(PairedPath)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(PairedPath)) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void TryKill(Process p)
    {
        try { p.Kill(true); } catch (InvalidOperationException) { } // หนีไปแล้ว
    }
}
