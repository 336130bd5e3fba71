/*
 * Two Windows Forms dialogs drive a Thunderbird setup for a company's mailboxes. SelectForm lists
 * the mailboxes from a SetupStart, lets the person check some of them and pick the one the add-in
 * signs in with, and exposes the result as a SetupChoice once it closes with OK. RunForm then
 * takes the server, that SetupStart and the choice, and starts RunAsync when it is first shown.
 * RunAsync installs Thunderbird if needed, waits for Thunderbird to exit, creates the accounts
 * through the API, tests each IMAP login, prepares the profile and add-on, writes a setup file,
 * starts Thunderbird and finally lists every mailbox with a button to copy its password. Status
 * text from every step goes through Say, and a running flag keeps the person from closing the
 * window until the run has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Outlook;

namespace EvlaRio.ThunderbirdSetup
{
    /// <summary>The choices from the dialog: which mailboxes, whether Mozilla Thunderbird is installed first.</summary>
    internal sealed class SetupChoice
    {
        /// <summary>
        /// The mailboxes that were checked, in list order; Finish replaces this list and never
        /// leaves it empty.
        /// </summary>
        public List<SetupMailbox> Mailboxes = new List<SetupMailbox>();
        public bool MakeDefault;
        /// <summary>
        /// The address of the mailbox the add-in signs in with. Finish takes it from the combo box,
        /// or from the first checked mailbox when nothing is selected there.
        /// </summary>
        public string AddinMailbox;
        /// <summary>
        /// Reflects whether no Thunderbird path was found when the dialog was built.
        /// </summary>
        public bool InstallThunderbird;
    }

    /// <summary>Lets the person choose which mailboxes of their company shall appear in Thunderbird on this PC.</summary>
    internal sealed class SelectForm : Form
    {
        private const int FieldWidth = 420;

        /// <summary>
        /// Holds the SetupMailbox objects themselves, so the checked items can be cast back to them
        /// in Checked.
        /// </summary>
        private readonly CheckedListBox _list = new CheckedListBox
        {
            Width = FieldWidth, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle
        };
        private readonly CheckBox _default = new CheckBox
        {
            Text = "Erstes Postfach als Standardkonto in Thunderbird verwenden",
            AutoSize = true, Checked = true, Margin = new Padding(0, 0, 0, 12)
        };
        private readonly ComboBox _addinMailbox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 300
        };
        /// <summary>
        /// The labelled wrapper around the add-in combo box; FillAddinMailboxes disables it while
        /// no mailbox is checked.
        /// </summary>
        private readonly Control _addinField;
        /// <summary>
        /// Read once in the constructor, so it does not change if Thunderbird is installed while
        /// the dialog is open.
        /// </summary>
        private readonly bool _missing;
        private readonly Label _status = Look.Status(FieldWidth);
        private readonly Button _ok = Look.Primary("Fertigstellen");

        public SelectForm(SetupStart start)
        {
            Look.Dialog(this, "Thunderbird-Einrichtung", Icons.People(32));
            Text = "GALVAVO Thunderbird-Einrichtung";
            ShowInTaskbar = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;

            foreach (SetupMailbox mailbox in start.Mailboxes)
                _list.Items.Add(mailbox, false);
            // Each row gets 22 pixels plus 6, clamped to 80–280. For example, 3 mailboxes give 72,
            // which is raised to 80, and 20 mailboxes give 446, which is cut to 280 and scrolls.
            _list.Height = Math.Min(280, Math.Max(80, start.Mailboxes.Count * 22 + 6));
            // ItemCheck fires before the checked state changes. Posting FillAddinMailboxes with
            // BeginInvoke makes it run afterwards, so Checked already sees the new state.
            _list.ItemCheck += (s, e) => BeginInvoke(new Action(FillAddinMailboxes));

            LinkLabel all = new LinkLabel
            {
                Text = "Alle auswählen", AutoSize = true, LinkColor = Look.Brand, Margin = new Padding(0, 4, 0, 12)
            };
            all.LinkClicked += (s, e) =>
            {
                // If any item is unchecked, the link checks all of them; only when all are checked
                // does it clear them. The link text then names the next action.
                bool on = _list.CheckedItems.Count < _list.Items.Count;
                for (int i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, on);
                all.Text = on ? "Keine auswählen" : "Alle auswählen";
            };

            _addinField = Look.Field("Erweiterung EvlaRio anmelden mit", _addinMailbox,
                "Mit diesem Postfach meldet sich EvlaRio an (Phishing-Warnung, Später senden, Vertraulich, Wiedervorlage, Firmen-Cloud).");

            // A null path means no Thunderbird installation was found.
            _missing = Machine.ThunderbirdPath() == null;
            List<Control> items = new List<Control>();
            if (_missing)
                items.Add(Look.Note("Auf diesem PC ist Thunderbird nicht installiert. Die neueste Version wird vorher von Mozilla geladen und installiert; dafür fragt Windows nach Administratorrechten.", FieldWidth, Look.Ink, new Padding(0, 0, 0, 12)));

            Button cancel = Look.Plain("Abbrechen");
            // Cancel closes the dialog with DialogResult.Cancel without going through Finish, so
            // Choice stays null.
            cancel.DialogResult = DialogResult.Cancel;
            _ok.Click += (s, e) => Finish();
            AcceptButton = _ok;
            CancelButton = cancel;

            items.AddRange(new Control[]
            {
                Look.Field("Postfächer", _list),
                all,
                _default,
                _addinField,
                _status
            });

            Look.Compose(this, Look.Header("Postfächer von " + start.Company,
                "Wählen Sie die Postfächer, die in Thunderbird auf diesem PC erscheinen sollen. Jedes bekommt ein eigenes Kennwort für diesen PC; die Inhaber erhalten dazu eine Nachricht. Outlook auf diesem PC bleibt unverändert.",
                Icons.People(32), FieldWidth), Look.Body(items.ToArray()), Look.Footer(null, _ok, cancel));

            // With nothing checked yet, this leaves the combo box empty and the add-in field
            // disabled.
            FillAddinMailboxes();
        }

        /// <summary>
        /// Set only by a successful Finish; callers should read it only after the dialog returned
        /// OK.
        /// </summary>
        public SetupChoice Choice { get; private set; }

        private List<SetupMailbox> Checked()
        {
            return _list.CheckedItems.Cast<SetupMailbox>().ToList();
        }

        /// <summary>The add-in can only sign in with a mailbox that will be set up.</summary>
        private void FillAddinMailboxes()
        {
            // The previous selection is remembered by address so that rebuilding the items keeps
            // it. If a@x was selected and b@y is checked as well, a@x stays selected.
            string current = (_addinMailbox.SelectedItem as SetupMailbox)?.Address;
            List<SetupMailbox> chosen = Checked();
            _addinMailbox.Items.Clear();
            foreach (SetupMailbox m in chosen) _addinMailbox.Items.Add(m);
            int i = chosen.FindIndex(m => m.Address == current);
            // If the previous mailbox was unchecked, the first checked one is selected instead.
            // With none checked, the list stays empty and nothing is selected.
            if (chosen.Count > 0) _addinMailbox.SelectedIndex = i >= 0 ? i : 0;
            _addinField.Enabled = chosen.Count > 0;
        }

        private void Finish()
        {
            List<SetupMailbox> chosen = Checked();
            if (chosen.Count == 0)
            {
                Look.Say(_status, "Bitte mindestens ein Postfach auswählen.", true);
                return;
            }
            // Only reached with at least one mailbox checked, so chosen[0] below always exists.
            Choice = new SetupChoice
            {
                Mailboxes = chosen,
                MakeDefault = _default.Checked,
                AddinMailbox = (_addinMailbox.SelectedItem as SetupMailbox ?? chosen[0]).Address,
                InstallThunderbird = _missing
            };
            // Setting DialogResult on a modal form ends ShowDialog with OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Sets up the chosen mailboxes and shows the result; runs after the dialog above.</summary>
    internal sealed class RunForm : Form
    {
        private const int FieldWidth = 440;

        private readonly string _server;
        private readonly SetupStart _start;
        private readonly SetupChoice _choice;
        /// <summary>
        /// Shows the progress messages while running, then errors or the final summary.
        /// </summary>
        private readonly Label _status = Look.Note(string.Empty, FieldWidth, Look.Ink, new Padding(0, 0, 0, 12));
        private readonly ProgressBar _bar = new ProgressBar
        {
            Width = FieldWidth, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Margin = new Padding(0, 0, 0, 12)
        };
        private readonly TableLayoutPanel _rows = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 12)
        };
        private readonly Button _close = Look.Primary("Schließen");
        /// <summary>
        /// Its token is passed to every awaited step in RunAsync; a cancellation ends the run in
        /// the OperationCanceledException branch.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// True from construction until the finally block of RunAsync; while set, the user cannot
        /// close the window.
        /// </summary>
        private bool _running = true;

        public RunForm(string server, SetupStart start, SetupChoice choice)
        {
            _server = server;
            _start = start;
            _choice = choice;
            Look.Dialog(this, "Thunderbird-Einrichtung", Icons.Sync(32));
            Text = "GALVAVO Thunderbird-Einrichtung";
            ShowInTaskbar = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            // A fixed 300-pixel address column, followed by an auto-sized column for the copy
            // buttons.
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Enabled only in the finally block of RunAsync, after the run has ended either way.
            _close.Enabled = false;
            _close.Click += (s, e) => Close();
            FormClosing += (s, e) =>
            {
                // Only closing by the user is blocked; other close reasons, such as Windows
                // shutting down, still go through.
                if (_running && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;   // cancelling mid-setup would leave a half-made profile behind
                    Look.Say(_status, "Bitte warten, bis die Einrichtung fertig ist.", true);
                }
            };

            Look.Compose(this, Look.Header("Thunderbird wird eingerichtet",
                choice.Mailboxes.Count + (choice.Mailboxes.Count == 1 ? " Postfach" : " Postfächer") + " von " + start.Company + " mit Kalender, Kontakten und der Erweiterung EvlaRio.",
                Icons.Sync(32), FieldWidth), Look.Body(_bar, _status, _rows), Look.Footer(null, _close));

            // Starting on Shown lets the window appear before the long work begins; exceptions are
            // caught inside RunAsync.
            Shown += async (s, e) => await RunAsync();
        }

        /// <summary>
        /// May be called from a thread other than the UI thread. It then reposts itself through
        /// BeginInvoke, and it does nothing once the form is disposed.
        /// </summary>
        private void Say(string text)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Say(text)));
                return;
            }
            Look.Say(_status, text, false);
        }

        private async Task RunAsync()
        {
            // Progress captures the UI synchronization context when it is created here, so reports
            // from the Machine helpers reach Say on the UI thread.
            Progress<string> progress = new Progress<string>(Say);
            CancellationToken ct = _cancel.Token;
            try
            {
                // The path is read again after the install so that the new executable is used.
                string exe = Machine.ThunderbirdPath();
                if (exe == null)
                {
                    await Machine.InstallThunderbirdAsync(progress, ct);
                    exe = Machine.ThunderbirdPath();
                }

                // Thunderbird has the profile locked; its profile must not be changed from outside while it runs
                while (Machine.Running())
                {
                    Say("Bitte Thunderbird schließen. Die Einrichtung geht danach von selbst weiter.");
                    // Polls once a second for as long as Thunderbird is running; a cancellation
                    // makes the delay throw and ends the run.
                    await Task.Delay(1000, ct);
                }

                Say("Zugänge für die Postfächer werden angelegt …");
                SetupAccounts created;
                // The client gets a 90-second timeout and is disposed as soon as the accounts are
                // returned.
                using (ApiClient client = new ApiClient(_server, _start.Token, null, TimeSpan.FromSeconds(90)))
                    created = await client.SetupAccountsAsync(_choice.Mailboxes.Select(m => m.Address), Machine.Device, ct);
                List<SetupAccount> accounts = created.Accounts;
                // A server from the response takes precedence over the one from the start data.
                SetupServer server = created.Server ?? _start.Server;

                // Every login is tried before Thunderbird is set up. Right after the accounts were created the
                // server still needs a short moment for a mailbox that was opened for the first time.
                Dictionary<string, string> rejected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (SetupAccount account in accounts)
                {
                    Say("Anmeldung von " + account.Address + " wird geprüft …");
                    string error = null;
                    // Up to three attempts with 5 seconds between them, so a failing login waits
                    // 10 seconds in all besides the login calls themselves. A null error means
                    // success.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        if (attempt > 0) await Task.Delay(5000, ct);
                        error = await Machine.TestImapLoginAsync(account.Server ?? server, account.Address, account.Password, ct);
                        if (error == null) break;
                    }
                    Machine.Log("IMAP-Anmeldung " + account.Address + ": " + (error ?? "OK"));
                    // Failed logins do not stop the setup; they are collected case-insensitively
                    // and named on the end screen.
                    if (error != null) rejected[account.Address] = error;
                }

                string profile = await Machine.ProfileAsync(exe, progress, ct);
                await Machine.InstallAddonAsync(_server, exe, profile, progress, ct);   // before the profile opens, so it loads at once

                // the mailbox the add-in signs in with
                SetupAccount signer = accounts.FirstOrDefault(a => a.Address == _choice.AddinMailbox) ?? accounts[0];
                string addinNote = null;
                // Without an add-in token, the add-in is still installed, but the end screen tells
                // the person to sign in by hand.
                if (signer.Addin == null || string.IsNullOrEmpty(signer.Addin.Token))
                    addinNote = "Die Erweiterung EvlaRio ist installiert, aber noch nicht angemeldet (" + (signer.AddinError ?? "kein Schlüssel vom Server") + "). Melden Sie sich in Thunderbird unter Add-ons → EvlaRio → Einstellungen an.";

                // The returned file path is what WaitTakenAsync watches to learn whether
                // Thunderbird has taken over the setup.
                string file = Machine.WriteSetupFile(profile, Core.Setup.ThunderbirdProfile.SetupJson(
                    _server, _choice.MakeDefault, server, accounts, signer.Addin));

                Say("Thunderbird wird gestartet und richtet die Postfächer ein …");
                Machine.Start(exe);
                // Waits up to three minutes; false means the file was not taken within that time.
                bool taken = await Machine.WaitTakenAsync(file, TimeSpan.FromMinutes(3), ct);
                Machine.Log("Einrichtungsdatei übernommen: " + taken);
                // When taken, a short extra pause comes before the end screen is shown.
                if (taken) await Task.Delay(5000, ct);

                ShowResult(accounts, taken, rejected, addinNote);
            }
            catch (OperationCanceledException)
            {
                // The run continues on the UI thread after each await, so the status label is set
                // directly here.
                Look.Say(_status, "Abgebrochen.", true);
            }
            catch (ApiException ex)
            {
                // API failures show their prepared user message instead of the exception text.
                Look.Say(_status, ex.UserMessage, true);
            }
            catch (Exception ex)
            {
                // Any other failure is logged in full, with its stack, while only its message is
                // shown.
                Machine.Log("Fehler: " + ex);
                Look.Say(_status, ex.Message, true);
            }
            finally
            {
                // Clears the flag so the window can be closed, and swaps the progress bar for an
                // enabled close button that Enter triggers.
                _running = false;
                if (!IsDisposed)
                {
                    _bar.Visible = false;
                    _close.Enabled = true;
                    AcceptButton = _close;
                }
            }
        }

        /// <summary>The end screen: every mailbox with its password and a way to copy it.</summary>
        private void ShowResult(IList<SetupAccount> accounts, bool taken, IDictionary<string, string> rejected, string addinNote)
        {
            // The wording depends on whether Thunderbird took the setup file within the wait.
            string text = taken
                ? "Fertig. Thunderbird ist geöffnet und richtet die Postfächer mit Kalender und Kontakten ein; die Ordner erscheinen nach dem ersten Abgleich. Fragt Thunderbird doch nach einem Kennwort, kopieren Sie es hier und setzen Sie „Kennwort speichern“."
                : "Thunderbird ist geöffnet, hat die Einrichtung aber noch nicht übernommen. Lassen Sie Thunderbird offen; die Erweiterung EvlaRio holt sie innerhalb einer Minute nach. Fragt Thunderbird nach einem Kennwort, kopieren Sie es hier.";
            // The addresses whose IMAP login failed on every attempt are listed together,
            // separated by commas.
            if (rejected.Count > 0)
                text += "\n\nDer Mailserver hat die Anmeldung für " + string.Join(", ", rejected.Keys) + " abgelehnt. Bitte wenden Sie sich an den Support.";
            if (addinNote != null)
                text += "\n\n" + addinNote;
            Machine.Log(text);
            Look.Say(_status, text, false);

            foreach (SetupAccount account in accounts)
            {
                // A check mark only when the file was taken and the login succeeded; otherwise a
                // plain bullet.
                _rows.Controls.Add(new Label
                {
                    Text = (taken && !rejected.ContainsKey(account.Address) ? "✓ " : "• ") + account.Address,
                    AutoSize = true, Margin = new Padding(0, 6, 8, 6), ForeColor = Look.Ink
                });
                Button copy = Look.Plain("Kennwort kopieren");
                // Each handler captures its own account, because the foreach variable is new for
                // every iteration.
                copy.Click += (s, e) =>
                {
                    // Setting the clipboard can throw, for example while another process holds it
                    // open; the button text then reports the failure.
                    try { Clipboard.SetText(account.Password); copy.Text = "Kopiert"; }
                    catch (Exception) { copy.Text = "Nicht möglich"; }
                };
                _rows.Controls.Add(copy);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The token source belongs to this form and is released together with it.
            if (disposing) _cancel.Dispose();
            base.Dispose(disposing);
        }
    }
}
