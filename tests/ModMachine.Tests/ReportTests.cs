/*
 * Drives the main window's Redeem code and Reports pages through their own buttons, fields and
 * private methods, against the shared account service fixture. Each test signs in a fresh account
 * under a per-instance temp directory, and OnWindow then points XDG_DATA_HOME at that directory
 * before building the window. Controls are found by text, accessible name or type among the
 * descendants of the window's body field, and every wait polls through Until. A reload counts as
 * done only when reportsGeneration rises past the value read before the action. A modal dialog is
 * answered by a timer that must be armed before the click that opens it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

using static ModMachine.Tests.Ui;

namespace ModMachine.Tests
{
    /// <summary>
    /// The Redeem code and Bug Reports pages of the main window, driven as a user would (their
    /// buttons and fields), against the account service stand-in.
    /// </summary>
    [Collection("Account service")]
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// Used both to reach the window's private page methods and to call the protected
        /// Control.OnClick on a thumbnail.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly AccountService service;
        /// <summary>
        /// Unique per test instance through the GUID. It holds the account, the screenshots and the
        /// window's data home, and Dispose deletes it recursively while ignoring IO and permission
        /// failures.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "mm-report-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by SignIn and read by Stored, so Stored only works after SignIn.
        /// </summary>
        string email;

        public ReportTests(AccountService service) { this.service = service; }
        public void Dispose() { try { Directory.Delete(data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

        /// <summary>A new verified account, signed in where the window will look for the session.</summary>
        MachineAccount SignIn()
        {
            // Ten hex characters of a new GUID make each test's address distinct on the shared
            // service.
            email = "reporter-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            var account = new MachineAccount(Path.Combine(data, "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Report", "Tester");
            // The verification code comes back from the service fixture, so the account is
            // verified without any mail step.
            account.VerifyCode(email, service.Code(email));
            return account;
        }

        /// <summary>A report stored the way the in-game reporter stores one (the screenshot as given).</summary>
        void Stored(MachineAccount account, string body, string screenshot)
        {
            // A new client id on every call keeps two stored reports distinct. An empty screenshot
            // stores a report without an image.
            account.RpcAs(email, "mm_submit_player_report", new { p_client_id = Guid.NewGuid().ToString("N"), p_game = "brirorel", p_mod = "brirorel", p_kind = "bug", p_body = body, p_build = "1.0.0", p_map = "test", p_context = new { }, p_screenshot = screenshot });
        }

        string Png()
        {
            Directory.CreateDirectory(data);
            string path = Path.Combine(data, "shot-" + Guid.NewGuid().ToString("N") + ".png");
            // The 1280 pixel width is above the 960 pixel limit checked after attaching, so that
            // check passes only if the preview is scaled down.
            using (var bitmap = new Bitmap(1280, 720))
            {
                // A solid fill plus a rectangle, encoded as PNG.
                using (var graphics = Graphics.FromImage(bitmap)) { graphics.Clear(Color.SteelBlue); graphics.FillRectangle(Brushes.Orange, 200, 200, 400, 300); }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        void OnWindow(Action<MachineLibrary> body)
        {
            // An environment variable is process-wide, so it is set before the window is
            // constructed and relies on the collection keeping these tests from running in
            // parallel.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            StartTests.OnWindowThread(delegate
            {
                // DoEvents after Show lets the first layout run before the test body touches
                // controls. The window is disposed once the body returns.
                using (var window = new MachineLibrary(StartTests.ShippedConfig(), null, "Library")) { window.Show(); Application.DoEvents(); body(window); }
            });
        }

        /// <summary>
        /// With Flags, GetMethod finds only non-public instance methods.
        /// </summary>
        static void Call(MachineLibrary window, string method, params object[] arguments) { typeof(MachineLibrary).GetMethod(method, Flags).Invoke(window, arguments); }
        static IEnumerable<Control> Page(MachineLibrary window) { return All(Field<Control>(window, "body")); }
        /// <summary>
        /// Returns null when no button with that text is on the page, which the Until conditions
        /// and Assert.Null checks depend on.
        /// </summary>
        static Button Find(MachineLibrary window, string text) { return Page(window).OfType<Button>().FirstOrDefault(b => b.Text == text); }
        static bool Shows(MachineLibrary window, string text) { return Page(window).OfType<Label>().Any(l => l.Text == text); }
        /// <summary>
        /// Matches on current contents, so once a box is edited, looking it up by its old text
        /// gives null.
        /// </summary>
        static TextBox Box(MachineLibrary window, string text) { return Page(window).OfType<TextBox>().FirstOrDefault(b => b.Text == text); }
        static int Generation(MachineLibrary window) { return Field<int>(window, "reportsGeneration"); }

        static void Until(Func<bool> done, string what)
        {
            // The failure text is built only on timeout and lists every control's type and text
            // across all open library windows.
            Pump(done, () => "waiting for " + what + "; the page shows: " + string.Join(" | ", Application.OpenForms.OfType<MachineLibrary>().SelectMany(w => Page(w)).Select(c => c.GetType().Name + ":" + c.Text)));
        }

        /// <summary>The reports list has loaded again (a newer load than before, its buttons drawn).</summary>
        static void Reloaded(MachineLibrary window, int before) { Until(() => Generation(window) > before && Find(window, "Refresh") != null, "the reports list"); }

        /// <summary>Answers the next modal window (message box, file dialog, preview) from inside its loop.</summary>
        static void AnswerNextDialog(Action<Form> answer)
        {
            // A WinForms timer ticks on the UI thread's message loop, so it keeps firing inside a
            // modal dialog's own loop, which blocks the click that opened it.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Every 100 ms it looks for the first visible form that is not the library window
                // and does nothing until one appears.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MachineLibrary) && f.Visible);
                if (dialog == null) return;
                // Stopping and disposing before answering makes each call handle exactly one
                // dialog.
                timer.Stop(); timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }
        /// <summary>
        /// Mnemonic markers are stripped, so a button captioned "&amp;Open" matches "Open".
        /// </summary>
        static void Press(Form dialog, string text) { All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick(); }

        [Fact]
        public void RedeemSignedOutAsksToSignInFirst()
        {
            OnWindow(window =>
            {
                // Opened directly while no session exists.
                Call(window, "RedeemPage");
                Assert.True(Shows(window, "Sign in to choose the account that will own this game. Signing in does not redeem a game code."));
                Find(window, "Sign in").PerformClick();
                Assert.Equal("Account", Field<string>(window, "page"));
            });
        }

        [Fact]
        public void RedeemSignedInSendsTheCodeAndShowsTheRefusal()
        {
            SignIn();
            OnWindow(window =>
            {
                Call(window, "ShowPage", "Redeem code", true);
                Assert.Equal("Redeem code", Field<string>(window, "page"));
                Find(window, "Activate requested game").PerformClick();
                // The first click goes out with the field still empty, which yields the empty-code
                // message.
                Until(() => Shows(window, "Enter your game activation code."), "the empty-code message");
                Page(window).OfType<TextBox>().First(b => b.AccessibleName == "Game activation code").Text = "ABCD-1234-EFGH";
                Find(window, "Activate requested game").PerformClick();
                Until(() => Shows(window, "This activation code is not valid. No game access was changed."), "the service's refusal");
                // Passes when ownership is either null or false.
                Assert.NotEqual((bool?)true, Field<bool?>(window, "accountOwnsGame"));
            });
        }

        [Fact]
        public void BugReportsListsTheReportsWithThumbnailsAndAClickOpensThePreview()
        {
            var account = SignIn();
            // Only the first report carries an image; the second stores an empty screenshot.
            Stored(account, "Water turns red on the second map.", MachineTelemetry.ReportImage(Png()));
            Stored(account, "Nothing to see here.", "");
            OnWindow(window =>
            {
                Call(window, "ShowPage", "Reports", true);
                Until(() => Page(window).OfType<PictureBox>().Any(p => p.Image != null), "the thumbnail");
                // Both cards carry this label because both were stored with kind "bug".
                Assert.Equal(2, Page(window).OfType<Label>().Count(l => l.Text == "BUG  /  REPORTED"));
                Assert.NotNull(Box(window, "Water turns red on the second map."));
                Assert.NotNull(Box(window, "Nothing to see here."));
                // The line under the headline: game or mod, build, and the filing date.
                var meta = Page(window).OfType<Label>().First(l => l.Text.StartsWith("brirorel  /  Reported in 1.0.0  /  "));
                DateTime filed;
                // The date is whatever follows the last five-character "  /  " separator, parsed
                // with the current culture.
                Assert.True(DateTime.TryParse(meta.Text.Substring(meta.Text.LastIndexOf("  /  ") + 5), out filed));
                // A five minute margin either side of now accepts the filing time.
                Assert.True(Math.Abs((DateTime.Now - filed).TotalMinutes) < 5);
                // Single holds because only one of the two reports has a decoded image.
                PictureBox thumbnail = Page(window).OfType<PictureBox>().Single(p => p.Image != null);
                string title = null; bool shown = false;
                // Armed before the click because the preview is modal and the click does not
                // return until it closes.
                AnswerNextDialog(preview => { title = preview.Text; shown = All(preview).OfType<PictureBox>().Any(p => p.Image != null); preview.Close(); });
                // PictureBox has no PerformClick, so OnClick is invoked reflectively and the click
                // handlers run as for a real click.
                typeof(Control).GetMethod("OnClick", Flags).Invoke(thumbnail, new object[] { EventArgs.Empty });
                Assert.Equal("Report image", title);
                Assert.True(shown);
            });
        }

        [Fact]
        public void ANewReportWithAnImageShowsInTheListAndSendingItAgainIsADuplicate()
        {
            SignIn();
            string image = Png(), text = "Crash when saving " + Guid.NewGuid().ToString("N");
            OnWindow(window =>
            {
                Call(window, "ShowPage", "Reports", true);
                Until(() => Find(window, "New report") != null, "the reports list");
                // The second pass sends the same kind, mod, text and image again.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    Find(window, "New report").PerformClick();
                    Assert.True(Shows(window, "New Report"));
                    if (attempt == 0)
                    {
                        // Only on the first pass, sending with no description must be refused with
                        // the validation message.
                        Find(window, "Send report").PerformClick();
                        Assert.True(Shows(window, "Describe the issue before submitting."));
                    }
                    // The later label check expects this choice to appear as FEATURE on the card.
                    Page(window).OfType<ComboBox>().First(c => c.AccessibleName == "Choose type...").SelectedIndex = 1;
                    Page(window).OfType<TextBox>().First(b => b.AccessibleName == "Game mod").Text = "brirorel";
                    Page(window).OfType<TextBox>().First(b => b.AccessibleName == "What happened?").Text = text;
                    // The image path is typed into the file dialog's editable name box before
                    // pressing Open; the dialog opens on the next click.
                    AnswerNextDialog(dialog => { All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = image; Press(dialog, "Open"); });
                    Find(window, "Attach image").PerformClick();
                    Until(() => Shows(window, "Image attached. It will be sent with this report."), "the attached image");
                    Assert.Contains(Page(window).OfType<PictureBox>(), p => p.Visible && p.Image != null && p.Image.Width <= 960);
                    // Read before sending so that Reloaded waits for a load newer than this one.
                    int before = Generation(window);
                    Find(window, "Send report").PerformClick();
                    Reloaded(window, before);
                    Until(() => Page(window).OfType<PictureBox>().Any(p => p.Image != null), "the report's thumbnail");
                    // The second, identical report is recognised by the service: still one card.
                    Assert.Single(Page(window).OfType<TextBox>(), b => b.Text == text);
                    // After either pass there is still only one card.
                    Assert.Single(Page(window).OfType<Label>(), l => l.Text == "FEATURE  /  REPORTED");
                }
            });
        }

        [Fact]
        public void AReportCanBeEditedArchivedAndDeletedFromItsCard()
        {
            var account = SignIn();
            string text = "Menu music stops " + Guid.NewGuid().ToString("N");
            Stored(account, text, "");
            OnWindow(window =>
            {
                Call(window, "ShowPage", "Reports", true);
                Until(() => Box(window, text) != null, "the report");
                // After saving, the card must be found under its new text.
                Box(window, text).Text = text + " after a minute.";
                int before = Generation(window);
                Find(window, "Save text").PerformClick();
                Reloaded(window, before);
                Assert.NotNull(Box(window, text + " after a minute."));

                before = Generation(window);
                Find(window, "Archive report").PerformClick();
                Reloaded(window, before);
                // Archiving removes the card from the default list.
                Assert.Null(Box(window, text + " after a minute."));
                before = Generation(window);
                // The archived view shows the card again, now offering Restore.
                Find(window, "Archived reports").PerformClick();
                Reloaded(window, before);
                Assert.NotNull(Box(window, text + " after a minute."));
                Assert.NotNull(Find(window, "Restore report"));

                string question = null;
                // The confirmation box's title is captured and the box is answered Yes.
                AnswerNextDialog(dialog => { question = dialog.Text; Press(dialog, "Yes"); });
                before = Generation(window);
                Find(window, "Delete report").PerformClick();
                Reloaded(window, before);
                Assert.Equal("Delete report", question);
                // With its only report deleted, the archived view shows its empty message.
                Assert.True(Shows(window, "No archived reports on this page."));
            });
        }

        [Fact]
        public void AReportListThatIsNotAnArrayShowsTheLoadError()
        {
            SignIn();
            // The fixture returns rows as a string rather than an array for the report listing
            // call.
            service.Answer("mm_my_reports", new { rows = "none" });
            OnWindow(window =>
            {
                Call(window, "ShowPage", "Reports", true);
                Until(() => Page(window).OfType<Label>().Any(l => l.Text.StartsWith("Could not load reports: ")), "the load error");
                // When the list fails to load, the New report button is not drawn.
                Assert.Null(Find(window, "New report"));
            });
        }

        [Fact]
        public void AnImageThatDoesNotDecodeHidesTheThumbnailAndOffersARetry()
        {
            var account = SignIn();
            // Valid base64 whose bytes are plain ASCII text, so it decodes as base64 but not as an
            // image.
            Stored(account, "Screenshot went wrong.", Convert.ToBase64String(Encoding.ASCII.GetBytes("this is not an image")));
            OnWindow(window =>
            {
                Call(window, "ShowPage", "Reports", true);
                Until(() => Find(window, "Retry image") != null, "the retry button");
                // Every picture box stays hidden, while the report text itself is still shown.
                Assert.All(Page(window).OfType<PictureBox>(), p => Assert.False(p.Visible));
                Assert.NotNull(Box(window, "Screenshot went wrong."));
            });
        }
    }
}
