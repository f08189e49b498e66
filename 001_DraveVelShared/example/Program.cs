// Example of the library's station-side calls: plans a launch from a Launch Target and, given a game
// path, shows the CitizenFX.ini that FiveM would get.
//   dotnet run --project 001_DraveVelShared/example -- "<launch target>" ["<game path>"]
// Launch Targets are written as on the shop's Windows PCs; a `*` version folder is looked up on this
// disk with `\` read as the local separator.
using DraveVel.Shared;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: LaunchPlanExample <launch target> [<game path>]");
    return 1;
}

static string Local(string path) => path.Replace('\\', Path.DirectorySeparatorChar);

var plan = GameLaunch.Plan(args[0], null, null, Environment.ExpandEnvironmentVariables,
    path => Local(GameLaunch.ResolveVersionFolder(path,
        parent => Directory.Exists(Local(parent))
            ? new DirectoryInfo(Local(parent)).GetDirectories().Select(d => (d.FullName, d.LastWriteTimeUtc))
            : [],
        candidate => File.Exists(Local(candidate)))));

Console.WriteLine($"scheme:      {GameLaunch.UriScheme(args[0]) ?? "(a path)"}");
Console.WriteLine($"file:        {plan.FileName}");
Console.WriteLine($"arguments:   {plan.Arguments ?? "(none)"}");
Console.WriteLine($"working dir: {plan.WorkingDirectory ?? "(none)"}");
Console.WriteLine($"is uri:      {plan.IsUri}");

if (args.Length == 2)
{
    var gamePath = args[1];
    if (!FiveMConfig.IsValidGamePath(gamePath))
    {
        Console.Error.WriteLine($"refused game path: {gamePath}");
        return 2;
    }
    var ini = FiveMConfig.IniPath(plan, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    var text = File.Exists(ini) ? File.ReadAllText(ini) : "";
    Console.WriteLine($"ini path:    {ini}");
    Console.Write(FiveMConfig.WithGamePath(text, gamePath));
}
return 0;
