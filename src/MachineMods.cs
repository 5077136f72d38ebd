/*
 * Manages packaged mods in a library folder: validating mod-package.json, resolving each mod's
 * parent chain down to the base game, writing mount files for starts, and installing, exporting,
 * uninstalling and deleting mods. ReadPackage, reached through Read, ReadMetadata and Scan, is the
 * gate these operations pass, and Inside checks that relative package paths stay in their folder
 * and cross no links. Resolve's ordered layer list feeds Prepare's .mod-machine-mount.json and
 * CopyForEdit's search, and Restore and Sync later check or re-point that mount. Install swaps a
 * staged copy in with backup and rollback, and InstallArchive extracts to staging first. Need
 * raises each validation failure as an IOException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BRIROREL.Distribution {
    public static class MachineMods {
        /// <summary>
        /// Permanently removes a user-created mod folder from library. Both paths are normalized to
        /// full form with no trailing separator so the parent comparison lines up; for example
        /// library C:\Mods\ and folder C:\Mods\race both give C:\Mods. It refuses if another mod
        /// names this one as its parent or if the game is running.
        /// </summary>
        public static void DeleteCreated(string library, string folder) {
            library = Path.GetFullPath(library).TrimEnd('\\', '/');
            folder = Path.GetFullPath(folder).TrimEnd('\\', '/');
            Need(string.Equals(Path.GetDirectoryName(folder), library, StringComparison.OrdinalIgnoreCase), "Only user-created mods in this library can be deleted.");
            // Rechecks the folder name as a single safe segment, and rejects it if the folder or
            // any existing path up to the library is a link.
            Inside(library, Path.GetFileName(folder));
            // project.json must mark the project as user-created and point at a package, so a
            // plain project cannot be deleted here.
            var p = MachineProjects.Read(Path.Combine(folder, "project.json"));
            Need(p.userCreated && p.package != null, "Only user-created mods can be permanently deleted.");
            // Reading the package both validates it and yields the id that dependents are matched
            // against.
            var package = Read(folder);
            // Only direct children with a mod-package.json count as installed mods. Each one is
            // fully read, so an invalid sibling package also blocks the delete.
            foreach (var other in Directory.GetDirectories(library))
                if (!string.Equals(other, folder, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(other, "mod-package.json"))) {
                    var dependent = Read(other);
                    Need(dependent.requires.id != package.id, "Delete dependent mod first: " + dependent.name);
                }
            // Any running process named BRIROREL blocks the delete. This check runs after the
            // package checks and before any file is touched.
            Need(Process.GetProcessesByName("BRIROREL").Length == 0, "Close the game and editor before deleting a mod.");
            // Files is lazy, so walking it to the end is what runs its link checks over every
            // folder and file. A linked entry throws here, before anything is deleted.
            foreach (var _ in Files(folder)) {}
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Removes an installed library mod but keeps its userdata by moving it to
        /// mod-saves/&lt;id&gt;/userdata, where a later fresh Install of the same id picks it up
        /// again. The parent-folder, dependent and running-game checks match DeleteCreated, but the
        /// project need not be user-created.
        /// </summary>
        public static void Uninstall(string library, string folder) {
            library = Path.GetFullPath(library);
            folder = Path.GetFullPath(folder);
            // library keeps any trailing separator for the save root below, so the trim happens
            // only inside this comparison.
            Need(string.Equals(Path.GetDirectoryName(folder), library.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "Only installed library mods can be uninstalled.");
            Inside(library, Path.GetFileName(folder));
            var package = Read(folder);
            foreach (var other in Directory.GetDirectories(library))
                if (!string.Equals(other, folder, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(other, "mod-package.json"))) {
                    var dependent = Read(other);
                    Need(dependent.requires.id != package.id, "Uninstall dependent mod first: " + dependent.name);
                }
            Need(Process.GetProcessesByName("BRIROREL").Length == 0, "Close the game and editor before uninstalling a mod.");
            foreach (var _ in Files(folder)) {}
            var savesRoot = Path.Combine(Path.GetDirectoryName(library), "mod-saves");
            // The id was validated by Read, so id/userdata is a safe two-segment relative path.
            var saveTarget = Inside(savesRoot, package.id + "/userdata");
            var saveSource = Inside(folder, "userdata");
            if (Directory.Exists(saveSource)) {
                // It refuses rather than merge with or overwrite an earlier saved copy. Nothing
                // has been moved or deleted yet when this throws.
                Need(!Directory.Exists(saveTarget), "Saved mod data already exists. Resolve the backup before uninstalling.");
                Directory.CreateDirectory(Path.GetDirectoryName(saveTarget));
                // The move happens before the delete, so userdata is already out of the folder
                // when Directory.Delete removes the rest.
                Directory.Move(saveSource, saveTarget);
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returns the folders of the mod and all its parent mods, ordered from the layer nearest
        /// the base game to folder itself. installedFolders plus folder are indexed by package id.
        /// Parents are then followed through requires.id until a layer names brirorel, and that
        /// layer's build range must cover gameBuild. owns is asked for the game entitlement before
        /// anything is read.
        /// </summary>
        public static List<string> Resolve(string folder, IEnumerable<string> installedFolders, int gameBuild, Func<string, bool> owns) {
            Need(owns("brirorel"), "An active BRIROREL game entitlement is required to install or run this mod.");
            var byId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // folder is added so that a mod missing from the installed list can still be resolved.
            // Distinct on the path stops it clashing with itself when it is listed too.
            foreach (var candidate in installedFolders.Concat(new[] { folder }).Distinct(StringComparer.OrdinalIgnoreCase)) {
                var p = Read(candidate);
                // Two folders with the same id would make the parent lookup ambiguous, so any
                // duplicate fails the whole resolve.
                Need(!byId.ContainsKey(p.id), "Duplicate installed mod id: " + p.id);
                byId.Add(p.id, candidate);
            }
            var chain = new List<string>();
            var seen = new HashSet<string>();
            var current = folder;
            for (;;) {
                var p = Read(current);
                // seen catches cycles such as A requiring B and B requiring A. The count cap stops
                // a chain at 16 layers, so the 17th distinct id fails.
                Need(seen.Add(p.id) && seen.Count <= 16, "Cyclic or overly deep mod dependencies.");
                // Prepends, so the chain runs from the layer nearest the base game to the
                // requested mod. For example, A requires B and B requires brirorel, which gives [B, A].
                chain.Insert(0, current);
                // Extension build checks run on every layer in the chain, so a parent's Lua or
                // native gameplay also demands the matching game build.
                if ((p.extensions ?? new ModExtension[0]).Any(e => e.api == "lua-gameplay-v1"))
                    Need(gameBuild >= 446, "This dependency chain uses Lua gameplay and requires BRIROREL build446 or later.");
                if ((p.extensions ?? new ModExtension[0]).Any(e => e.api == "native-gameplay-v1"))
                    Need(gameBuild >= 445, "This dependency chain uses native gameplay and requires BRIROREL build445 or later.");
                // Reaching brirorel ends the walk. Only this last layer's build range is compared
                // with gameBuild.
                if (p.requires.id == "brirorel") {
                    Need(SupportsBuild(gameBuild, p.requires.minimumBuild, p.requires.maximumBuild), "This mod needs BRIROREL " + BuildRange(p.requires.minimumBuild, p.requires.maximumBuild) + "; installed build is " + gameBuild + ".");
                    return chain;
                }
                string next;
                // A parent that is not among the indexed folders stops resolution, and the message
                // names the id the user must install.
                Need(byId.TryGetValue(p.requires.id, out next), "Install required parent mod: " + p.requires.id);
                // Parents are matched by exact version string, which ReadPackage requires to be
                // present for non-brirorel parents.
                Need(Read(next).version == p.requires.version, "Parent mod version mismatch: " + p.requires.id);
                current = next;
            }
        }

        /// <summary>
        /// A minimum is required and must be positive, and maximum 0 means no upper bound. For
        /// example (445, 0) and (445, 450) are valid, while (445, 444) and (0, 0) are not.
        /// </summary>
        public static bool ValidBuildRange(int minimum, int maximum) {
            return minimum > 0 && (maximum == 0 || maximum >= minimum);
        }

        /// <summary>
        /// For example build 446 passes (445, 0) and (445, 450) but fails (447, 0) and (440, 445).
        /// An invalid range supports no build at all.
        /// </summary>
        public static bool SupportsBuild(int build, int minimum, int maximum) {
            return ValidBuildRange(minimum, maximum) && build >= minimum && (maximum == 0 || build <= maximum);
        }

        /// <summary>
        /// For example (445, 0) gives "v445 or newer" and (445, 450) gives "v445–v450".
        /// </summary>
        public static string BuildRange(int minimum, int maximum) {
            return "v" + minimum + (maximum == 0 ? " or newer" : "–v" + maximum);
        }

        /// <summary>
        /// Finds the game build of a runtime folder from three sources in order: a release receipt,
        /// a playtest manifest label, then the folder name itself. The first source that applies
        /// wins. A receipt that is present but fails its checks throws rather than falling through
        /// to the next source.
        /// </summary>
        public static int GameBuild(string runtime) {
            var receipt = Path.Combine(runtime, ".brirorel-release.json");
            if (File.Exists(receipt)) {
                Need(new FileInfo(receipt).Length <= 64 * 1024 * 1024, "Oversized game receipt.");
                // The release directory must be named after the SHA-256 of its receipt, so a
                // receipt moved into a different directory, or edited in place, no longer matches.
                Need(string.Equals(Hash(receipt), new DirectoryInfo(runtime).Name, StringComparison.OrdinalIgnoreCase), "Installed game receipt does not match its release directory. Repair BRIROREL.");
                var envelope = Json().Deserialize<Envelope>(File.ReadAllText(receipt));
                // The receipt is an envelope whose payload is base64-encoded UTF-8 JSON. Only
                // product and sequence are read from it, and sequence serves as the build number.
                var manifest = Json().Deserialize<Manifest>(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)));
                Need(manifest.product == "brirorel" && manifest.sequence > 0, "Invalid dependency game receipt.");
                return manifest.sequence;
            }
            // A playtest manifest whose label has no matching v segment falls through to the
            // folder-name check below.
            var playtest = Path.Combine(runtime, "playtest-manifest.json");
            if (File.Exists(playtest)) {
                var data = Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(playtest));
                var label = Convert.ToString(data["label"]);
                // Takes the digits of a "v" segment bounded by a dash or the string's ends. For
                // example, "brirorel-v446-win" gives 446.
                var match = Regex.Match(label, @"(?:^|-)v(\d+)(?:-|$)");
                if (match.Success) return int.Parse(match.Groups[1].Value);
            }
            // Applies the same pattern to the folder name; for example a folder named
            // brirorel-v445 gives 445.
            var folderMatch = Regex.Match(new DirectoryInfo(runtime).Name, @"(?:^|-)v(\d+)(?:-|$)");
            Need(folderMatch.Success, "Cannot determine dependency game build.");
            return int.Parse(folderMatch.Groups[1].Value);
        }

        /// <summary>
        /// Returns the SHA-256 of the file's contents as 64 uppercase hex digits, which is the form
        /// BitConverter gives once its dashes are removed.
        /// </summary>
        private static string Hash(string path) {
            using (var input = File.OpenRead(path))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }

        /// <summary>
        /// Copies every file under source to the same relative path under target, overwriting
        /// existing files. Each relative path goes through Inside, so an unsafe name stops the
        /// copy. A missing source copies nothing.
        /// </summary>
        private static void CopyTree(string source, string target) {
            foreach (var file in Files(source)) {
                // Files yields paths that begin with source exactly as passed in, so cutting off
                // source plus its separator leaves the relative path.
                string output = Inside(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                File.Copy(file, output, true);
            }
        }

        /// <summary>
        /// Writes the mount file that tells the runtime which folders to layer for this mod, then
        /// returns the mod folder's full path. The chain from Resolve goes into layers unchanged,
        /// base-nearest first, alongside the runtime path and the mod's identity.
        /// </summary>
        public static string Prepare(string folder, string runtime, IEnumerable<string> installed, Func<string, bool> owns) {
            var chain = Resolve(folder, installed, GameBuild(runtime), owns);
            var current = Read(folder);
            // The marker file is how the runtime shows it supports the overlay format written
            // below. Without it, nothing is created.
            Need(File.Exists(Path.Combine(runtime, "mod-machine-overlays-v2.txt")), "Update BRIROREL: this mod requires zero-copy overlay API 2.");
            // If any layer uses blank-v1, not only this mod, the runtime must ship the blank
            // template mod.
            if (chain.Any(layer => (Read(layer).extensions ?? new ModExtension[0]).Any(e => e.api == "blank-v1")))
                Need(File.Exists(Path.Combine(runtime, "mods", "blank", "mod.json")), "Update the engine: this mod requires the blank-v1 template runtime.");
            // Both override folders must exist even when empty, and Restore recreates them the
            // same way.
            Directory.CreateDirectory(Inside(folder, "overrides/definitions"));
            Directory.CreateDirectory(Inside(folder, "overrides/assets"));
            var manifest = new {
                schemaVersion = 2,
                runtime = Path.GetFullPath(runtime),
                id = current.id,
                name = current.name,
                version = current.version,
                map = current.map,
                layers = chain.Select(Path.GetFullPath).ToArray()
            };
            // The mount is written last, after every check has passed, so a mount file exists only
            // for a chain that resolved.
            File.WriteAllText(Inside(folder, ".mod-machine-mount.json"), Json().Serialize(manifest));
            return Path.GetFullPath(folder);
        }
        /// <summary>
        /// Runs a full validating Read and discards the result. Export calls this first, so an
        /// invalid package fails before any archive is created.
        /// </summary>
        public static void Capture(string folder) {
            Read(folder);
        }
        /// <summary>
        /// Prepares a library project for a start, as Play does for the selected mod: a packaged
        /// project gets its mount against the build folder of executable, with the library's other
        /// mods as possible parents, and its folder comes back. A plain project, or none, has
        /// nothing to mount and gives null.
        /// </summary>
        public static string PrepareForStart(string library, string project, string executable, Func<string, bool> owns) {
            // A project.json without a package is a plain project and gets no mount.
            if (project == null || executable == null || MachineProjects.Read(project).package == null) return null;
            // The mod folder is the folder holding project.json, in full-path form so it can be
            // compared below.
            var folder = Path.GetDirectoryName(Path.GetFullPath(project));
            // Staging folders (".install-…", ".import-…") are not mods yet.
            var installed = Directory.GetDirectories(library).Where(d => !Path.GetFileName(d).StartsWith(".") && File.Exists(Path.Combine(d, "mod-package.json")) && !string.Equals(Path.GetFullPath(d), folder, StringComparison.OrdinalIgnoreCase));
            // The runtime is the folder holding the executable. The current mod is left out of
            // installed, so Resolve adds it only once, as the requested mod.
            return Prepare(folder, Path.GetDirectoryName(executable), installed, owns);
        }

        /// <summary>
        /// Puts back what Prepare set up in a prepared mod folder after other tools ran over it: the
        /// overlay folders are created again, and the mount must still name an existing runtime and
        /// existing layers. A null folder (nothing was prepared) is left alone.
        /// </summary>
        public static void Restore(string folder) {
            if (folder == null) return;
            Directory.CreateDirectory(Inside(folder, "overrides/definitions"));
            Directory.CreateDirectory(Inside(folder, "overrides/assets"));
            // Only the mount's existence and the folders it names are checked. Its content is not
            // compared with a fresh Resolve.
            var mountPath = Inside(folder, ".mod-machine-mount.json");
            Need(File.Exists(mountPath), "The mod lost its start preparation. Start it again.");
            var mount = Json().Deserialize<Mount>(File.ReadAllText(mountPath));
            // A missing runtime or layers field counts as empty, so a mount with no layers passes
            // on the runtime check alone.
            Need(mount != null && Directory.Exists(mount.runtime ?? "") && (mount.layers ?? new string[0]).All(Directory.Exists), "The mod's runtime or a parent layer is gone. Start it again.");
        }

        /// <summary>
        /// Keeps the mounts of the library's prepared mods in step with the build they start from.
        /// With a workspace each mount is re-pointed at the workspace's current playtest build
        /// (build/playtest-current.txt, same pointer rule as the library's Runtime). Without one, a
        /// mount whose runtime folder no longer exists is removed, so no mod mounts onto a removed
        /// build; the next Prepare writes it again.
        /// </summary>
        public static void Sync(string workspace, string library) {
            // A missing library has no mounts to keep in step.
            if (!Directory.Exists(library)) return;
            string runtime = null;
            if (workspace != null) {
                // The pointer file must exist when a workspace is given. Its trimmed text names
                // one folder under build/playtests.
                string pointer = File.ReadAllText(Path.Combine(workspace, "build", "playtest-current.txt")).Trim();
                // Only letters, digits and dashes are allowed, up to 80 characters. The pointer
                // therefore cannot hold separators or dots and stays a single folder name.
                Need(pointer.Length > 0 && pointer.Length <= 80 && pointer.All(c => char.IsLetterOrDigit(c) || c == '-'), "Invalid local build pointer.");
                runtime = Path.GetFullPath(Path.Combine(workspace, "build", "playtests", pointer));
            }
            foreach (var folder in Directory.GetDirectories(library)) {
                var mountPath = Path.Combine(folder, ".mod-machine-mount.json");
                if (!File.Exists(mountPath)) continue;
                var mount = Json().Deserialize<Mount>(File.ReadAllText(mountPath));
                // With a workspace, only runtime is rewritten, and layers, identity and
                // schemaVersion are kept as read. A mount that deserializes to null is deleted in
                // either case.
                if (runtime != null && mount != null) { mount.runtime = runtime; File.WriteAllText(mountPath, Json().Serialize(mount)); }
                else if (mount == null || !Directory.Exists(mount.runtime ?? "")) File.Delete(mountPath);
            }
        }

        /// <summary>
        /// Checks a mod project's package the way a full Read does, without throwing: Ok, or not Ok
        /// with the reason. project is the mod folder or its project.json.
        /// </summary>
        public static ModScan Scan(string project) {
            // A path to an existing file is taken as project.json, and its folder is checked.
            // Anything else is taken to be the folder itself.
            string folder = File.Exists(project) ? Path.GetDirectoryName(project) : project;
            // Only IOException is turned into a result, and that is the type Need throws for
            // validation failures.
            try { Read(folder); return new ModScan { Ok = true }; }
            catch (IOException e) { return new ModScan { Ok = false, Message = e.Message }; }
        }
        public sealed class ModScan { public bool Ok; public string Message; }
        /// <summary>
        /// The .mod-machine-mount.json document Prepare writes, in the same field order.
        /// </summary>
        private sealed class Mount { public int schemaVersion; public string runtime, id, name, version, map; public string[] layers; }
        /// <summary>
        /// Copies the file a mod currently inherits at relative into its own overrides folder so it
        /// can be edited, then returns the new override path. The inherited file is the nearest
        /// parent layer's override, or else the base game's copy.
        /// </summary>
        public static string CopyForEdit(string folder, string runtime, IEnumerable<string> installed, Func<string, bool> owns, string relative) {
            var chain = Resolve(folder, installed, GameBuild(runtime), owns);
            Need(relative.StartsWith("definitions/") || relative.StartsWith("assets/"), "Choose definitions/... or assets/... to copy for editing.");
            string target = Inside(folder, "overrides/" + relative);
            Need(!File.Exists(target), "An override already exists. Edit it directly.");
            string source = null;
            // Walks from the requested mod toward the base. The first candidate is this mod's own
            // target, already known to be absent, so the nearest parent override wins; for chain
            // [B, A], B's override is used when A has none.
            for (int i = chain.Count - 1; i >= 0; i--) {
                string candidate = Inside(chain[i], "overrides/" + relative);
                if (File.Exists(candidate)) { source = candidate; break; }
            }
            // With no layer override, definitions come from the base brirorel mod folder and assets
            // from the runtime root.
            if (source == null) source = relative.StartsWith("definitions/") ? Inside(Path.Combine(runtime, "mods", "brirorel"), relative) : Inside(runtime, relative);
            Need(File.Exists(source), "Inherited file not found: " + relative);
            string ext = Path.GetExtension(source).ToLowerInvariant();
            // Definitions must be JSON. Assets may use the listed data, image and audio types, the
            // same list ReadPackage accepts under assets/.
            Need(relative.StartsWith("definitions/") ? ext == ".json" : new[] { ".json", ".dctex", ".dcmesh", ".dcskin", ".dcanim", ".dcf", ".dcheight", ".dcvol", ".wav", ".png", ".jpg", ".ogg" }.Contains(ext), "Only supported content can be copied.");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Passing false for overwrite keeps any file that appeared at target after the earlier
            // existence check.
            File.Copy(source, target, false);
            return target;
        }
        /// <summary>
        /// Installs the package in source into library/&lt;id&gt; and returns the path of the
        /// project.json written there. Only listed content is copied into a staging folder, which
        /// then replaces any existing install. The old folder is kept under mod-backups, and its
        /// userdata carries over. update allows replacing an existing install, which must be older
        /// unless repair is set.
        /// </summary>
        public static string Install(string source, string library, string runtime, IEnumerable<string> installed, Func<string, bool> owns, bool update = false, bool repair = false) {
            var package = Read(source);
            var target = Inside(library, package.id);
            // The target's own current folder is left out of installed, so an update does not
            // count its old copy as a duplicate id.
            Resolve(source, installed.Where(x => !string.Equals(Path.GetFullPath(x), target, StringComparison.OrdinalIgnoreCase)), GameBuild(runtime), owns);
            Need(update || !Directory.Exists(target), "This mod is already installed. Edit the existing package or use a new id.");
            // Versions compare numerically, so 1.10 is newer than 1.9. An equal version is refused
            // unless repair is set.
            if (Directory.Exists(target)) Need(repair || new Version(Read(target).version) < new Version(package.version), "This mod is already current or newer. Local edits are preserved.");
            Need(File.Exists(Path.Combine(runtime, "mod-machine-overlays-v2.txt")), "Update BRIROREL before installing dependency mods.");
            // Staging inside the library keeps the later Directory.Move calls on one volume. The
            // leading dot keeps PrepareForStart from treating the staging folder as a mod.
            var temporary = Inside(library, ".install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            try {
                File.Copy(Inside(source, "mod-package.json"), Path.Combine(temporary, "mod-package.json"));
                CopyTree(Path.Combine(source, "overrides"), Path.Combine(temporary, "overrides"));
                // Utility files are copied only for the package whose id is buggyracer, and only
                // when they are present.
                foreach (var utilityPath in new[] { "utilities/BUGGYRACER-Server.zip", "utilities/README.md" }) {
                    if (package.id == "buggyracer" && File.Exists(Inside(source, utilityPath))) {
                        var utilityTarget = Inside(temporary, utilityPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(utilityTarget));
                        File.Copy(Inside(source, utilityPath), utilityTarget);
                    }
                }
                foreach (var extension in package.extensions ?? new ModExtension[0]) { var output = Inside(temporary, extension.document); Directory.CreateDirectory(Path.GetDirectoryName(output)); File.Copy(Inside(source, extension.document), output, true); }
                foreach (var document in new[] { "README.md", "AGENTS.md" }) if (File.Exists(Inside(source, document))) File.Copy(Inside(source, document), Inside(temporary, document));
                CopyTree(Path.Combine(source, ".agents", "skills"), Path.Combine(temporary, ".agents", "skills"));
                // The installed project.json is generated from the package, and only these four
                // fields are set.
                var installedProject = new MachineProject { name = package.name, kind = "Mod", map = package.map, package = "mod-package.json" };
                File.WriteAllText(Path.Combine(temporary, "project.json"), Json().Serialize(installedProject));
                // backup records where the old install went. replaced records that staging has
                // become target, so the rollback knows what to undo.
                string backup = null; bool replaced = false;
                try {
                    if (Directory.Exists(target)) {
                        // Each backup name gets a UTC timestamp and a GUID, so repeated updates of
                        // the same id get distinct folders.
                        var backups = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(library)), "mod-backups");
                        backup = Inside(backups, package.id + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(backups);
                        Directory.Move(target, backup);
                    }
                    Directory.Move(temporary, target); replaced = true;
                    // Userdata from the replaced install follows the mod into the new folder.
                    if (backup != null && Directory.Exists(Inside(backup, "userdata"))) Directory.Move(Inside(backup, "userdata"), Inside(target, "userdata"));
                    var restoredSaves = Inside(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(library)), "mod-saves"), package.id + "/userdata");
                    // Userdata saved by Uninstall under mod-saves is moved back in only when no
                    // previous install was replaced.
                    if (backup == null && Directory.Exists(restoredSaves)) Directory.Move(restoredSaves, Inside(target, "userdata"));
                } catch {
                    // The rollback first moves the new folder back to staging, where finally
                    // deletes it, and then returns the old install to target.
                    if (replaced) Directory.Move(target, temporary);
                    if (backup != null && Directory.Exists(backup)) Directory.Move(backup, target);
                    throw;
                }
                return Path.Combine(target, "project.json");
            } finally {
                // After a success, staging was moved away and nothing is left here. After a
                // failure, it holds the rolled-back new copy. Inside rechecks that the name is a
                // plain, unlinked segment under library before the recursive delete.
                if (Directory.Exists(temporary)) { Inside(library, Path.GetFileName(temporary)); Directory.Delete(temporary, true); }
            }
        }

        /// <summary>
        /// Packs the mod's distributable files into &lt;id&gt;-&lt;version&gt;.mmmod.zip inside the
        /// mod folder and returns its path. The entry set follows the same lists Install copies
        /// from: manifest, utilities, overrides, extension documents, README and AGENTS files, and
        /// skills.
        /// </summary>
        public static string Export(string folder) {
            Capture(folder);
            var package = Read(folder);
            var output = Inside(folder, package.id + "-" + package.version + ".mmmod.zip");
            var entries = new List<string> { Inside(folder, "mod-package.json") };
            foreach (var utilityPath in new[] { "utilities/BUGGYRACER-Server.zip", "utilities/README.md" })
                if (package.id == "buggyracer" && File.Exists(Inside(folder, utilityPath))) entries.Add(Inside(folder, utilityPath));
            entries.AddRange(Files(Path.Combine(folder, "overrides")));
            foreach (var extension in package.extensions ?? new ModExtension[0]) entries.Add(Inside(folder, extension.document));
            foreach (var document in new[] { "README.md", "AGENTS.md" }) if (File.Exists(Inside(folder, document))) entries.Add(Inside(folder, document));
            entries.AddRange(Files(Path.Combine(folder, ".agents", "skills")));
            // CreateNew fails if an archive for this id and version already exists, so an existing
            // archive is never overwritten.
            using (var stream = new FileStream(output, FileMode.CreateNew))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create)) {
                // Duplicates are removed, such as an extension document also found under
                // overrides, and ordinal sorting fixes the order of entries.
                foreach (var file in entries.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal)) {
                    // Entry names are relative to the mod folder with forward slashes, the form
                    // InstallArchive passes back through Inside.
                    var relative = file.Substring(Path.GetFullPath(folder).Length + 1).Replace('\\', '/');
                    var entry = archive.CreateEntry(relative, CompressionLevel.Optimal);
                    // Every entry gets the same fixed timestamp. Together with the sorted order,
                    // exports of identical files produce identical entry names, order and times.
                    entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (var input = File.OpenRead(file))
                    using (var outputStream = entry.Open()) input.CopyTo(outputStream);
                }
            }
            return output;
        }
        /// <summary>
        /// Extracts a package archive into a hidden .import- staging folder and checks it against
        /// the expected catalog identity when one is given. It then installs from there through
        /// Install, which copies out into its own staging. The .import- folder is deleted in
        /// finally.
        /// </summary>
        public static string InstallArchive(string archive, string library, string runtime, IEnumerable<string> installed, Func<string, bool> owns, bool update = false, string expectedId = null, string expectedVersion = null, bool repair = false) {
            Need(owns("brirorel"), "An active BRIROREL entitlement is required.");
            var temporary = Inside(library, ".import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            try {
                using (var input = File.OpenRead(archive))
                using (var zip = new ZipArchive(input, ZipArchiveMode.Read)) {
                    Need(zip.Entries.Count <= 100000, "Too many package entries.");
                    long total = 0;
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in zip.Entries) {
                        // Directory entries are skipped, because folders are created from the file
                        // paths instead.
                        if (entry.FullName.EndsWith("/")) continue;
                        // Each entry name must be a safe relative path under staging, so an entry
                        // like ../x or an absolute path fails before anything is written.
                        string output = Inside(temporary, entry.FullName);
                        // Names are compared as full paths, ignoring case, so a/B.json and
                        // A/b.json collide too.
                        Need(names.Add(output), "Duplicate package filename.");
                        total += entry.Length;
                        // The running total uses declared sizes, so the 32 GiB limit stops
                        // extraction before an oversized entry is written.
                        Need(entry.Length >= 0 && total <= 32L * 1024 * 1024 * 1024, "Package exceeds 32 GiB extracted limit.");
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        using (var source = entry.Open())
                        using (var destination = new FileStream(output, FileMode.CreateNew)) {
                            var buffer = new byte[65536]; long done = 0; int read;
                            // Declared sizes are checked against the bytes actually read: reading
                            // past the declared length fails mid-copy, and stopping short fails
                            // just after.
                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { done += read; Need(done <= entry.Length, "Invalid package entry size."); destination.Write(buffer, 0, read); }
                            Need(done == entry.Length, "Truncated package entry.");
                        }
                    }
                }
                var package = Read(temporary);
                // With expectedId set, both id and version must equal the expected values.
                // expectedVersion is compared even if it is null.
                Need(expectedId == null || (package.id == expectedId && package.version == expectedVersion), "Downloaded package does not match the signed catalog.");
                return Install(temporary, library, runtime, installed, owns, update, repair);
            } finally { Inside(library, Path.GetFileName(temporary)); Directory.Delete(temporary, true); }
        }
        /// <summary>
        /// metadataGate guards metadataCache and metadataOrder together.
        /// </summary>
        private static readonly object metadataGate = new object();
        private static readonly Dictionary<string, MetadataEntry> metadataCache = new Dictionary<string, MetadataEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each cached path appears here once, in insertion order, and that order decides eviction.
        /// </summary>
        private static readonly Queue<string> metadataOrder = new Queue<string>();

        /// <summary>
        /// Identifies a file version by its last write time in ticks and its length; a missing file
        /// gives "missing". An edit that leaves both unchanged is not noticed.
        /// </summary>
        internal static string MetadataStamp(string path) {
            FileInfo f = new FileInfo(path);
            if (!f.Exists) return "missing";
            return f.LastWriteTimeUtc.Ticks + ":" + f.Length;
        }
        /// <summary>
        /// Returns the package in folder without the content checks, cached by manifest path and
        /// stamp. A cache hit returns a copy. A miss reads the file and caches it only if the stamp
        /// is unchanged after the read, so a file edited mid-read is not stored under the older
        /// stamp.
        /// </summary>
        public static ModPackage ReadMetadata(string folder) {
            string path = Inside(folder, "mod-package.json");
            string stamp = MetadataStamp(path);
            lock (metadataGate) {
                MetadataEntry cached;
                if (metadataCache.TryGetValue(path, out cached) && cached.stamp == stamp)
                    return CopyMetadata(cached.package);
                ModPackage loaded = ReadPackage(folder, false);
                if (MetadataStamp(path) == stamp) {
                    if (!metadataCache.ContainsKey(path)) {
                        // At 4096 entries, the first-inserted path is evicted, however recently it
                        // was read.
                        if (metadataCache.Count >= 4096) metadataCache.Remove(metadataOrder.Dequeue());
                        metadataOrder.Enqueue(path);
                    }
                    // A changed stamp replaces the entry in place, and the path keeps its queue
                    // position.
                    metadataCache[path] = new MetadataEntry { stamp = stamp, package = loaded };
                }
                // Callers get their own copy, so changing a returned package cannot alter the
                // cache.
                return CopyMetadata(loaded);
            }
        }

        /// <summary>
        /// requires is copied without a null check, because ReadPackage refuses any package that
        /// lacks it.
        /// </summary>
        private static ModPackage CopyMetadata(ModPackage p) {
            return new ModPackage { schemaVersion=p.schemaVersion, id=p.id, name=p.name, version=p.version, publisher=p.publisher, map=p.map,
                requires=new ModRequirement{ id=p.requires.id, version=p.requires.version, minimumBuild=p.requires.minimumBuild, maximumBuild=p.requires.maximumBuild },
                extensions=p.extensions == null ? null : p.extensions.Select(e=>new ModExtension{ api=e.api, document=e.document }).ToArray() };
        }
        private sealed class MetadataEntry { public string stamp; public ModPackage package; }

        /// <summary>
        /// Runs full validation: besides the manifest, it checks extension documents, the Lua entry
        /// script and every file under overrides.
        /// </summary>
        public static ModPackage Read(string folder) { return ReadPackage(folder, true); }

        /// <summary>
        /// Reads and validates mod-package.json in folder and returns it, throwing through Need on
        /// any failure. With validateContent false, only the manifest itself is checked and no
        /// other file is opened.
        /// </summary>
        private static ModPackage ReadPackage(string folder, bool validateContent) {
            string manifestPath = Inside(folder, "mod-package.json");
            Need(File.Exists(manifestPath) && new FileInfo(manifestPath).Length <= 64 * 1024, "Missing or oversized mod-package.json.");
            ModPackage p = Json().Deserialize<ModPackage>(File.ReadAllText(manifestPath));
            // "brirorel" is reserved for the base game as a parent id.
            Version version; Need(p != null && p.schemaVersion == 2 && ValidId(p.id) && p.id != "brirorel" && !string.IsNullOrWhiteSpace(p.name) && p.name.Length <= 48 && Version.TryParse(p.version, out version), "Invalid mod identity/version.");
            Need(p.requires != null && ValidId(p.requires.id) && p.requires.id != p.id, "A mod must declare its parent.");
            Need(ValidId(p.map), "Invalid map id.");
            // A brirorel parent is bounded by build range. A mod parent is pinned by exact version.
            if (p.requires.id == "brirorel") {
                Need(ValidBuildRange(p.requires.minimumBuild, p.requires.maximumBuild), "Declare a minimum BRIROREL build; an optional maximum must not be below it.");
            } else {
                Need(Version.TryParse(p.requires.version, out version), "Parent mods require an exact package version.");
            }
            // Each supported API is bound to one document path under overrides/definitions, and
            // blank-v1 and blank-input-v1 share one.
            var extensionDocuments = new Dictionary<string, string> { { "blank-v1", "Gameplay/Blank.json" }, { "blank-input-v1", "Gameplay/Blank.json" }, { "native-gameplay-v1", "Gameplay/Native.json" }, { "lua-gameplay-v1", "Gameplay/Lua.json" }, { "game-modes-v1", "Gameplay/Modes.json" }, { "ai-vehicle-hill-v1", "Gameplay/VehicleHillAI.json" }, { "weapons-v1", "Infantry/ModMachine/infantry.json" }, { "animation-v1", "Infantry/ModMachine/characters.json" } };
            var apis = new HashSet<string>();
            Need(p.extensions == null || p.extensions.Length <= 16, "Too many engine extensions.");
            foreach (var extension in p.extensions ?? new ModExtension[0]) {
                string expectedDocument = null;
                Need(extension != null && extension.api != null && extensionDocuments.TryGetValue(extension.api, out expectedDocument), "Unsupported engine extension API. Update Mod Machine or the mod.");
                Need(apis.Add(extension.api), "Duplicate engine extension API.");
                // A mod sitting directly on the base game must already declare a minimum build
                // high enough for Lua or native gameplay. Deeper mods are checked by Resolve
                // against the actual build.
                if (extension.api == "lua-gameplay-v1" && p.requires.id == "brirorel") Need(p.requires.minimumBuild >= 446, "Lua gameplay requires BRIROREL build446 or later.");
                if (extension.api == "native-gameplay-v1" && p.requires.id == "brirorel") Need(p.requires.minimumBuild >= 445, "Native gameplay requires BRIROREL build445 or later.");
                // For example, lua-gameplay-v1 must name exactly
                // overrides/definitions/Gameplay/Lua.json.
                Need(extension.document == "overrides/definitions/" + expectedDocument, "Extension must use its editor-owned definition path.");
                if (!validateContent) continue;
                string document = Inside(folder, extension.document);
                Need(File.Exists(document) && new FileInfo(document).Length <= 64 * 1024 * 1024, "Missing or oversized extension document.");
                Need(Json().DeserializeObject(File.ReadAllText(document)) is Dictionary<string, object>, "Extension document must be an object.");
                if (extension.api == "lua-gameplay-v1") {
                    var lua = (Dictionary<string, object>)Json().DeserializeObject(File.ReadAllText(document));
                    object schema, abi, scriptValue;
                    Need(lua.TryGetValue("schemaVersion", out schema) && Convert.ToString(schema) == "1" && lua.TryGetValue("abi", out abi) && Convert.ToString(abi) == "1", "Lua gameplay requires schemaVersion/abi 1.");
                    Need(lua.TryGetValue("script", out scriptValue) && scriptValue is string, "Lua gameplay requires a script filename.");
                    string script = (string)scriptValue;
                    // The script must be a bare file name ending in .lua, such as main.lua. It is
                    // looked up in the Gameplay/Lua folder beside the manifest.
                    Need(script == Path.GetFileName(script) && script.IndexOfAny(new[] { '/', '\\', ':', '\0' }) < 0 && Path.GetExtension(script) == ".lua", "Lua script must be a local .lua filename.");
                    string scriptPath = Inside(folder, "overrides/definitions/Gameplay/Lua/" + script);
                    Need(File.Exists(scriptPath) && new FileInfo(scriptPath).Length > 0 && new FileInfo(scriptPath).Length <= 64 * 1024, "Missing or oversized Lua entry script.");
                }
            }
            // Lua and native gameplay exclude each other within one layer, as declared APIs here
            // and, with content checks, as documents on disk.
            Need(!apis.Contains("lua-gameplay-v1") || !apis.Contains("native-gameplay-v1"), "Choose Lua or native gameplay per mod layer.");
            if (validateContent) Need(!File.Exists(Inside(folder, "overrides/definitions/Gameplay/Lua.json")) || !File.Exists(Inside(folder, "overrides/definitions/Gameplay/Native.json")), "A mod layer cannot contain both Lua and native gameplay manifests.");
            // Every file under overrides must match one rule. For example,
            // definitions/Gameplay/Lua/main.lua needs lua-gameplay-v1 and
            // definitions/Gameplay/Native/x.dll needs native-gameplay-v1. A .json anywhere under
            // definitions/ is allowed, and assets/t.png passes the asset extension list.
            if (validateContent) foreach (var file in Files(Path.Combine(folder, "overrides"))) {
                var relative = file.Substring(Path.Combine(folder, "overrides").Length + 1).Replace('\\', '/');
                Need((relative.StartsWith("definitions/Gameplay/Lua/", StringComparison.Ordinal) && Path.GetExtension(file) == ".lua" && apis.Contains("lua-gameplay-v1")) ||
                     (relative.StartsWith("definitions/Gameplay/Native/", StringComparison.Ordinal) && Path.GetExtension(file) == ".dll" && apis.Contains("native-gameplay-v1")) ||
                     (relative.StartsWith("definitions/") && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) ||
                     (relative.StartsWith("assets/") && new[] { ".json", ".dctex", ".dcmesh", ".dcskin", ".dcanim", ".dcf", ".dcheight", ".dcvol", ".wav", ".png", ".jpg", ".ogg" }.Contains(Path.GetExtension(file).ToLowerInvariant())),
                    "Only supported data overrides and declared Gameplay/Native DLLs are allowed: " + relative);
            }
            return p;
        }

        /// <summary>
        /// Creates a new serializer on each call, allowing JSON up to 64 MiB and nesting up to 128
        /// levels.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength=64*1024*1024, RecursionLimit=128 }; }
        /// <summary>
        /// Validation failures throughout this class go through here as an IOException carrying a
        /// user-facing message.
        /// </summary>
        private static void Need(bool ok, string message) { if (!ok) throw new IOException(message); }
        /// <summary>
        /// Ids start with a lowercase letter and hold at most 64 lowercase letters, digits and
        /// dashes; for example my-mod passes, while My-mod and 1mod fail. Windows device names such
        /// as con or com1 are refused, since they cannot serve as folder names.
        /// </summary>
        public static bool ValidId(string id) { return id != null && Regex.IsMatch(id, "^[a-z][a-z0-9-]{0,63}$") && new[] { "con", "prn", "aux", "nul" }.Contains(id) == false && !Regex.IsMatch(id, "^(com|lpt)[0-9]$"); }
        /// <summary>
        /// Resolves relative under root and returns the full path, or throws. Each segment must be
        /// non-empty, not . or .., free of invalid file-name characters, and not end in a dot or
        /// space. The result must stay below root, and it and its existing ancestors down to root
        /// must not be links. For example, root C:\Mods with a/b.json gives C:\Mods\a\b.json, while
        /// a/../b throws.
        /// </summary>
        public static string Inside(string root, string relative) {
            Need(!string.IsNullOrEmpty(relative) && !Path.IsPathRooted(relative), "Package paths must be relative.");
            var normalized = relative.Replace('\\', '/');
            foreach (var part in normalized.Split('/')) Need(part.Length > 0 && part != "." && part != ".." && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !part.EndsWith(".") && !part.EndsWith(" "), "Unsafe package path.");
            root = Path.GetFullPath(root);
            var path = Path.GetFullPath(Path.Combine(root, relative));
            // The added separator keeps a sibling such as C:\Mods2 from passing as inside C:\Mods.
            Need(path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Package path escapes its folder.");
            // Walks up from the result through each ancestor while it is at least as long as root,
            // so root itself is checked too. Paths that do not exist yet are skipped.
            for (var current = path; current != null && current.Length >= root.Length; current = Path.GetDirectoryName(current))
                if (File.Exists(current) || Directory.Exists(current)) Need((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "Linked mod paths are not supported.");
            return path;
        }
        /// <summary>
        /// Lazily yields every file under root depth first, each folder's files before its
        /// subfolders, and a missing root yields nothing. Link checks run as enumeration reaches
        /// each folder and file, so a caller only gets them by enumerating.
        /// </summary>
        private static IEnumerable<string> Files(string root) {
            if (!Directory.Exists(root)) yield break;
            Need((File.GetAttributes(root) & FileAttributes.ReparsePoint) == 0, "Linked package folder.");
            foreach (var file in Directory.GetFiles(root)) { Need((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0, "Linked package file."); yield return file; }
            foreach (var directory in Directory.GetDirectories(root))
                foreach (var file in Files(directory)) yield return file;
        }
    }
}
