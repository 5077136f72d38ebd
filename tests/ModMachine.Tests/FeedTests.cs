/*
 * Runs Updater the way the main window does against the FeedService release feed: it checks,
 * installs, updates and repairs releases, and refuses a badly signed one. Each test gets its own
 * root temp folder, with game and engines beneath it, and Dispose deletes it. Install repeats the
 * window's order of calls: launcher check, Recover when a marker exists, then Update. It collects
 * the progress callbacks into lanes and phases for assertions. State reads a folder's
 * current.json, and Release uses it to find the active release folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// The game's install, update and repair through Updater as MachineLibrary uses it (InstallGame in
    /// MachineLibrary.GameInstall.cs, CheckGameUpdates in .GameUpdates.cs), against the release feed stand-in.
    /// </summary>
    [Collection("Feed")]
    public class FeedTests : IDisposable
    {
        /// <summary>
        /// An eight-hex-digit GUID prefix keeps each test's root apart.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mm-feed-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly string game, engines;
        readonly FeedService feed;
        /// <summary>
        /// Thread-safe queues that collect the state and phase strings the callbacks report, in
        /// order of arrival.
        /// </summary>
        readonly ConcurrentQueue<string> lanes = new ConcurrentQueue<string>(), phases = new ConcurrentQueue<string>();

        public FeedTests(FeedService feed)
        {
            this.feed = feed;
            game = Path.Combine(root, "game");
            engines = Path.Combine(root, "engines");
            Directory.CreateDirectory(game);
        }

        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        // CheckGameUpdates: a check of the selected release, history included.
        UpdateInfo Check(Config config = null)
        {
            // Without a config argument, the feed's default configuration rooted at engines is
            // used.
            using (var updater = new Updater(config ?? feed.Config(engines), game, CancellationToken.None, null) { TargetRelease = null })
                return updater.CheckUpdates(true);
        }

        // InstallGame: the launcher listing first, Recover when a marker exists, then Update.
        Result Install(string release = null, bool repair = false, Config config = null)
        {
            // The token source is never cancelled; it only gives Updater a token.
            using (var cancel = new CancellationTokenSource())
            using (var updater = new Updater(config ?? feed.Config(engines), game, cancel.Token, (text, percent) => { }, (bytes, speed) => { })
                { GameAccessToken = () => "test-access-token", TargetRelease = release, ForceVerification = repair,
                  DownloadWorkerProgress = (lane, received, total, state) => lanes.Enqueue(state) })
            {
                updater.TransferProgress = (phase, percent) => phases.Enqueue(phase);
                // The test requires CheckLauncher to return null before installing.
                Assert.Null(updater.CheckLauncher());
                // Recover runs only when the marker file exists in the game folder.
                if (File.Exists(Path.Combine(game, ".brirorel-install"))) updater.Recover();
                return updater.Update();
            }
        }

        Installed State(string folder)
        {
            // current.json holds current, previous and highestSequence, read into Installed.
            return new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(folder, "current.json")));
        }

        /// <summary>
        /// The active release folder is releases/&lt;current&gt; under the game folder.
        /// </summary>
        string Release() { return Path.Combine(game, "releases", State(game).current); }

        [Fact]
        public void CheckShowsTheAvailableReleaseThenTheInstalledOne()
        {
            UpdateInfo before = Check();
            Assert.Null(before.installed);
            Assert.Equal("brirorel-v447", before.available);
            Assert.Contains("v447", before.notes);
            Assert.Equal(new[] { "brirorel-v446", "brirorel-v447" }, before.versions.Select(v => v.release));
            // Before any install: no installed release, both versions listed oldest first, and a
            // download size above zero.
            Assert.True(before.downloadBytes > 0);

            Install();
            UpdateInfo after = Check();
            Assert.Equal("brirorel-v447", after.installed);
            Assert.False(after.updateAvailable);
            // With the latest installed there is nothing left to update.
            Assert.Empty(after.updates);
        }

        [Fact]
        public void InstallIntoAnEmptyFolderBringsTheEngineAndAPlayableGame()
        {
            Result result = Install();

            Assert.Equal("brirorel-v447", result.release);
            Assert.True(result.downloadedBytes > 0);
            // A download lane reported Complete and a download phase was seen.
            Assert.Contains("Complete", lanes);
            Assert.Contains("download", phases);
            // The engine keeps its own current.json under engines/v2.
            string engine = Path.Combine(engines, "v2", "releases", State(Path.Combine(engines, "v2")).current);
            Assert.True(File.Exists(Path.Combine(engine, "ModMachineEngine.dll")));
            Assert.True(File.Exists(Path.Combine(Release(), "mod-machine-overlays-v2.txt")));
            Assert.True(Directory.Exists(Path.Combine(game, "userdata")));

            // A separate Updater plays the installed release; the process must exit within 60
            // seconds.
            using (var updater = new Updater(feed.Config(engines), game, CancellationToken.None, null))
            using (var process = updater.Play())
                Assert.True(process.WaitForExit(60000));
            // The run log written beside the release records arguments, module, engine and
            // environment.
            string log = File.ReadAllText(Path.Combine(Release(), "BRIROREL.run.log"));
            Assert.Contains("arg --mod=brirorel", log);
            Assert.Contains("module BrirorelGame.dll build 447", log);
            Assert.Contains("engine mme-v2 abi 1", log);
            Assert.Contains("env MOD_MACHINE_ENGINE_RUNTIME=" + engine, log);
        }

        [Fact]
        public void UpdateFromTheOlderReleaseDownloadsOnlyWhatChanged()
        {
            // Installs the older release by name.
            Install("brirorel-v446");
            string older = State(game).current;
            UpdateInfo check = Check();
            Assert.Equal("brirorel-v446", check.installed);
            Assert.True(check.updateAvailable);
            Assert.Equal("brirorel-v447", check.updates.Single().release);

            // The default target moves to the latest release.
            Result result = Install();

            Assert.Equal("brirorel-v447", result.release);
            Assert.True(result.reusedBytes > 0);
            // Part of the older release is reused, so less is downloaded than the installed size.
            Assert.True(result.downloadedBytes < check.installedBytes);
            // previous names the older release once the update is done.
            Assert.Equal(older, State(game).previous);
            Assert.Equal(447, State(game).highestSequence);
        }

        [Fact]
        public void RepairFindsADamagedFileAndRestoresIt()
        {
            Install();
            string module = Path.Combine(Release(), "BrirorelGame.dll");
            byte[] original = File.ReadAllBytes(module), damaged = (byte[])original.Clone();
            // Flipping every bit of the middle byte changes the file but keeps its length.
            damaged[damaged.Length / 2] ^= 0xFF;
            File.WriteAllBytes(module, damaged);
            using (var updater = new Updater(feed.Config(engines), game, CancellationToken.None, null))
                Assert.Equal("Game code is damaged. Repair the game before playing.", Assert.Throws<IOException>(() => updater.Play()).Message);

            // repair sets ForceVerification, so the damaged file is found and replaced.
            Install(repair: true);

            Assert.Equal(original, File.ReadAllBytes(Path.Combine(Release(), "BrirorelGame.dll")));
        }

        [Fact]
        public void AHeadWithABadSignatureIsRefused()
        {
            // The "bad-signature" config serves a feed whose signature fails to verify.
            IOException error = Assert.Throws<IOException>(() => Install(config: feed.Config(engines, "bad-signature")));

            Assert.Equal("The release signature is invalid. No update was installed.", error.Message);
            Assert.False(File.Exists(Path.Combine(game, "current.json")));
            // A refused head leaves nothing behind: no current.json and no releases folder.
            Assert.False(Directory.Exists(Path.Combine(game, "releases")));
        }
    }
}
