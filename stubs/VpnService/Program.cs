// STAND-IN for the local VPN service that ServicePipeClient talks to: the same named pipe, one JSON
// request line and one JSON reply line per connection. "status" tells whether the tunnel is up, "up"
// checks the WireGuard config text the shop issued and brings the tunnel "up" (no real interface is
// made), "down" takes it down. A config it cannot read is refused with "invalid_config: ...".
//   dotnet run --project stubs/VpnService [-- PIPE_NAME]
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

var name = args.FirstOrDefault() ?? "DraveVel.Service";
var state = "down";
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
Console.WriteLine($"VPN service stand-in on pipe {name}");

// The next instance is made before the last one closes, so no client meets a closing pipe.
NamedPipeServerStream Listen() => new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
var next = Listen();
while (true)
{
    await using var pipe = next;
    await pipe.WaitForConnectionAsync();
    next = Listen();
    try
    {
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        var request = JsonDocument.Parse(await reader.ReadLineAsync() ?? "{}").RootElement;
        var command = request.TryGetProperty("command", out var c) ? c.GetString() : null;
        object reply;
        if (command == "up")
        {
            var problem = Check(request.TryGetProperty("config", out var config) ? config.GetString() ?? "" : "");
            if (problem is null) state = "up";
            reply = problem is null ? new { ok = true, state } : new { ok = false, error = "invalid_config: " + problem, state };
        }
        else
        {
            if (command == "down") state = "down";
            reply = command is "status" or "down" ? new { ok = true, state } : new { ok = false, error = "unknown_command", state };
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {command} -> {JsonSerializer.Serialize(reply, json)}");
        await writer.WriteLineAsync(JsonSerializer.Serialize(reply, json));
    }
    catch (Exception ex) when (ex is IOException or JsonException)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} bad request: {ex.Message}");
    }
}

// What a WireGuard config must hold for a tunnel: an [Interface] with its key and address, a [Peer]
// with its key, endpoint and allowed addresses.
static string? Check(string config)
{
    string? section = null;
    var keys = new HashSet<string>();
    foreach (var raw in config.Split('\n'))
    {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith('#')) continue;
        if (line.StartsWith('[')) { section = line; continue; }
        var eq = line.IndexOf('=');
        if (section is null || eq <= 0 || line[(eq + 1)..].Trim().Length == 0) return "unreadable line: " + line;
        keys.Add(section + line[..eq].Trim());
    }
    string[] needed = ["[Interface]PrivateKey", "[Interface]Address", "[Peer]PublicKey", "[Peer]Endpoint", "[Peer]AllowedIPs"];
    return needed.FirstOrDefault(k => !keys.Contains(k)) is { } missing ? "missing " + missing : null;
}
