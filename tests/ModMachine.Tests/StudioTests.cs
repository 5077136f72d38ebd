using System;
using System.IO;
using System.Linq;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    public class StudioTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "mm-studio-" + Guid.NewGuid().ToString("N"));

        public StudioTests() { Directory.CreateDirectory(root); }
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        [Fact]
        public void CreatingAModFromTheBlankTemplateWritesAUserModWithItsAuthoringNotes()
        {
            string project = MachineStudio.Create(root, "Sky Mod", "Test Publisher", "blank", new string[0], "user-1");

            MachineProject read = MachineProjects.Read(project);
            Assert.True(read.userCreated);
            Assert.Equal("user-1", read.ownerUserId);
            ModPackage package = MachineMods.Read(Path.GetDirectoryName(project));
            Assert.Equal("Sky Mod", package.name);
            Assert.Equal("brirorel", package.requires.id);
            Assert.Equal(437, package.requires.minimumBuild);
            string skill = Path.Combine(Path.GetDirectoryName(project), ".agents", "skills", "mod-machine-authoring", "SKILL.md");
            Assert.Contains("Mod Machine mod authoring", File.ReadAllText(skill));
            Assert.Contains(project, MachineProjects.Discover(root, Path.Combine(root, "no-index.json"), delegate { }));
        }

        [Fact]
        public void ATemplateWhoseParentModIsNotInstalledIsRefused()
        {
            IOException error = Assert.Throws<IOException>(() => MachineStudio.Create(root, "Tank Mod", "Test Publisher", "Tanks", new string[0]));
            Assert.Contains("Install Tanks from Discover", error.Message);
            Assert.Empty(Directory.GetDirectories(root));
        }

        [Fact]
        public void PackagePathsCannotLeaveTheirFolder()
        {
            Assert.Throws<IOException>(() => MachineMods.Inside(root, "../outside"));
            Assert.Throws<IOException>(() => MachineMods.Inside(root, "mods/./x"));
            Assert.Equal(Path.Combine(root, "mods", "x"), MachineMods.Inside(root, "mods/x"));
        }
    }
}
