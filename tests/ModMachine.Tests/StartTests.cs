using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    // The main window as Program.Main starts it, under Xvfb, with its settings in a private folder.
    public class StartTests
    {
        internal static Config ShippedConfig()
        {
            using (Stream stream = typeof(Config).Assembly.GetManifestResourceStream("installer-config.json"))
            using (StreamReader reader = new StreamReader(stream))
                return new JavaScriptSerializer().Deserialize<Config>(reader.ReadToEnd());
        }

        internal static void OnWindowThread(Action body)
        {
            Exception failure = null;
            Thread thread = new Thread(() => { try { body(); } catch (Exception error) { failure = error; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); thread.Join();
            if (failure != null) throw new Exception("Window thread failed", failure);
        }

        static T Field<T>(object owner, string name) { return (T)typeof(MachineLibrary).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }

        [Fact]
        public void TheMainWindowOpensOnTheLibraryAndEverySideBarPageRendersSignedOut()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mm-start-" + Guid.NewGuid().ToString("N")));
            OnWindowThread(delegate
            {
                using (MachineLibrary window = new MachineLibrary(ShippedConfig(), null, "Library"))
                {
                    window.Show(); Application.DoEvents();
                    Assert.Equal("Library", Field<string>(window, "page"));
                    var navigation = Field<System.Collections.Generic.Dictionary<string, Button>>(window, "navigation");
                    Assert.Contains("Utilities", navigation.Keys);
                    foreach (string key in navigation.Keys.ToArray())
                    {
                        typeof(MachineLibrary).GetMethod("ShowPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { key, true });
                        Application.DoEvents();
                        // Signed out, every page but the Library asks for the account first.
                        Assert.Equal(key == "Library" ? "Library" : "Account", Field<string>(window, "page"));
                    }
                }
            });
        }
    }
}
