using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using EvlaRio.Core.Api;

namespace EvlaRio.ThunderbirdSetup
{
    internal static class Machine
    {
        public static string Device => Environment.MachineName;

        /// <summary>thunderbird.exe under either Program Files folder; null when absent.</summary>
        public static string ThunderbirdPath()
        {
            return new[] { "ProgramFiles", "ProgramFiles(x86)" }.Select(Environment.GetEnvironmentVariable)
                .Where(folder => !string.IsNullOrEmpty(folder))
                .Select(folder => Path.Combine(folder, "Mozilla Thunderbird", "thunderbird.exe"))
                .FirstOrDefault(File.Exists);
        }

        /// <summary>Downloads the newest German installer and runs it silently as administrator.</summary>
        public static async Task InstallThunderbirdAsync(IProgress<string> progress, CancellationToken ct)
        {
            string installer = Path.Combine(Path.GetTempPath(), "Thunderbird Setup.exe");
            progress.Report("Thunderbird wird von Mozilla geladen …");
            await DownloadAsync(Environment.GetEnvironmentVariable("THUNDERBIRD_DOWNLOAD")
                ?? "https://download.mozilla.org/?product=thunderbird-latest-ssl&os=win64&lang=de", name => installer, ct);
            progress.Report("Thunderbird wird installiert …");
            int code = await RunAsync(new ProcessStartInfo(installer, "/S") { Verb = "runas", UseShellExecute = true });
            Log("Thunderbird-Installation beendet mit " + code);
            if (code != 0 || ThunderbirdPath() == null)
                throw new InvalidOperationException("Thunderbird konnte nicht installiert werden (Code " + code + ").");
        }

        public static bool Running() => Process.GetProcessesByName("thunderbird").Length > 0;

        /// <summary>IMAP LOGIN; null on OK, else the server's answer or the connection's error.</summary>
        public static async Task<string> TestImapLoginAsync(SetupServer server, string address, string password, CancellationToken ct)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    await client.ConnectAsync(server.ImapHost, server.ImapPort);
                    Stream stream = client.GetStream();
                    if (server.ImapTls)
                    {
                        SslStream ssl = new SslStream(stream);
                        await ssl.AuthenticateAsClientAsync(server.ImapHost);
                        stream = ssl;
                    }
                    StreamReader reader = new StreamReader(stream);
                    StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                    await reader.ReadLineAsync();   // the greeting
                    await writer.WriteLineAsync("a1 LOGIN " + Quote(address) + " " + Quote(password));
                    string line;
                    do line = await reader.ReadLineAsync();
                    while (line != null && !line.StartsWith("a1 "));
                    return line == null ? "Der Mailserver hat die Verbindung getrennt." : line.StartsWith("a1 OK") ? null : line.Substring(3);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is AuthenticationException)
            {
                return ex.Message;
            }
        }

        private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>The default profile's folder; Thunderbird creates one when there is none.</summary>
        public static async Task<string> ProfileAsync(string exe, IProgress<string> progress, CancellationToken ct)
        {
            string profile = DefaultProfile();
            if (profile != null) return profile;
            progress.Report("Thunderbird-Profil wird angelegt …");
            await RunAsync(new ProcessStartInfo(exe, "-CreateProfile default") { UseShellExecute = false });
            return DefaultProfile() ?? throw new InvalidOperationException("Thunderbird hat kein Profil angelegt.");
        }

        /// <summary>From profiles.ini: the [Profile…] section with Default=1, else the first one.</summary>
        private static string DefaultProfile()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
            string ini = Path.Combine(root, "profiles.ini");
            if (!File.Exists(ini)) return null;
            var profiles = File.ReadAllText(ini).Split('[').Where(section => section.StartsWith("Profile")).Select(section => section.Split('\n')
                .Select(line => line.Trim().Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1])).ToList();
            var chosen = profiles.FirstOrDefault(p => p.TryGetValue("Default", out string d) && d == "1") ?? profiles.FirstOrDefault();
            if (chosen == null) return null;
            return chosen.TryGetValue("IsRelative", out string relative) && relative == "1" ? Path.Combine(root, chosen["Path"]) : chosen["Path"];
        }

        /// <summary>The server names the file by the add-on's id, as Thunderbird wants it.</summary>
        public static Task InstallAddonAsync(string server, string exe, string profile, IProgress<string> progress, CancellationToken ct)
        {
            progress.Report("Die Erweiterung wird installiert …");
            string folder = Directory.CreateDirectory(Path.Combine(profile, "extensions")).FullName;
            return DownloadAsync(server.TrimEnd('/') + "/api/setup/addon", name => Path.Combine(folder, name), ct);
        }

        public static string WriteSetupFile(string profile, string json)
        {
            string file = Path.Combine(profile, "thunderbird-setup.json");
            File.WriteAllText(file, json);
            return file;
        }

        public static void Start(string exe) => Process.Start(exe);

        /// <summary>True once the add-in has taken (removed) the file; false when the time runs out.</summary>
        public static async Task<bool> WaitTakenAsync(string file, TimeSpan timeout, CancellationToken ct)
        {
            for (Stopwatch watch = Stopwatch.StartNew(); File.Exists(file); await Task.Delay(500, ct))
                if (watch.Elapsed >= timeout) return false;
            return true;
        }

        public static void Log(string text)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "ThunderbirdSetup.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
        }

        private static async Task DownloadAsync(string url, Func<string, string> path, CancellationToken ct)
        {
            using (HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (HttpResponseMessage response = await http.GetAsync(url, ct))
            {
                response.EnsureSuccessStatusCode();
                File.WriteAllBytes(path(response.Content.Headers.ContentDisposition?.FileName?.Trim('"')), await response.Content.ReadAsByteArrayAsync());
            }
        }

        private static async Task<int> RunAsync(ProcessStartInfo info)
        {
            using (Process process = Process.Start(info))
            {
                await Task.Run(() => process.WaitForExit());
                return process.ExitCode;
            }
        }
    }
}
