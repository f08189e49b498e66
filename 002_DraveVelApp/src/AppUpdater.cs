/*
 * Downloads an installer to a uniquely named temp file, hashing it with SHA-256 and reporting
 * progress as it goes, then starts it. The expected hash is checked once after the download and
 * again just before launch, so a file changed in between is refused. Any failure during the
 * download deletes the partial file. A Win32Exception while starting the installer also deletes it
 * and makes RunInstaller return false.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace DraveVel.App;

public static class AppUpdater
{
    public static async Task<string> DownloadAsync(
        Uri url,
        string sha256,
        IProgress<int> percent,
        CancellationToken ct
    )
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // Everything after '+' in the product version is dropped from the user agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "DraveVel-Updater/" + System.Windows.Forms.Application.ProductVersion.Split('+')[0]
        );

        // ResponseHeadersRead lets the body be read as a stream in chunks instead of being
        // buffered whole first.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header, total is 0 and no progress is ever reported.
        var total = response.Content.Headers.ContentLength ?? 0;
        var path = Path.Combine(Path.GetTempPath(), $"DraveVelSetup-{Guid.NewGuid():N}.exe");

        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var source = await response.Content.ReadAsStreamAsync(ct);
            // CreateNew never overwrites an existing file.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);

            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                hash.AppendData(buffer, 0, read);
                done += read;
                // The percent is truncated: 40,960 bytes done of 81,920 reports 50.
                if (total > 0)
                    percent.Report((int)(done * 100 / total));
            }

            // The hex digest is compared case-insensitively against the trimmed expected value, so
            // uppercase input or surrounding whitespace still matches.
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ไฟล์อัปเดตไม่ตรงกับที่ร้านประกาศ (SHA-256)");

            return path;
        }
        catch
        {
            // Runs for any exception, cancellation included, and then rethrows it.
            TryDelete(path);
            throw;
        }
    }

    /// <returns>ยกเลิก UAC เอง จึงยังไม่ได้อัปเดต (ลองใหม่ทีหลังได้)</returns>
    public static bool RunInstaller(string path, string sha256)
    {
        try
        {
            // The file is hashed again so that a change made after the download is caught before
            // it runs; FileShare.Read keeps writers out while the stream is open.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!Convert.ToHexString(SHA256.HashData(f))
                        .Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("ไฟล์อัปเดตถูกแก้ไขหลังดาวน์โหลด");

                // /CLOSEAPPLICATIONS ก่อนลง ISS จะให้แอป (และ zb-agent) ปิดเอง กัน "Files in Use"
                Process.Start(new ProcessStartInfo(path,
                    "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1")
                { UseShellExecute = true });
                // True means only that the installer process was started, not that the
                // installation finished.
                return true;
            }
        }
        catch (Win32Exception)
        {
            // A Win32Exception from the start, such as a declined elevation prompt, deletes the
            // file and returns false; a hash mismatch propagates instead.
            TryDelete(path);
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
