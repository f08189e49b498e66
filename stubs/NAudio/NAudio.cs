// STAND-IN for NAudio.Wasapi (Windows audio capture), used on non-Windows builds: the NAudio members
// MicSender calls. The capture devices are the WAV files in a folder, DRAVEVEL_MIC_DIR or else "mics"
// beside the program; the first by name is the default. Capturing plays the chosen file as that
// device's PCM in real time, looping, in buffers of the asked length and in the file's own format
// (rate, channels, bits, integer or float); a file that cannot be read stops the recording with the
// exception, as a device that fails does.
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Dmo
{
    public static class AudioMediaSubtypes
    {
        public static readonly Guid MEDIASUBTYPE_PCM = new("00000001-0000-0010-8000-00AA00389B71");
        public static readonly Guid MEDIASUBTYPE_IEEE_FLOAT = new("00000003-0000-0010-8000-00AA00389B71");
    }
}

namespace NAudio.Wave
{
    public enum WaveFormatEncoding : ushort { Pcm = 1, IeeeFloat = 3, Extensible = 0xFFFE }

    public class WaveFormat
    {
        public WaveFormat(int rate, int bits, int channels, WaveFormatEncoding encoding = WaveFormatEncoding.Pcm)
        {
            SampleRate = rate;
            BitsPerSample = bits;
            Channels = channels;
            Encoding = encoding;
        }

        public WaveFormatEncoding Encoding { get; }
        public int SampleRate { get; }
        public int Channels { get; }
        public int BitsPerSample { get; }
        public int BlockAlign => Channels * BitsPerSample / 8;
    }

    public sealed class WaveFormatExtensible : WaveFormat
    {
        public WaveFormatExtensible(int rate, int bits, int channels, Guid subFormat)
            : base(rate, bits, channels, WaveFormatEncoding.Extensible) => SubFormat = subFormat;

        public Guid SubFormat { get; }
    }

    public sealed class WaveInEventArgs(byte[] buffer, int bytes) : EventArgs
    {
        public byte[] Buffer { get; } = buffer;
        public int BytesRecorded { get; } = bytes;
    }

    public sealed class StoppedEventArgs(Exception? exception = null) : EventArgs
    {
        public Exception? Exception { get; } = exception;
    }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum Role { Console, Multimedia, Communications }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string path) => Path = path;

        internal string Path { get; }
        public string ID => System.IO.Path.GetFileName(Path);
        public string FriendlyName => System.IO.Path.GetFileNameWithoutExtension(Path);
        public DeviceState State => File.Exists(Path) ? DeviceState.Active : DeviceState.NotPresent;
        /// <summary>
        /// Does nothing here, whereas NAudio's MMDevice releases its COM device object.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        private static string Folder => Environment.GetEnvironmentVariable("DRAVEVEL_MIC_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mics");

        private static List<string> Files() => Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal).ToList()
            : [];

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState state) =>
            flow == DataFlow.Render ? [] : Files().Select(f => new MMDevice(f)).Where(d => (d.State & state) != 0).ToList();

        public bool HasDefaultAudioEndpoint(DataFlow flow, Role role) => flow != DataFlow.Render && Files().Count > 0;

        public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role) =>
            flow != DataFlow.Render && Files().FirstOrDefault() is { } file
                ? new MMDevice(file)
                : throw new COMException("No default audio endpoint", unchecked((int)0x80070490));

        /// <summary>An unknown id is a device that is not present, as Windows reports a removed one.</summary>
        public MMDevice GetDevice(string id) => new(Path.Combine(Folder, Path.GetFileName(id)));

        public void Dispose() { }
    }

    public sealed class WasapiCapture : IDisposable
    {
        private readonly MMDevice _device;
        private readonly int _bufferMilliseconds;
        private readonly long _dataStart, _dataLength;
        private readonly Exception? _unreadable;
        private volatile bool _recording;
        private Thread? _thread;

        /// <summary>
        /// useEventSync is ignored here; buffers are always paced by a stopwatch on this stub's own
        /// thread.
        /// </summary>
        public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
        {
            _device = captureDevice;
            _bufferMilliseconds = audioBufferMillisecondsLength;
            try
            {
                (WaveFormat, _dataStart, _dataLength) = ReadHeader(captureDevice.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Like a device that fails once started: the recording stops with this exception.
                WaveFormat = new WaveFormat(48000, 16, 1);
                _unreadable = ex;
            }
        }

        public WaveFormat WaveFormat { get; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            // A second start while recording does nothing here, whereas NAudio's WasapiCapture
            // throws an InvalidOperationException.
            if (_recording) return;
            _recording = true;
            _thread = new Thread(Record) { IsBackground = true, Name = "capture " + _device.FriendlyName };
            _thread.Start();
        }

        public void StopRecording() => _recording = false;

        private void Record()
        {
            Exception? failure = _unreadable;
            try
            {
                if (failure is null)
                {
                    using var file = File.OpenRead(_device.Path);
                    var bytesPerBuffer = Math.Max(WaveFormat.BlockAlign, WaveFormat.SampleRate * _bufferMilliseconds / 1000 * WaveFormat.BlockAlign);
                    var buffer = new byte[bytesPerBuffer];
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    long sent = 0, position = 0;
                    while (_recording)
                    {
                        // Fill one buffer from the data chunk, wrapping round to its start.
                        var filled = 0;
                        while (filled < buffer.Length)
                        {
                            if (position >= _dataLength) position = 0;
                            file.Position = _dataStart + position;
                            var n = file.Read(buffer, filled, (int)Math.Min(buffer.Length - filled, _dataLength - position));
                            if (n <= 0) throw new EndOfStreamException("The WAV data ended early.");
                            filled += n;
                            position += n;
                        }
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, filled));
                        sent++;
                        // Real time: the next buffer is due when the ones so far would have played.
                        var due = sent * _bufferMilliseconds - clock.ElapsedMilliseconds;
                        if (due > 0) Thread.Sleep((int)due);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failure = ex;
            }
            _recording = false;
            // Raised on the capture thread here; NAudio's WasapiCapture posts it to the
            // SynchronizationContext that was current when it was built, if there was one.
            RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
        }

        /// <summary>The fmt chunk's format and where the data chunk lies.</summary>
        private static (WaveFormat, long, long) ReadHeader(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
                throw new InvalidDataException($"{Path.GetFileName(path)} is not a WAV file.");
            WaveFormat? format = null;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadInt32();
                var start = reader.BaseStream.Position;
                if (id == "fmt ")
                {
                    var tag = (WaveFormatEncoding)reader.ReadUInt16();
                    int channels = reader.ReadUInt16(), rate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadUInt16();
                    int bits = reader.ReadUInt16();
                    if (tag == WaveFormatEncoding.Extensible)
                    {
                        reader.ReadBytes(8); // cbSize, valid bits, channel mask
                        format = new WaveFormatExtensible(rate, bits, channels, new Guid(reader.ReadBytes(16)));
                    }
                    else
                    {
                        format = new WaveFormat(rate, bits, channels, tag);
                    }
                }
                else if (id == "data" && format is not null)
                {
                    return (format, start, Math.Min(size, reader.BaseStream.Length - start) / format.BlockAlign * format.BlockAlign);
                }
                reader.BaseStream.Position = start + size + (size & 1);
            }
            throw new InvalidDataException($"{Path.GetFileName(path)} has no fmt and data chunks.");
        }

        public void Dispose() => _recording = false;
    }
}
