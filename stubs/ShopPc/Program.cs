// STAND-IN for the shop's PC that a session gets. Its Sunshine port, on TCP, which the app probes
// while the PC "boots" and with which the Moonlight stand-in pairs, streams and quits, one command
// line per connection:
//   PAIR pin               -> "OK cert" once the app submitted the same PIN for the session on this
//                             PC (asked of the shop's server), else "FAIL" after 20 s
//   STREAM cert app args.. -> "OK" for a paired cert; the stream lasts while the connection is open
//   QUIT                   -> ends the running streams
// Its station, on the mic port (UDP): each packet is checked with the session's key (asked of the
// shop's server), ordered with MicSequence and decoded with VoiceDecoder; what it heard goes to
// station-mic-SESSION.wav in the --out folder (the temp folder if none), its counts to this log.
//   dotnet run --project stubs/ShopPc [-- --server http://localhost:8000 --host 127.0.0.1 --port 47989
//                                        --mic-port 48200 --out DIR]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
var server = Arg("--server", "http://localhost:8000");
var host = Arg("--host", "127.0.0.1");
var port = int.Parse(Arg("--port", "47989"));
var micPort = int.Parse(Arg("--mic-port", "48200"));
var output = Arg("--out", Path.GetTempPath());

var paired = new ConcurrentDictionary<string, bool>();
var streams = new ConcurrentDictionary<TcpClient, bool>();
using var http = new HttpClient { BaseAddress = new Uri(server) };
void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

var listener = new TcpListener(IPAddress.Parse(host), port);
listener.Start();
Log($"PC stand-in: Sunshine on {host}:{port}, station mic on UDP {micPort}, shop server {server}");
_ = Task.Run(() => new Station(new UdpClient(new IPEndPoint(IPAddress.Parse(host), micPort)), http, host, output, Log).RunAsync());
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        string? line;
        try { line = await reader.ReadLineAsync(); }
        catch (IOException) { return; }
        if (line is null) return; // a probe: the PC is up
        var words = line.Split(' ');
        switch (words[0])
        {
            case "PAIR":
                await writer.WriteLineAsync(await PairAsync(words.ElementAtOrDefault(1)));
                break;
            case "STREAM" when words.Length >= 3 && paired.ContainsKey(words[1]):
                Log($"stream started: app {words[2]}, settings {string.Join(' ', words.Skip(3))}");
                streams[client] = true;
                await writer.WriteLineAsync("OK");
                try { while (await reader.ReadLineAsync() is not null) { } }
                catch (IOException) { }
                streams.TryRemove(client, out _);
                Log("stream ended");
                break;
            case "STREAM":
                await writer.WriteLineAsync("FAIL not paired");
                break;
            case "QUIT":
                foreach (var running in streams.Keys) running.Close();
                Log($"quit: {streams.Count} stream(s) ended");
                await writer.WriteLineAsync("OK");
                break;
            default:
                await writer.WriteLineAsync("FAIL unknown command");
                break;
        }
    }
}

async Task<string> PairAsync(string? pin)
{
    Log($"pairing with PIN {pin}");
    for (var waited = 0; waited < 80 && pin is not null; waited++)
    {
        try
        {
            var asked = JsonDocument.Parse(await http.GetStringAsync($"/stub/pc?host={host}")).RootElement;
            if (asked.GetProperty("pin").GetString() == pin)
            {
                var cert = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                paired[cert] = true;
                Log($"paired for session {asked.GetProperty("session_id")}");
                return "OK " + cert;
            }
        }
        catch (HttpRequestException) { }
        await Task.Delay(250);
    }
    Log("pairing refused: the PIN was not submitted for this PC's session");
    return "FAIL";
}
