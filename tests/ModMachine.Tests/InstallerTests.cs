/*
 * Tests copying the running program into an install folder. SuggestedDirectory picks the folder
 * under a chosen parent, and Install copies the executable there beside a marker file. Install
 * accepts only an empty folder or an earlier install of the same or an older version, and refuses
 * everything else with an IOException message. Each test instance works under its own temporary
 * root, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// The installer window's install (MachineInstallation.Install with the running executable, as
    /// its button calls it) and the folder it suggests from Browse.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps repeated runs from sharing folders; Dispose deletes this
        /// whole tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mm-installer-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The assembly that defines Config is the program being installed, and its bytes are
        /// compared with the installed copy.
        /// </summary>
        readonly string program = typeof(Config).Assembly.Location;

        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        [Fact]
        public void InstallsIntoTheSuggestedEmptyFolderAndAgainOverTheSameVersion()
        {
            string folder = MachineInstallation.SuggestedDirectory(root);
            Assert.Equal(Path.Combine(root, "ModMachine"), folder);
            string target = MachineInstallation.Install(program, folder);
            Assert.Equal(Path.Combine(folder, "ModMachine.exe"), target);
            Assert.Equal(File.ReadAllBytes(program), File.ReadAllBytes(target));
            // The marker file's text must equal MachineInstallation.Marker, which is how a later
            // install recognises the folder.
            Assert.Equal(MachineInstallation.Marker, File.ReadAllText(Path.Combine(folder, ".mod-machine-install")));
            // An install keeps its name when browsed again, and the same version installs over it.
            Assert.Equal(folder, MachineInstallation.SuggestedDirectory(folder));
            Assert.Equal(target, MachineInstallation.Install(program, folder));
            // A reinstall leaves exactly the marker and the executable; the names are sorted
            // ordinally so the check doesn't depend on the file system's listing order.
            Assert.Equal(new[] { ".mod-machine-install", "ModMachine.exe" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void RefusesAForeignFolderABadMarkerANewerInstallAndAnUnfinishedOne()
        {
            // Creates a folder under root, lets prepare seed it, and returns the message of the
            // IOException that Install must throw there.
            Func<string, Action<string>, string> refusal = (name, prepare) =>
            {
                string folder = Path.Combine(root, name);
                Directory.CreateDirectory(folder);
                prepare(folder);
                return Assert.Throws<IOException>(() => MachineInstallation.Install(program, folder)).Message;
            };
            Assert.Equal("Choose an empty folder or an existing Mod Machine installation.", refusal("foreign", f => File.WriteAllText(Path.Combine(f, "notes.txt"), "mine")));
            Assert.Equal("Invalid Mod Machine installation marker.", refusal("marker", f => File.WriteAllText(Path.Combine(f, ".mod-machine-install"), "MOD_MACHINE_PLATFORM_V0\n")));
            // A finished install plus a leftover staging executable reads as an interrupted
            // install.
            Assert.StartsWith("An unfinished Mod Machine install exists.", refusal("staged", f => { MachineInstallation.Install(program, f); File.WriteAllText(Path.Combine(f, "ModMachine.installing.exe"), ""); }));
            // The source is older than what is installed: an earlier build (version 0.0.0.0).
            string older = Path.Combine(root, "older.exe");
            File.Copy(Path.Combine(new FeedService().Repository, "stubs", ".build", "content", "programs", "MME.exe"), older);
            string installed = Path.Combine(root, "newer");
            MachineInstallation.Install(program, installed);
            Assert.Equal("A newer Mod Machine is already installed.", Assert.Throws<IOException>(() => MachineInstallation.Install(older, installed)).Message);
            // The refused downgrade left the installed bytes untouched.
            Assert.Equal(File.ReadAllBytes(program), File.ReadAllBytes(Path.Combine(installed, "ModMachine.exe")));
        }
    }
}
