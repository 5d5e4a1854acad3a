/*
 * Runs the whole program through ProgramRun with a JSON config that turns off OS lockdowns and
 * adds each test's feature flags. Before the program starts, Start invokes AdminPasswords.HandOn
 * inside the program's own load context, so every admin action unlocks with its own name as the
 * password. The tests send key chords, find Eto forms and controls by type name, and set and click
 * them on the UI thread. They answer prompts and then check written files, served HTTP content,
 * the log and whether the program ended. Program types come from a separate load context, so they
 * are reached by type-name strings, reflection and dynamic.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// Import (Alt+I) and extract from the program's start, behind the admin unlock (Ctrl+Q): the
    /// test hands the program its own admin password table, where each action's password is its
    /// name ("UnLock", "Extract"), and goes on through the program's forms and workflows.
    /// </summary>
    [Collection(MainThreadCollection.Name)]
    public class ImportExtractTests
    {
        /// <summary>
        /// A type name looked up through run.Type in the program's load context, used to set a
        /// static property there.
        /// </summary>
        private const string ReplayApp = "SelmeNex.Domain.Services.Application.Remote.ReplayApp";
        /// <summary>
        /// Modifier bits sent with run.Key alongside a key code: Control is 262144 and Alt is
        /// 524288.
        /// </summary>
        private const ulong Control = 1 << 18, Alt = 1 << 19;

        [Fact]
        public async Task alt_i_refuses_an_empty_path_an_unreadable_device_record_and_no_zip_then_imports_a_zip_whose_files_are_served_and_restarts()
        {
            // The archive holds one entry, testplayer2/imported.txt, which the test later fetches
            // from the local server once the import is done.
            var zip = Path.Combine(Path.GetTempPath(), "selmenex-import-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("testplayer2/imported.txt").Open()))
                writer.Write("from the imported package");
            // Incremented with Interlocked, since the override may be called from a thread other
            // than the test's.
            var restarts = 0;

            using (var run = Start("\"FEATURE_EnableImportProfile\": true", r =>
                r.Type(ReplayApp).GetProperty("OnRestartAppOverride").SetValue(null, (Action<bool>)(reset => Interlocked.Increment(ref restarts)))))
            {
                Admin(run, "UnLock");
                // Resolves the program's workflow from its container and polls IsUnlocked through
                // dynamic.
                Assert.True(SpinWait.SpinUntil(() => (bool)Resolve(run, "SelmeNex.App.App.Browser.BrowserFormWorkflow").IsUnlocked, ProgramRun.Timeout), "not unlocked");
                run.Key(34, Alt);
                var import = run.Form("EtoImportForm");
                // The "…" button must open a file dialog, not a message box; the file is set, the
                // dialog answered Ok, then Import is clicked.
                void Pick(string file)
                {
                    Click(run, import, "…");
                    var open = run.Prompt();
                    Assert.True(open.Dialog != null, "a message box showed instead of the file dialog: " + (string)open.Text);
                    open.Dialog.FileName = file;
                    run.Answer(open, "Ok");
                    Click(run, import, (string)run.Consts.ImportBtnTitle);
                }
                // Expects a message starting with text, dismisses it, then waits for the import
                // button to come back with the form still showing.
                void Refused(string text)
                {
                    var refused = run.Prompt();
                    Assert.StartsWith(text, (string)refused.Text);
                    run.Answer(refused, "Ok");
                    Assert.True(SpinWait.SpinUntil(() => Find(import, "Button", (string)run.Consts.ImportBtnTitle) != null, ProgramRun.Timeout), "the form did not come back after refusing: " + text);
                    Assert.True(import.Visible, "the import form closed after refusing: " + text);
                }

                // An empty path, an unreadable device record and a file that is no zip are each
                // refused with their message; the form stays and nothing restarts.
                Click(run, import, (string)run.Consts.ImportBtnTitle);
                Refused((string)run.Consts.MsgText_ImportPathIsNotSet);
                // A device record of "{}" is refused as unreadable; it is deleted after that check
                // so the next pick gets past it.
                var record = Path.Combine(run.UserDir, "web", "__deviceRecord.json");
                File.WriteAllText(record, "{}");
                Pick(zip);
                Refused("Unable to read Replay Record file");
                File.Delete(record);
                // A text file with the same base name is refused with a message starting "Profile
                // '".
                var notZip = Path.ChangeExtension(zip, ".txt");
                File.WriteAllText(notZip, "no zip");
                Pick(notZip);
                Refused("Profile '");

                Pick(zip);
                // The success prompt shows while restarts is still 0 and the imported file is
                // already served; the restart comes only after Ok.
                var done = run.Prompt();
                Assert.Equal($"Import of '{zip}' successful", (string)done.Text);
                using (var http = new HttpClient())
                    Assert.Equal("from the imported package", await http.GetStringAsync("http://localhost:8886/testplayer2/imported.txt"));
                Assert.Equal(0, restarts);
                run.Answer(done, "Ok");
                Assert.True(SpinWait.SpinUntil(() => restarts == 1, ProgramRun.Timeout), "no restart was asked for");
            }
        }

        [Fact]
        public void extract_refuses_a_short_token_retries_after_a_token_mismatch_then_writes_the_pages_answer_to_a_dat_file_and_exits_as_save()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selmenex-extract-" + Guid.NewGuid().ToString("N"))).FullName;

            using (var run = Start("\"FEATURE_EnableExportStudentResponse\": true"))
            {
                Admin(run, "Extract");
                var extract = run.Form("EtoExtractStudentResponseForm");
                // "SHORT-TOKEN" is 11 characters, not the 16 the form needs.
                run.OnUi(() => Find(extract, "TextBox").Text = "SHORT-TOKEN");
                ChooseFolderAndAgree(run, extract, folder);

                // A token that is not 16 characters long is refused with its message.
                Click(run, extract, (string)run.Consts.ExtractBtnTitle);
                Assert.True(SpinWait.SpinUntil(() => Find(extract, "Label", (string)run.Consts.MsgText_SessionToken_NotLength) != null, ProgramRun.Timeout), "the short token was not refused");

                // "ABCDEFGHIJKLMNOP" is 16 characters.
                run.OnUi(() => Find(extract, "TextBox").Text = "ABCDEFGHIJKLMNOP");
                string script = null;
                // Takes a single-quoted let value out of the page script; if no match is found,
                // Groups[1].Value is an empty string.
                string Value(string name) => Regex.Match(script, "let " + name + " = '([^']*)'").Groups[1].Value;
                void Answer(string data)
                {
                    Click(run, extract, (string)run.Consts.ExtractBtnTitle);
                    var earlier = script;
                    // Waits for a script that differs from the last one, so the retry's own script
                    // is used and not the first attempt's.
                    script = run.WaitForScript(s => s.Contains("ExtractData.sendToExtractor") && s != earlier, "the extract script did not run in the page");
                    // The reply carries back the script's own exportId, deviceName and timestamp
                    // with the data given.
                    var answer = new { exportId = Value("exportId"), data, deviceName = Value("deviceName"), timestamp = Value("timestamp") };
                    run.Call("ExtractData.sendToExtractor", JsonConvert.SerializeObject(answer));
                }

                // The page's first answer says the token does not match; the extract is tried again.
                Answer("{\"tokenNotMatch\":true}");
                Assert.True(SpinWait.SpinUntil(() => Find(extract, "Label", (string)run.Consts.MsgText_TokenNotMatch) != null, ProgramRun.Timeout), "the token mismatch was not shown");
                Answer("{\"responses\":[\"B\"]}");

                // The file is named from the second script's values: a deviceName of lab3 and a
                // timestamp of 42 would give lab3_42.dat.
                var dat = Path.Combine(folder, Value("deviceName") + "_" + Value("timestamp") + ".dat");
                Assert.True(SpinWait.SpinUntil(() => File.Exists(dat), ProgramRun.Timeout), "no .dat file");
                // The data string is written exactly as the page sent it.
                Assert.Equal("{\"responses\":[\"B\"]}", File.ReadAllText(dat));
                run.WaitForLog("Safe Exiting");
                Assert.True(SpinWait.SpinUntil(() => run.Ended, ProgramRun.Timeout), "the program did not end");
            }
        }

        [Fact]
        public void extract_opened_on_the_index_page_waits_for_the_agreement_and_a_file_not_written_does_not_exit()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selmenex-extract-" + Guid.NewGuid().ToString("N"))).FullName;

            using (var run = Start("\"FEATURE_EnableExportStudentResponse\": true"))
            {
                // Splitting on the text gives more than two parts only when it occurs at least
                // twice, so the start page has been navigated to twice.
                Assert.True(SpinWait.SpinUntil(() => run.Log.Split("WKNavigated to: " + ProgramRun.StartPage).Length > 2, ProgramRun.Timeout));
                // NSUrl is built from the program's own Foundation type, since the web view takes
                // that context's type.
                run.WebView.ClickLink((dynamic)Activator.CreateInstance(run.Type("Foundation.NSUrl"), "http://localhost:8886/index.html"), false);
                run.WaitForPage("http://localhost:8886/index.html");
                Admin(run, "Extract");
                var extract = run.Form("EtoExtractStudentResponseForm");
                // The form takes the browser to its start URL (here the index page again); extract stays off until the user agrees.
                Assert.True(SpinWait.SpinUntil(() => Regex.Matches(run.Log, @"WKNavigated to: http://localhost:8886/index\.html$", RegexOptions.Multiline).Count > 1, ProgramRun.Timeout));
                run.OnUi(() => Find(extract, "TextBox").Text = "ABCDEFGHIJKLMNOP");
                // A valid 16-character token alone does not enable extract.
                Assert.False((bool)Find(extract, "Button", (string)run.Consts.ExtractBtnTitle).Enabled, "extract was enabled without the agreement");

                ChooseFolderAndAgree(run, extract, folder);
                Click(run, extract, (string)run.Consts.ExtractBtnTitle);
                var script = run.WaitForScript(s => s.Contains("ExtractData.sendToExtractor"), "the extract script did not run in the page");
                string Value(string name) => Regex.Match(script, "let " + name + " = '([^']*)'").Groups[1].Value;

                // The folder is gone before the page answers: nothing is written, so the program does not exit as saved.
                Directory.Delete(folder);
                // Sends the same reply shape as a normal extract, now to a folder that no longer
                // exists.
                run.Call("ExtractData.sendToExtractor", JsonConvert.SerializeObject(new { exportId = Value("exportId"), data = "{\"responses\":[\"B\"]}", deviceName = Value("deviceName"), timestamp = Value("timestamp") }));
                // The form closes even though nothing was written.
                Assert.True(SpinWait.SpinUntil(() => !extract.Visible, ProgramRun.Timeout), "the extract form stayed open");
                run.Call("hostApp.getAppVersionInfo");
                Assert.DoesNotContain("Safe Exiting", run.Log);
                Assert.False(run.Ended, "the program ended after a failed extract");
            }
        }

        [Fact]
        public void debug_taps_zips_the_user_folder_into_the_cache_shares_it_and_exits_as_save()
        {
            // Kept so the finally can restore it; it is set after Start, and the export zip is
            // then expected under $XDG_CACHE_HOME/SelmeNex/Export.
            var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            using (var run = Start(""))
                try
                {
                    Environment.SetEnvironmentVariable("XDG_CACHE_HOME", run.Dir);
                    // A file in the user folder that must turn up in the zip as user/answers.txt.
                    File.WriteAllText(Path.Combine(run.UserDir, "answers.txt"), "kept");
                    Admin(run, "DebugTaps");
                    var alert = run.Prompt();
                    Assert.Equal("After extracting debug logs you must now Safe Exit the application.", (string)alert.Text);
                    // Assert.Single returns the one zip found.
                    var zip = Assert.Single(Directory.GetFiles(Path.Combine(run.Dir, "SelmeNex", "Export"), "SelmeNex*.zip"));
                    using (var archive = ZipFile.OpenRead(zip))
                        Assert.Contains(archive.Entries, e => e.FullName == "user/answers.txt");
                    run.Answer(alert, "Ok");
                    Assert.True(SpinWait.SpinUntil(() => run.Ended, ProgramRun.Timeout), "the program did not end");
                }
                finally { Environment.SetEnvironmentVariable("XDG_CACHE_HOME", cache); }
        }

        private static ProgramRun Start(string settings, Action<ProgramRun> beforeStart = null)
        {
            // Settings are spliced after the lockdown flag, so
            // "\"FEATURE_EnableExportStudentResponse\": true" yields { "DEBUG_EnforceOsLockdowns":
            // false, "FEATURE_EnableExportStudentResponse": true }.
            var run = new ProgramRun("{ \"DEBUG_EnforceOsLockdowns\": false, " + settings + " }", beforeStart: r =>
            {
                // This assembly loaded beside the program's, so AdminPasswords is the program's provider.
                AssemblyLoadContext.GetLoadContext(r.Type(ReplayApp).Assembly).LoadFromAssemblyName(typeof(AdminPasswords).Assembly.GetName())
                    .GetType(typeof(AdminPasswords).FullName).GetMethod(nameof(AdminPasswords.HandOn)).Invoke(null, null);
                beforeStart?.Invoke(r);
            });
            // Returns only once the start page has loaded, so each test begins from it.
            run.WaitForPage();
            return run;
        }

        /// <summary>
        /// Ctrl+Q, then the admin password typed into the unlock form.
        /// </summary>
        private static void Admin(ProgramRun run, string password)
        {
            // Ctrl with key code 12 is the chord that opens the unlock form waited for next.
            run.Key(12, Control);
            var unlock = run.Form("EtoUnlockForm");
            run.OnUi(() => Find(unlock, "PasswordBox").Text = password);
            Click(run, unlock, (string)run.Consts.UnlockOnBtn);
        }

        /// <summary>
        /// The extract form's folder chosen through its select dialog, then the agreement box checked.
        /// </summary>
        private static void ChooseFolderAndAgree(ProgramRun run, dynamic extract, string folder)
        {
            Click(run, extract, (string)run.Consts.SelectBtnTitle);
            var select = run.Prompt();
            // The folder is set on the select dialog, which is then answered Ok, and the agreement
            // box appears after that.
            select.Dialog.Directory = folder;
            run.Answer(select, "Ok");
            Assert.True(SpinWait.SpinUntil(() => Find(extract, "CheckBox").Visible, ProgramRun.Timeout), "no agreement box");
            run.OnUi(() => Find(extract, "CheckBox").Checked = true);
        }

        /// <summary>
        /// Calls Autofac's Resolve(IComponentContext, Type) from the program's load context against
        /// the program's ReplayContainer, because the test's own Autofac types would not match.
        /// </summary>
        private static dynamic Resolve(ProgramRun run, string type) =>
            run.Type("Autofac.ResolutionExtensions").GetMethod("Resolve", new[] { run.Type("Autofac.IComponentContext"), typeof(Type) })
                .Invoke(null, new[] { run.Static("SelmeNex.Domain.Services.Application.ReplayAppBridge", "ReplayContainer"), run.Type(type) });

        private static dynamic Find(dynamic form, string type, string text = null)
        {
            // Matches on the short runtime type name and, when text is given, on Text; the first
            // match wins, and null means none.
            foreach (var control in form.Children)
                if (control.GetType().Name == type && (text == null || control.Text == text))
                    return control;
            return null;
        }

        private static void Click(ProgramRun run, dynamic form, string button)
        {
            var found = Find(form, "Button", button);
            Assert.True(found != null, "no button " + button);
            ((dynamic)run.Static("Eto.Forms.Application", "Instance")).AsyncInvoke((Action)(() => found.PerformClick()));
        }
    }

    /// <summary>
    /// The admin password table a test hands the program: each action's password is its name.
    /// </summary>
    public class AdminPasswords : IAdminPasswordProvider
    {
        /// <summary>
        /// Each property is the Base64 SHA-256 hash of its own name, so typing the name, such as
        /// UnLock, unlocks that action.
        /// </summary>
        public string Exit => Hash(nameof(Exit));
        public string SafeExit => Hash(nameof(SafeExit));
        public string Config => Hash(nameof(Config));
        public string Lock => Hash(nameof(Lock));
        public string UnLock => Hash(nameof(UnLock));
        public string Extract => Hash(nameof(Extract));
        public string DebugLogs => Hash(nameof(DebugLogs));
        public string DebugTaps => Hash(nameof(DebugTaps));
        public string SelectServer => Hash(nameof(SelectServer));
        public string AppReview => Hash(nameof(AppReview));
        public string BrowserKey => Hash(nameof(BrowserKey));
        public string ResetBrowserData => Hash(nameof(ResetBrowserData));

        /// <summary>
        /// Called on the copy of this class in the program's load context, before the program starts.
        /// </summary>
        public static void HandOn() =>
            ReplayAppBridge.ConfigureReplayContainer = cb => cb.RegisterInstance<IAdminPasswordProvider>(new AdminPasswords());

        /// <summary>
        /// UTF-8 bytes go through SHA-256 (32 bytes), which Base64 turns into 44 characters.
        /// </summary>
        private static string Hash(string password) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    }
}
