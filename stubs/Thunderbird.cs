// Stand-in for Thunderbird with the company's add-in, and for its installer: /S installs it under %ProgramFiles%,
// -CreateProfile NAME makes a profile; a plain start opens a window and takes the setup files, as the add-in does.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Thunderbird
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
    private static readonly string Self = typeof(Thunderbird).Assembly.Location;

    private static void Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "/S")
        {
            string folder = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Mozilla Thunderbird")).FullName;
            File.Copy(Self, Path.Combine(folder, "thunderbird.exe"), true);
        }
        else if (args.Length == 2 && args[0] == "-CreateProfile")
        {
            string path = "Profiles/" + Path.GetRandomFileName().Remove(9) + args[1];
            Directory.CreateDirectory(Path.Combine(Root, path));
            File.WriteAllText(Path.Combine(Root, "profiles.ini"), "[Profile0]\nName=" + args[1] + "\nIsRelative=1\nPath=" + path + "\nDefault=1\n");
        }
        else if (args.Length == 0)
        {
            // Mono names a process after its runtime (mono-sgen): to be named thunderbird, run through a copy so named.
            string runtime = Path.Combine(Path.GetTempPath(), "thunderbird");
            if (!File.Exists(runtime)) File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime);
            Process.Start(new ProcessStartInfo(runtime, "\"" + Self + "\" -foreground") { UseShellExecute = false });
        }
        else
        {
            Label text = new Label { Dock = DockStyle.Fill, Text = "Läuft, bis dieses Fenster geschlossen wird." };
            Timer timer = new Timer { Interval = 1000, Enabled = true };
            timer.Tick += (s, e) => Array.ForEach(Directory.Exists(Root) ? Directory.GetFiles(Root, "thunderbird-setup.json", SearchOption.AllDirectories) : new string[0], file =>
            {
                foreach (Match account in Regex.Matches(File.ReadAllText(file), "\"address\": \"([^\"]*)\""))
                    text.Text += "\nKonto eingerichtet: " + account.Groups[1].Value;
                File.Delete(file);
            });
            Application.Run(new Form { Text = "Thunderbird (Stand-in)", Width = 480, Controls = { text } });
        }
    }
}
