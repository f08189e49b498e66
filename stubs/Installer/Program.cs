// STAND-IN for the app's installer, served by the shop server stand-in as the update download. It
// installs nothing: it records the arguments it was started with, one line per run, in
// dravevel-installer.log in the temp folder, and exits.
using System.IO;

File.AppendAllText(Path.Combine(Path.GetTempPath(), "dravevel-installer.log"),
    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {string.Join(" ", args)}{Environment.NewLine}");
