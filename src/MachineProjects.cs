using System;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace BRIROREL.Distribution {
/// <summary>
/// Lowercase fields match the JSON keys read and written by JavaScriptSerializer.
/// The [ScriptIgnore] fields are display state filled in by the library; project.json never holds them.
/// </summary>
public sealed class MachineProject { public int schema = 1; public string name, kind, map, template = "brirorel-combined-arms", dependency = "brirorel", package, publisher, ownerUserId; public bool userCreated; [ScriptIgnore] public string path, title, status, banner; [ScriptIgnore] public bool needsAccess; }
public static class MachineProjects {
 public static readonly string[] Maps = {"desert-shield", "demo-01", "demo-02"};
 public static string SharedLibraries => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "local-libraries.json");
 /// <summary>
 /// A missing index means no extra libraries. Files over 256 KiB, more than 256 roots or any
 /// relative root are rejected. Roots come back normalised and de-duplicated regardless of case.
 /// </summary>
 public static string[] LibraryRoots(string registry) { if (!File.Exists(registry)) return new string[0]; if (new FileInfo(registry).Length > 262144) throw new IOException("Local library index is too large."); string[] roots = new JavaScriptSerializer().Deserialize<string[]>(File.ReadAllText(registry)); if (roots == null || roots.Length > 256 || roots.Any(r => string.IsNullOrWhiteSpace(r) || !Path.IsPathRooted(r))) throw new IOException("Invalid local library index."); return roots.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
 /// <summary>
 /// Writes a uniquely named temp file, then replaces or moves it, so a reader sees the old list or
 /// the new one but never a partial write.
 /// </summary>
 public static void RegisterLibrary(string registry, string root) { root = Path.GetFullPath(root); if (!Directory.Exists(root)) throw new IOException("Local library folder does not exist."); string[] roots = LibraryRoots(registry); if (roots.Contains(root, StringComparer.OrdinalIgnoreCase)) return; if (roots.Length >= 256) throw new IOException("Too many local libraries."); Directory.CreateDirectory(Path.GetDirectoryName(registry)); string temp = registry + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temp, new JavaScriptSerializer().Serialize(roots.Concat(new[] { root }).ToArray())); if (File.Exists(registry)) File.Replace(temp, registry, null); else File.Move(temp, registry); }
 /// <summary>
 /// The primary root always comes first. A bad index only raises a warning, so the primary library
 /// still loads.
 /// </summary>
 public static List<string> Discover(string primary, string registry, Action<string> warning) {
  List<string> roots = new List<string> { Path.GetFullPath(primary) };
  try { roots.AddRange(LibraryRoots(registry)); } catch (Exception ex) { warning(ex.Message); }
  var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  foreach (string parent in roots.Distinct(StringComparer.OrdinalIgnoreCase)) {
   if (!Directory.Exists(parent)) continue; // One unavailable library cannot hide projects from another.
   string[] children; try { children = Directory.GetDirectories(parent); } catch (Exception ex) { warning(ex.Message); continue; }
   // Packaged projects are keyed by mod id, so one mod in several libraries appears once. A
   // user-created copy outside the primary root wins. Unpackaged projects are keyed by their path.
   foreach (string dir in children) { string document = Path.Combine(dir, "project.json"); if (!File.Exists(document)) continue; try { MachineProject project = ReadForDisplay(document); string key = project.package == null ? "path:" + document : "mod:" + MachineMods.ReadMetadata(dir).id; names[document] = project.name; if (!paths.ContainsKey(key) || (project.userCreated && !string.Equals(parent, primary, StringComparison.OrdinalIgnoreCase))) paths[key] = document; } catch (Exception ex) { warning("Skipped invalid project: " + ex.Message); } }
  }
  return paths.Values.OrderBy(p => names[p], StringComparer.CurrentCultureIgnoreCase).ToList();
 }
 public static bool IsOwnedBy(MachineProject project, string userId) { return project != null && project.userCreated && !string.IsNullOrWhiteSpace(userId) && string.Equals(project.ownerUserId, userId, StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// The library installed and imported mods go to outside a development workspace: the primary
 /// library of an installed launcher (%LOCALAPPDATA%\ModMachine\projects).
 /// </summary>
 public static string ImportedLibrary => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "projects");
 /// <summary>
 /// Makes a project that was just (re)installed show in the library: a project folder (or its
 /// project.json) outside the primary library registers its own library folder in the shared index,
 /// which Discover reads. A project inside the primary library needs nothing.
 /// </summary>
 public static void RegisterProjectLibrary(string library, string project, string name) {
  string folder = File.Exists(project) ? Path.GetDirectoryName(Path.GetFullPath(project)) : Path.GetFullPath(project);
  if (!File.Exists(Path.Combine(folder, "project.json"))) throw new IOException(name + " has no project.json in " + folder + ".");
  string parent = Path.GetDirectoryName(folder);
  if (!string.Equals(parent.TrimEnd('\\', '/'), Path.GetFullPath(library).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) RegisterLibrary(SharedLibraries, parent);
 }
 /// <summary>
 /// The name to show for a project: the "name" of the package document when it exists and names
 /// one, else the name in the project's project.json (project is the folder or that file).
 /// </summary>
 public static string Name(string project, string packageJson) {
  if (File.Exists(packageJson)) {
   var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(packageJson)); object name;
   if (data != null && data.TryGetValue("name", out name) && name is string && !string.IsNullOrWhiteSpace((string)name)) return (string)name;
  }
  return ReadForDisplay(File.Exists(project) ? project : Path.Combine(project, "project.json")).name;
 }
 sealed class DisplayEntry { public string stamp; public MachineProject project; }
 /// <summary>
 /// The display cache holds at most 4096 paths and evicts the oldest first.
 /// </summary>
 static readonly object displayGate = new object(); static readonly Dictionary<string, DisplayEntry> displayCache = new Dictionary<string, DisplayEntry>(StringComparer.OrdinalIgnoreCase); static readonly Queue<string> displayOrder = new Queue<string>();
 public static MachineProject ReadForDisplay(string path) {
  path = Path.GetFullPath(path);
  string packagePath = Path.Combine(Path.GetDirectoryName(path), "mod-package.json");
  string stamp = MachineMods.MetadataStamp(path) + "|" + MachineMods.MetadataStamp(packagePath);
  // Stamps are taken again after reading. The result is cached only if neither file changed
  // meanwhile. Callers get copies so the cached object is never modified.
  lock (displayGate) { DisplayEntry entry; if (displayCache.TryGetValue(path, out entry) && entry.stamp == stamp) return CopyDisplay(entry.project); MachineProject project = ReadProject(path, false); if (stamp == MachineMods.MetadataStamp(path) + "|" + MachineMods.MetadataStamp(packagePath)) { if (!displayCache.ContainsKey(path)) { if (displayCache.Count >= 4096) displayCache.Remove(displayOrder.Dequeue()); displayOrder.Enqueue(path); } displayCache[path] = new DisplayEntry { stamp = stamp, project = project }; } return CopyDisplay(project); }
 }
 static MachineProject CopyDisplay(MachineProject p) { return new MachineProject { schema = p.schema, name = p.name, kind = p.kind, map = p.map, template = p.template, dependency = p.dependency, package = p.package, publisher = p.publisher, ownerUserId = p.ownerUserId, userCreated = p.userCreated }; }
 public static MachineProject Read(string path) { return ReadProject(path, true); }
 /// <summary>
 /// Caps documents at 16 KiB. Only schema 1, the one template and dependency, and the three kinds
 /// are allowed. Packaged projects must name mod-package.json, and their map must match the
 /// package's.
 /// </summary>
 static MachineProject ReadProject(string path, bool validateContent) { if (new FileInfo(path).Length > 16384) throw new IOException("Project document is too large."); MachineProject p = new JavaScriptSerializer().Deserialize<MachineProject>(File.ReadAllText(path)); if (p == null || p.schema != 1 || string.IsNullOrWhiteSpace(p.name) || p.name.Length > 64 || !new[] {"Game","Mod","Mode"}.Contains(p.kind) || (p.package == null ? !Maps.Contains(p.map) : !MachineMods.ValidId(p.map)) || p.template != "brirorel-combined-arms" || p.dependency != "brirorel") throw new IOException("Unsupported project template or invalid project document."); if (p.package != null) { if (p.package != "mod-package.json") throw new IOException("Invalid mod package path."); ModPackage package = validateContent ? MachineMods.Read(Path.GetDirectoryName(path)) : MachineMods.ReadMetadata(Path.GetDirectoryName(path)); if (p.map != package.map) throw new IOException("Project map does not match its mod package."); } return p; }
 public static string Create(string root, string name, string kind, string map) {
  name = name.Trim(); if (name.Length == 0 || name.Length > 64 || name.Any(char.IsControl)) throw new ArgumentException("Use a project name between 1 and 64 characters."); if (!new[] { "Game", "Mod", "Mode" }.Contains(kind) || !Maps.Contains(map)) throw new ArgumentException("Choose a supported project type and map.");
  // A GUID folder name keeps project names out of paths and avoids collisions.
  string dir = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); string document = Path.Combine(dir, "project.json");
  // Writes to .tmp and then moves it, so project.json only ever appears complete.
  MachineProject project = new MachineProject { name=name, kind=kind, map=map }; File.WriteAllText(document + ".tmp", new JavaScriptSerializer().Serialize(project)); File.Move(document + ".tmp", document); Directory.CreateDirectory(Path.Combine(dir, "userdata")); return document;
 }
 /// <summary>
 /// The project documents of the library that belongs to a launcher in appDirectory: the primary
 /// library (the workspace's userdata\mod-machine\projects when a development workspace encloses
 /// the launcher, else %LOCALAPPDATA%\ModMachine\projects) plus the registered shared libraries.
 /// Invalid projects and an unreadable index are skipped, as Discover does.
 /// </summary>
 public static IEnumerable<string> ProjectDocuments(string appDirectory) {
  string primary = null;
  for (DirectoryInfo d = new DirectoryInfo(appDirectory); d != null; d = d.Parent)
   if (File.Exists(Path.Combine(d.FullName, "CMakeLists.txt")) && Directory.Exists(Path.Combine(d.FullName, "mods"))) { primary = Path.Combine(d.FullName, "userdata", "mod-machine", "projects"); break; }
  if (primary == null) primary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "projects");
  return Discover(primary, SharedLibraries, delegate { });
 }
 /// <summary>
 /// Keeps only the packaged (mod) projects. Documents that cannot be read are left out.
 /// </summary>
 public static IEnumerable<string> ModsOnly(IEnumerable<string> paths) {
  foreach (string path in paths.ToArray()) { MachineProject project; try { project = ReadForDisplay(path); } catch (Exception) { continue; } if (project.package != null) yield return path; }
 }
 public static bool Exists(string path) { return !string.IsNullOrWhiteSpace(path) && File.Exists(path); }
}
}
