/*
 * Holds the state behind the report window and carries out the send. That state is the Pro flag, a
 * capped note and a known account email, and Changed is raised on each real change so the window
 * can redraw. Everything that touches the machine or the network sits behind settable delegates:
 * email lookups, activation code, upload and local save. Send builds the JSON once through
 * SpywareReport and tries each distinct URL until one returns a ticket. It records whether any
 * server was reached and saves the JSON locally when nothing was accepted. For Pro users the email
 * is read in the constructor and can be looked up again through RefreshEmail.
 */
using Services.Definitions;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.AdvancedTools
{
    /// <summary>
    /// The state behind the spyware report window. The user writes a note, sends, and SaveLocally keeps the JSON
    /// when there is no connection or the upload failed.
    /// </summary>
    public sealed class ReportSendForm
    {
        /// <summary>Reads the account email; replaceable so a test can supply its own.</summary>
        public Func<string> AccountEmailGet { get; set; } = KnownAccountEmail;

        /// <summary>Delegates for everything that touches the machine or the network, so the logic
        /// can be driven from a test.</summary>
        public Func<string, string, string, string> Upload { get; set; } = SpywareReport.Upload;
        /// <summary>
        /// Null when reading the code throws; Send then uploads without the code header.
        /// </summary>
        public Func<string> ActivationCode { get; set; } = () => { try { return new SubscriptionUtils().getActivationCode(); } catch { return null; } };
        /// <summary>
        /// Used only when Urls is null or empty. The second default URL swaps a registration. host
        /// prefix for registration2.; if the constant has no such part, both entries are equal and
        /// Send's Distinct collapses them.
        /// </summary>
        public string Url { get; set; } = Constants.SPYWARE_REPORT_URL;
        /// <summary>Tried in order, so a report survives one server being down.</summary>
        public string[] Urls { get; set; } = new[] { Constants.SPYWARE_REPORT_URL, Constants.SPYWARE_REPORT_URL.Replace("://registration.", "://registration2.") };
        /// <summary>
        /// Returns null instead of throwing when the save fails, so Send always returns a Result.
        /// </summary>
        public Func<string, string> SaveLocally { get; set; } = json => { try { return SpywareReport.SaveLocally(json); } catch { return null; } };

        /// <summary>
        /// Looks the user's email up from the license server by activation code and machine id.
        /// Returns null if nothing can be found. Blocking; the caller must run this off the UI thread.
        /// </summary>
        public Func<string> LicenseEmailLookup { get; set; } = () =>
        {
            // Any failure, including a network error from the license server, reads as null.
            try
            {
                var code = new SubscriptionUtils().getActivationCode();
                // Without an activation code there is nothing to look up.
                if (string.IsNullOrWhiteSpace(code)) return null;
                // A missing license record for this code and machine gives null.
                return new ServerComputerList().Read(code, new SubscriptionUtils().MachineIdForLicenseServer())?.Email;
            }
            catch { return null; }
        };

        /// <summary>
        /// isPro sets the starting mode; a supplied accountEmailGet replaces the default
        /// KnownAccountEmail before the first read.
        /// </summary>
        public ReportSendForm(bool isPro, Func<string> accountEmailGet = null)
        {
            _isPro = isPro;
            // Overridable so the email lookup can be driven from a test.
            if (accountEmailGet != null) AccountEmailGet = accountEmailGet;
            // Asked once, here - only for a paying user, who is the one receiving an answer.
            // A free report has no email field at all, so there is nothing to look up for one.
            if (isPro) _known = Valid(SafeGet());
        }

        /// <summary>The account email, local state first, the stored Pro account second. Any failure
        /// - a locked file, a denied folder - reads as "not known"; it never keeps the form from opening.</summary>
        public static string KnownAccountEmail()
        {
            try
            {
                var local = AccountEmail.Get();
                // A valid locally stored email wins and is returned trimmed; otherwise the stored
                // Pro account for the current activation code is tried.
                if (SpywareReport.IsValidEmail(local)) return local.Trim();
                var account = ProAccountStore.Load(new SubscriptionUtils().getActivationCode());
                // When both sources are invalid the result is null, never an unvalidated address.
                return SpywareReport.IsValidEmail(account?.Email) ? account.Email.Trim() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Raised only after a real change; setting a property to its current value raises nothing.
        /// </summary>
        public event Action Changed;

        /// <summary>The user's note, capped at <see cref="NoteMax"/> characters.</summary>
        public const int NoteMax = 1000;
        private string _note;

        public string Note
        {
            get { return _note; }
            set
            {
                // Null becomes empty, so Note is never null after a set; before the first set it
                // is null.
                var v = value ?? "";
                // Text is cut, not rejected: 1200 characters become the first 1000.
                if (v.Length > NoteMax) v = v.Substring(0, NoteMax);
                // The comparison runs after truncation, so setting the same over-long text again
                // raises nothing.
                if (_note == v) return;
                _note = v;
                Changed?.Invoke();
            }
        }

        private string _known;      // Pro only; null = not found here, ask for it
        private bool _isPro;
        private bool _busy;

        public string KnownEmail => _known;
        public bool HasKnownEmail => _isPro;        // Pro is recognised locally, no server lookup needed
        /// <summary>Nothing asks for the email any more - Pro reports carry the registration email
        /// and free ones go out token-only.</summary>
        public bool ShowEmailField => false;
        /// <summary>
        /// Unlike LicenseChanged, this setter does not read the account email.
        /// </summary>
        public bool IsPro { get => _isPro; set { if (_isPro == value) return; _isPro = value; Changed?.Invoke(); } }
        private string _email;
        public string Email { get => _email; set { if (_email == value) return; _email = value; Changed?.Invoke(); } }
        /// <summary>
        /// Only Send toggles this flag, and each toggle raises Changed.
        /// </summary>
        public bool IsBusy { get => _busy; private set { if (_busy == value) return; _busy = value; Changed?.Invoke(); } }
        public bool ShowForm => _isPro;
        public bool ShowUpgrade => !_isPro;
        public bool EmailValid => SpywareReport.IsValidEmail(_email);
        /// <summary>
        /// Send refuses while busy, so a second send during an upload returns null.
        /// </summary>
        public bool CanSend => _isPro && !_busy;

        /// <summary>Called when the activation state changes (serial entered, trial started, subscription lapsed).
        /// Switches between the Pro form and the upgrade-only dialog without reopening the window.</summary>
        public void LicenseChanged(bool pro)
        {
            // The email is read only when switching to Pro with none known; a known email is never
            // replaced and is kept when the license lapses.
            if (pro && _known == null) _known = Valid(SafeGet());
            _isPro = pro;
            // Always raises Changed, even when nothing changed.
            Changed?.Invoke();
        }

        private string SafeGet()
        {
            // A missing or throwing reader reads as not known.
            try { return AccountEmailGet?.Invoke(); }
            catch { return null; }
        }

        /// <summary>Re-reads the account email - for when the email was written AFTER the window
        /// opened, which the one-shot constructor read would never see. Free users never reach
        /// here; a lookup is paid for every time, so it runs only while one may be missing.</summary>
        public void RefreshEmail()
        {
            // LicenseEmailLookup blocks, so the threading rule of that delegate applies to this
            // method.
            if (!_isPro || _known != null) return;
            string found = null;
            try { found = LicenseEmailLookup?.Invoke(); } catch { }
            // An invalid address is treated like none: nothing is stored and Changed is not
            // raised.
            found = Valid(found);
            if (found == null) return;
            _known = found;
            // Remembering it lets the next form on this machine know it without a lookup of its own.
            try { AccountEmailRemember?.Invoke(found); } catch { }
            Changed?.Invoke();
        }

        /// <summary>Saves a learned email locally. A delegate, so a test can observe it without
        /// writing into the real per-user config folder.</summary>
        public Action<string> AccountEmailRemember { get; set; } = AccountEmail.Remember;

        /// <summary>
        /// Valid addresses are trimmed and invalid ones give null, so _known is always either a
        /// usable email or null.
        /// </summary>
        private static string Valid(string e) => SpywareReport.IsValidEmail(e) ? e.Trim() : null;

        /// <summary>Builds the report but does not send it - used by Send and worth testing directly.</summary>
        public string BuildJson(IEnumerable<SystemItem> items)
            => SpywareReport.ToJson(SpywareReport.Build(items, null, null, string.IsNullOrWhiteSpace(_note) ? null : _note.Trim(), _isPro));

        /// <summary>
        /// Sends the report and, if that is not possible, keeps it on this computer so the user can send
        /// it themselves later or attach it by hand. Returns null when sending makes no sense - a free user.
        /// </summary>
        public Result Send(IEnumerable<SystemItem> items)
        {
            // Returns null for free users and while a send is running; nothing is saved in that
            // case.
            if (!CanSend) return null;
            // Busy is set before any work, and the finally clears it even if building the JSON
            // throws.
            IsBusy = true;
            try
            {
                string code = null;
                // A failing code read means sending without the header rather than aborting.
                try { code = ActivationCode?.Invoke(); } catch { }
                // The JSON is built once; the same text goes to each server and is what gets saved
                // on failure.
                var result = new Result { Json = BuildJson(items) };
                bool reachedServer = false;
                // Duplicate URLs are tried only once.
                foreach (var url in (Urls != null && Urls.Length > 0 ? Urls : new[] { Url }).Distinct())
                {
                    // A normal return from Upload means the server answered, even when the ticket
                    // is null.
                    try { result.TicketId = Upload(result.Json, url, code); reachedServer = true; }
                    catch (SpywareReport.NoConnectionException) { }
                    catch { reachedServer = true; }   // answered, but said no - the file below has it
                    // Stops at the first ticket, so later servers are tried only after a failure.
                    if (result.Sent) break;
                }
                // Tell the two situations apart, because the answer is different: no connection -
                // send it later, the file has everything; reached the server but it failed -
                // send the file, we need to know the server did not answer.
                result.NoConnection = !result.Sent && !reachedServer;
                // For example, if the first URL throws NoConnectionException and the second
                // returns null, reachedServer is true, NoConnection is false, and the JSON is
                // saved. SavedTo stays null if the save itself fails.
                if (!result.Sent) result.SavedTo = SaveLocally?.Invoke(result.Json);
                return result;
            }
            finally { IsBusy = false; }
        }

        /// <summary>What came back from a send, in one place so a test does not have to drive the network.</summary>
        public sealed class Result
        {
            public string TicketId { get; set; }
            public string Json { get; set; }
            public string SavedTo { get; set; }
            /// <summary>
            /// Any ticket text counts as sent, including the fallback ok from TicketFrom.
            /// </summary>
            public bool Sent => TicketId != null;

            /// <summary>True only when the machine could not reach the server at all. When this is false and
            /// <see cref="Sent"/> is false too, the server was reached but did not accept the report.</summary>
            public bool NoConnection { get; set; }
        }
    }
}
