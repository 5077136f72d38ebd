/*
 * Starts the real main window on a single-threaded-apartment thread and drives its side-bar
 * navigation through reflection, once signed out and once signed in as a publisher who owns the
 * game. ShippedConfig reads the configuration embedded beside Config, and OnWindowThread runs a
 * body on a fresh STA thread after re-pointing Mono's WinForms synchronization context at that
 * thread, then rethrows whatever the body threw. Each test points XDG_DATA_HOME at a new temporary
 * folder before it builds the window, so the window reads its settings and sign-in state from
 * there. The signed-in test creates and verifies its account in that folder first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

using static ModMachine.Tests.Ui;

namespace ModMachine.Tests
{
    // The main window as Program.Main starts it, under Xvfb, with its settings in a private folder.
    public class StartTests
    {
        /// <summary>
        /// Deserializes the JSON resource named installer-config.json from the assembly that
        /// defines Config. Every call returns a new instance, so no two windows share one Config
        /// object. If the resource is missing, the stream is null and the StreamReader constructor
        /// throws.
        /// </summary>
        internal static Config ShippedConfig()
        {
            using (Stream stream = typeof(Config).Assembly.GetManifestResourceStream("installer-config.json"))
            using (StreamReader reader = new StreamReader(stream))
                return new JavaScriptSerializer().Deserialize<Config>(reader.ReadToEnd());
        }

        /// <summary>
        /// Runs body on a new thread and blocks until that thread ends, so callers see a
        /// synchronous call. The apartment state is set before Start because it can no longer be
        /// changed once the thread runs.
        /// </summary>
        internal static void OnWindowThread(Action body)
        {
            // The window thread writes this and the caller reads it only after Join, so the join
            // orders the write before the read.
            Exception failure = null;
            // ResumeAwaitsHere runs before body so that any await inside body resumes on this
            // thread. A failure in either one is captured rather than left unhandled on the
            // thread, where it would end the process.
            Thread thread = new Thread(() => { try { ResumeAwaitsHere(); body(); } catch (Exception error) { failure = error; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); thread.Join();
            // Wrapping the failure keeps it and its stack as InnerException, so the test failure
            // still shows the assertion that failed on the window thread.
            if (failure != null) throw new Exception("Window thread failed", failure);
        }

        // Mono's WindowsFormsSynchronizationContext posts every await's continuation to one static
        // control, made on the first window thread of the process; once that thread has ended, the
        // pages' awaits would never resume. It is made again on each window thread, so awaits resume
        // there as they do in the program (one UI thread).
        static void ResumeAwaitsHere()
        {
            // The field is private to Mono, so it is looked up by name. On a runtime that lacks
            // it, GetField returns null and nothing is changed.
            FieldInfo invoke = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
            // CreateControl gives the new control its handle on the current thread. Work posted
            // through that control then runs from this thread's message queue, which the tests
            // drain with Application.DoEvents.
            if (invoke != null) { var control = new Control(); control.CreateControl(); invoke.SetValue(null, control); }
        }


        [Fact]
        public void TheMainWindowOpensOnTheLibraryAndEverySideBarPageRendersSignedOut()
        {
            // A never-used folder holds no saved sign-in, so the window starts signed out.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mm-start-" + Guid.NewGuid().ToString("N")));
            OnWindowThread(delegate
            {
                using (MachineLibrary window = new MachineLibrary(ShippedConfig(), null, "Library"))
                {
                    // DoEvents processes the messages queued by Show before the page field is
                    // read.
                    window.Show(); Application.DoEvents();
                    Assert.Equal("Library", Field<string>(window, "page"));
                    // navigation maps each side-bar page name to its button, and its keys are the
                    // names passed to ShowPage below.
                    var navigation = Field<System.Collections.Generic.Dictionary<string, Button>>(window, "navigation");
                    Assert.Contains("Utilities", navigation.Keys);
                    // The loop walks a snapshot of the keys, so it is unaffected by any change
                    // ShowPage makes to the dictionary.
                    foreach (string key in navigation.Keys.ToArray())
                    {
                        // ShowPage is private, so it is invoked by reflection with the page name
                        // and true.
                        typeof(MachineLibrary).GetMethod("ShowPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { key, true });
                        Application.DoEvents();
                        // Signed out, every page but the Library asks for the account first.
                        Assert.Equal(key == "Library" ? "Library" : "Account", Field<string>(window, "page"));
                    }
                }
            });
        }
    }

    /// <summary>
    /// Joining the "Account service" xUnit collection makes these tests run one at a time with the
    /// other classes in it, which matters because XDG_DATA_HOME is process-wide. The collection's
    /// AccountService fixture arrives through the constructor.
    /// </summary>
    [Collection("Account service")]
    public class SignedInStartTests
    {
        readonly AccountService service;
        public SignedInStartTests(AccountService service) { this.service = service; }

        [Fact]
        public void SignedInAsAPublisherEverySideBarPageRendersItself()
        {
            string data = Path.Combine(Path.GetTempPath(), "mm-start-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // The random ten-character suffix keeps each run's address unique on the shared
            // service.
            string email = "start-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            var account = new MachineAccount(Path.Combine(data, "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Page", "Tester");
            // The account is verified with the code the service issued for this address, and this
            // happens before the window exists, so the window starts signed in.
            account.VerifyCode(email, service.Code(email));
            // The third argument true is the publisher flag, matching how StudioPageTests.SignIn
            // passes its publisher parameter.
            service.Role(email, false, true);
            // This grants the "brirorel" product, which the ownership check and the Discover
            // product id below expect.
            service.Grant(email, "brirorel");
            StartTests.OnWindowThread(delegate
            {
                using (MachineLibrary window = new MachineLibrary(StartTests.ShippedConfig(), null, "Library"))
                {
                    window.Show(); Application.DoEvents();
                    var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                    var navigation = (System.Collections.Generic.Dictionary<string, Button>)typeof(MachineLibrary).GetField("navigation", flags).GetValue(window);
                    foreach (string key in navigation.Keys.ToArray())
                    {
                        typeof(MachineLibrary).GetMethod("ShowPage", flags).Invoke(window, new object[] { key, true });
                        Application.DoEvents();
                        Assert.Equal(key, (string)typeof(MachineLibrary).GetField("page", flags).GetValue(window));
                    }
                    // Reached from those pages: an owner's title details, whose hero sets its text,
                    // actions and artwork side by side, and Discover's product page.
                    Func<string, object[], object> call = (name, args) => typeof(MachineLibrary).GetMethod(name, flags).Invoke(window, args);
                    // Runs messages every 10 ms on this thread and returns only once the condition
                    // holds.
                    Action<Func<bool>> pump = until => { while (!until()) { Application.DoEvents(); Thread.Sleep(10); } };
                    // Waits for the access refresh the window began when it was shown to end
                    // before another refresh is started.
                    pump(() => !(bool)typeof(MachineLibrary).GetField("refreshingAccess", flags).GetValue(window));
                    // The task's awaits resume through this thread's message queue, so blocking on
                    // it with Wait would stall them. Pumping messages lets them run.
                    var access = (System.Threading.Tasks.Task)call("RefreshOwnership", new object[] { true });
                    pump(() => access.IsCompleted);
                    // accountOwnsGame is nullable, so both null and false fail here. The failure
                    // message adds the window's account message and the service log.
                    Assert.True((bool?)typeof(MachineLibrary).GetField("accountOwnsGame", flags).GetValue(window) == true, "Ownership: " + typeof(MachineLibrary).GetField("accountMessage", flags).GetValue(window) + "\n" + service.Log);
                    call("ShowTitleDetails", new object[] { null }); Application.DoEvents();
                    // Single fails unless the body holds exactly one direct child named
                    // title-banner.
                    var hero = ((FlowLayoutPanel)typeof(MachineLibrary).GetField("body", flags).GetValue(window)).Controls.Find("title-banner", false).Single();
                    var parts = hero.Controls.Cast<Control>().Where(part => part.Visible).ToArray();
                    // Every pair of visible hero parts is compared. For example, text spanning x 0
                    // to 400 and artwork starting at x 380 overlap by 20 pixels and fail, while
                    // artwork starting at x 400 only touches the text and passes.
                    Assert.DoesNotContain(parts, a => parts.Any(b => a != b && a.Bounds.IntersectsWith(b.Bounds)));
                    // With a null argument, the window opens Discover on the "brirorel" product,
                    // the one granted to this account.
                    call("OpenDiscoverProduct", new object[] { null }); Application.DoEvents();
                    Assert.Equal("Discover", (string)typeof(MachineLibrary).GetField("page", flags).GetValue(window));
                    Assert.Equal("brirorel", (string)typeof(MachineLibrary).GetField("discoverProductId", flags).GetValue(window));
                }
            });
        }
    }
}
