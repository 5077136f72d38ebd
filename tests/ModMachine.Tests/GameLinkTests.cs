using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// The --game-account start of Program.Main: a running game (the stand-in BRIROREL.exe, which
    /// writes a performance log and, once the launcher's session file names its account, a gameplay
    /// note and a career entry) is linked to the signed-in account of the account stand-in.
    /// </summary>
    [Collection("Account service")]
    public class GameLinkTests : IDisposable
    {
        readonly AccountService service;
        readonly string data = Path.Combine(Path.GetTempPath(), "mm-link-" + Guid.NewGuid().ToString("N"));
        Process game;

        public GameLinkTests(AccountService service) { this.service = service; Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
        public void Dispose() { if (game != null && !game.HasExited) game.Kill(); try { Directory.Delete(data, true); } catch (IOException) { } }

        /// <summary>Runs Program.Main on a window thread; until stop says so (at most 90 s), every form it opens stays.</summary>
        static int Main(Func<bool> stop, params string[] args)
        {
            int code = -1;
            StartTests.OnWindowThread(delegate
            {
                var timer = new Timer { Interval = 250 };
                var deadline = DateTime.UtcNow.AddSeconds(90);
                timer.Tick += delegate { if (stop() || DateTime.UtcNow > deadline) foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); };
                timer.Start();
                code = (int)typeof(Config).Assembly.GetType("BRIROREL.Distribution.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
                timer.Dispose();
            });
            return code;
        }

        string StartGame()
        {
            string folder = Path.Combine(data, "game"), userdata = Path.Combine(data, "userdata");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(new FeedService().Repository, "stubs", ".build", "content", "programs", "BRIROREL.exe"), Path.Combine(folder, "BRIROREL.exe"));
            // Started through a shell, so the game is not this process's child: Mono names the
            // children it started after the command that started them.
            var start = new ProcessStartInfo("bash", "-c \"mono BRIROREL.exe --mod=brirorel >/dev/null 2>&1 & echo $!\"") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["BRIROREL_STANDIN_RUN_SECONDS"] = "60";
            start.EnvironmentVariables["MOD_MACHINE_PROJECT_USERDATA"] = userdata;
            int pid;
            using (Process shell = Process.Start(start)) pid = int.Parse(shell.StandardOutput.ReadLine());
            // Until it runs as BRIROREL (the stand-in's first step), read without Mono's process
            // table, which would keep the name it had.
            for (int i = 0; i < 100 && File.ReadAllText("/proc/" + pid + "/comm").Trim() != "BRIROREL"; i++) System.Threading.Thread.Sleep(100);
            game = Process.GetProcessById(pid);
            return userdata;
        }

        [Fact]
        public void LinkingARunningGameSendsItsReportAndCareerAndWritesTheAnswers()
        {
            string email = "link-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            var account = new MachineAccount(Path.Combine(data, "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Game", "Linker");
            account.VerifyCode(email, service.Code(email));
            string userdata = StartGame(), mod = Path.Combine(userdata, "mods", "brirorel");
            string cloud = Path.Combine(mod, "career", "cloud", account.UserId, "sp.json");
            Func<bool> sent = () => Directory.GetFiles(mod, "*.sent", SearchOption.AllDirectories).Any() && Directory.GetFiles(mod, "submission.json", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains("\"submitted\""));
            Assert.Equal(0, Main(sent, "--game-account", game.Id.ToString(), userdata, "brirorel"));
            Assert.True(sent(), string.Join("\n", Directory.GetFiles(userdata, "*", SearchOption.AllDirectories)) + service.Log);
            Assert.Contains("\"signedIn\":true", File.ReadAllText(Path.Combine(userdata, "mod-machine", "game-sessions", game.Id + "-interactive.json")));
            Assert.Contains("120", File.ReadAllText(cloud));
            Assert.Equal("120", File.ReadAllText(Directory.GetFiles(Path.Combine(mod, "career", "queue"), "*.sent").Single()));
        }

        [Fact]
        public void WhatIsNotARunningGameOrAnAbsoluteFolderOrAnIdIsRefusedWithExitCodeOne()
        {
            string userdata = StartGame();
            foreach (string[] args in new[] {
                new[] { "--game-account", Process.GetCurrentProcess().Id.ToString(), userdata, "brirorel" },
                new[] { "--game-account", game.Id.ToString(), "userdata", "brirorel" },
                new[] { "--game-account", game.Id.ToString(), userdata, "-Brirorel" } })
                Assert.Equal(1, Main(() => true, args));
            Assert.False(Directory.Exists(Path.Combine(userdata, "mod-machine")));
        }
    }
}
