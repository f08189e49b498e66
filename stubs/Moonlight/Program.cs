// STAND-IN for Moonlight, the streaming client MoonlightLauncher runs, speaking to the PC stand-in
// on the host's Sunshine port (47989):
//   pair HOST --pin PIN     asks the PC to pair; once the PIN is accepted writes
//                           "Moonlight Game Streaming Project/Moonlight.ini" beside itself with a
//                           srvcert line and waits to be closed; exits 1 on a refused PIN
//   stream HOST APP args..  streams until closed or until the PC ends it (quit); tells the PC the
//                           settings it got
//   quit HOST               ends the stream on the PC
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

const int SunshinePort = 47989;
var dir = AppDomain.CurrentDomain.BaseDirectory;
var ini = Path.Combine(dir, "Moonlight Game Streaming Project", "Moonlight.ini");

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Moonlight pair HOST --pin PIN | stream HOST APP [options] | quit HOST");
    return 2;
}

using var client = new TcpClient();
try
{
    client.Connect(args[1], SunshinePort);
}
catch (SocketException ex)
{
    Console.Error.WriteLine($"cannot reach {args[1]}: {ex.Message}");
    return 1;
}
var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };

switch (args[0])
{
    case "pair" when args.Length == 4 && args[2] == "--pin":
        writer.WriteLine("PAIR " + args[3]);
        var answer = reader.ReadLine() ?? "FAIL";
        if (!answer.StartsWith("OK ")) return 1;
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllText(ini, $"[hosts]\r\n1\\hostname={args[1]}\r\n1\\srvcert=@ByteArray({answer.Substring(3)})\r\n");
        Console.WriteLine("paired; close to continue");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    case "stream" when args.Length >= 3:
        var cert = File.Exists(ini)
            ? Regex.Match(File.ReadAllText(ini), @"srvcert=@ByteArray\(([^)]*)\)").Groups[1].Value
            : "";
        writer.WriteLine($"STREAM {(cert == "" ? "-" : cert)} {string.Join(" ", args.Skip(2))}");
        if (reader.ReadLine() != "OK") return 1;
        try { while (reader.ReadLine() is not null) { } }
        catch (IOException) { }
        return 0;
    case "quit":
        writer.WriteLine("QUIT");
        return reader.ReadLine() == "OK" ? 0 : 1;
    default:
        Console.Error.WriteLine("unknown command " + args[0]);
        return 2;
}
