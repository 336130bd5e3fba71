using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Core.Setup;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvlaRio.ThunderbirdSetup.Tests
{
    /// <summary>stubs/server.py, serving the Thunderbird stand-in as the installer.</summary>
    internal sealed class StubServer : IDisposable
    {
        private readonly Process _process;

        public StubServer(string mailboxes)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory, repo = bin;
            while (!File.Exists(repo + "/stubs/server.py")) repo = Path.GetDirectoryName(repo);
            _process = Process.Start(new ProcessStartInfo("python3", $"{repo}/stubs/server.py --code C1 --company Muster --installer {bin}/thunderbird.exe {mailboxes}")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            Address = _process.StandardOutput.ReadLine();
        }

        public string Address { get; }

        public async Task<SetupStart> StartAsync(string code = "C1")
        {
            using (ApiClient client = new ApiClient(Address, code, null, TimeSpan.FromSeconds(10)))
                return await client.SetupStartAsync(default);
        }

        public void Dispose() => _process.Kill();
    }

    public class JobTests
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Hidden).GetValue(owner);

        [Fact]
        public async Task StartFetchesTheCompanyAndRefusesAWrongCode()
        {
            using (StubServer stub = new StubServer("a@m.example b@m.example"))
            {
                SetupStart start = await stub.StartAsync();
                Assert.Equal("Muster", start.Company);
                Assert.Equal("a@m.example b@m.example", string.Join(" ", start.Mailboxes));
                Assert.Equal("Der Einrichtungslink ist ungültig oder abgelaufen.", (await Assert.ThrowsAsync<ApiException>(() => stub.StartAsync("C2"))).UserMessage);
            }
        }

        [Fact]
        public void SelectFormNeedsAMailboxAndKeepsTheAddinPick()
        {
            SetupStart start = new SetupStart { Mailboxes = { new SetupMailbox { Address = "a@m.example" }, new SetupMailbox { Address = "b@m.example" } } };
            using (SelectForm form = new SelectForm(start))
            {
                form.Show();
                Button ok = Field<Button>(form, "_ok");
                ok.PerformClick();
                Assert.Equal("Bitte mindestens ein Postfach auswählen.", Field<Label>(form, "_status").Text);

                LinkLabel all = form.Controls[0].Controls[1].Controls.OfType<LinkLabel>().Single();
                typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden).Invoke(all, new object[] { new LinkLabelLinkClickedEventArgs(all.Links[0]) });
                Application.DoEvents();
                Field<ComboBox>(form, "_addinMailbox").SelectedIndex = 1;
                Field<CheckedListBox>(form, "_list").SetItemChecked(0, false);
                Application.DoEvents();
                ok.PerformClick();
                Assert.Equal("b@m.example", form.Choice.Mailboxes.Single().Address);
                Assert.Equal("b@m.example", form.Choice.AddinMailbox);
            }
        }

        [Fact]
        public async Task RunFormInstallsThunderbirdSetsUpAndShowsTheResult()
        {
            string root = Path.GetTempFileName() + ".d";
            Environment.SetEnvironmentVariable("ProgramFiles", root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            using (StubServer stub = new StubServer("gut@m.example --locked zu@m.example"))
            {
                Environment.SetEnvironmentVariable("THUNDERBIRD_DOWNLOAD", stub.Address + "/download/thunderbird");
                SetupStart start = await stub.StartAsync();
                RunForm form = new RunForm(stub.Address, start, new SetupChoice { Mailboxes = start.Mailboxes, AddinMailbox = "gut@m.example" });
                string refused = null, status = null, rows = null;
                Timer timer = new Timer { Interval = 200, Enabled = true };
                timer.Tick += (s, e) =>
                {
                    if (refused == null) form.Close();   // while it runs
                    refused = refused ?? Field<Label>(form, "_status").Text;
                    if (!Field<Button>(form, "_close").Enabled) return;
                    timer.Stop();
                    status = Field<Label>(form, "_status").Text;
                    rows = string.Join(" ", Field<TableLayoutPanel>(form, "_rows").Controls.OfType<Label>().Select(l => l.Text));
                    form.Close();
                };
                Application.Run(form);
                foreach (Process thunderbird in Process.GetProcessesByName("thunderbird")) thunderbird.Kill();

                Assert.Equal("Bitte warten, bis die Einrichtung fertig ist.", refused);
                Assert.NotNull(Machine.ThunderbirdPath());
                Assert.StartsWith("Fertig.", status);
                Assert.Contains("Anmeldung für zu@m.example abgelehnt", status);
                Assert.Equal("✓ gut@m.example • zu@m.example", rows);
            }
        }
    }

    public class RuleTests
    {
        [Fact]
        public void TheSetupFileTakesTheAccountsServerOverTheSharedOne()
        {
            SetupAccount[] accounts = { new SetupAccount { Server = new SetupServer { ImapHost = "imap2" } }, new SetupAccount() };
            JObject file = JObject.Parse(ThunderbirdProfile.SetupJson("https://setup", true, new SetupServer { ImapHost = "imap" }, accounts, null));
            Assert.Equal("imap2", (string)file["accounts"][0]["server"]["imapHost"]);
            Assert.Equal("imap", (string)file["accounts"][1]["server"]["imapHost"]);
        }

        [Fact]
        public async Task ARefusedImapLoginGivesTheServersAnswer()
        {
            using (StubServer stub = new StubServer("--locked zu@m.example"))
            {
                SetupServer server = (await stub.StartAsync()).Server;
                Assert.Equal("NO [AUTHENTICATIONFAILED] Das Postfach ist gesperrt.", await Machine.TestImapLoginAsync(server, "zu@m.example", "x", default));
            }
        }

        [Fact]
        public async Task ASetupFileNotTakenInTimeGivesFalse()
        {
            Assert.False(await Machine.WaitTakenAsync(Path.GetTempFileName(), TimeSpan.FromSeconds(1), default));
        }
    }
}
