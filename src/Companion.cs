using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Management;
using System.Web;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BRIROREL.Distribution
{
  public static class MachineStudio
  {
    public static void InstallAuthoringSkill(string folder)
    {
      string skill = MachineMods.Inside(folder, ".agents/skills/mod-machine-authoring/SKILL.md");
      using (Stream resource = typeof(MachineStudio).Assembly.GetManifestResourceStream("mod-machine-authoring.md"))
      {
        if (resource == null) throw new IOException("Mod authoring skill is missing from this launcher build.");
        using (StreamReader reader = new StreamReader(resource))
        {
          string text = reader.ReadToEnd();
          if (File.Exists(skill) && File.ReadAllText(skill) != text) skill = MachineMods.Inside(folder, ".agents/skills/mod-machine-authoring-v446/SKILL.md");
          if (!File.Exists(skill)) { Directory.CreateDirectory(Path.GetDirectoryName(skill)); File.WriteAllText(skill, text); }
        }
      }
    }
    private static string NameFolder(string root, string name, string exclude = null)
    {
      if (name.Length < 1 || name.Length > 48 || name.Any(char.IsControl) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".") || System.Text.RegularExpressions.Regex.IsMatch(name,"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        throw new IOException("Use a mod name of 1–48 characters that is also a valid Windows folder name.");
      string target = MachineMods.Inside(root, name);
      // Limit the requested new name, including projects that are not yet
      // readable, not only the folder that the future project will occupy.
      if (Directory.Exists(root)) foreach (string entry in Directory.GetFileSystemEntries(root))
        if(exclude==null||!string.Equals(Path.GetFullPath(entry),Path.GetFullPath(exclude),StringComparison.OrdinalIgnoreCase))
        {
          if (string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
          throw new IOException("A mod or folder named '"+name+"' already exists. Choose another name.");
          string cached=Path.Combine(entry,"project.json");
          if(File.Exists(cached))
          {
            MachineProject current=null; try { current=MachineProjects.Read(cached); } catch(IOException) {}
            if(current!=null && string.Equals(current.name.Trim(),name,StringComparison.OrdinalIgnoreCase))
              throw new IOException("A mod named '"+name+"' already exists. Choose another name.");
          }
        }
      return target;
    }
    public static string DefaultName(string source)
    {
      string n="My Mod of "+source; foreach(char c in Path.GetInvalidFileNameChars()) n=n.Replace(c,'-'); n=n.TrimEnd(' ','.'); if(n.Length>48)n=n.Substring(0,48); return n.TrimEnd(' ','.');
    }
    /// <summary>
    /// A folder name made from a display title: characters Windows refuses in file names become
    /// '-', leading dots and trailing dots or spaces go, at most 48 characters remain, and a
    /// reserved device name gets a '-mod' suffix.
    /// </summary>
    public static string SafeFolder(string title)
    {
      char[] refused=Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToArray();
      string n=new string((title??"").Select(c=>char.IsControl(c)||refused.Contains(c)?'-':c).ToArray()).Trim().TrimStart('.',' ').TrimEnd(' ','.');
      if(n.Length>48)n=n.Substring(0,48).TrimEnd(' ','.');
      if(n.Length==0) throw new IOException("This upload has no title to name its folder.");
      if(System.Text.RegularExpressions.Regex.IsMatch(n,"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase)) n+="-mod";
      return n;
    }
    public static string CreateFrom(string root, string name, string publisher, string source, IEnumerable<string> parents, string ownerUserId=null) { return Create(root,name,publisher,"BRIROREL",parents,source,ownerUserId); }
    public static string Create(string root, string name, string publisher, string template, IEnumerable<string> parents, string ownerUserId=null) { return Create(root,name,publisher,template,parents,null,ownerUserId); }
    private static string Create(string root,string name,string publisher,string template,IEnumerable<string> parents,string source,string ownerUserId)
    {
      name=(name ?? "").Trim(); publisher=(publisher ?? "").Trim();
      if (name.Length<1||name.Length>48||name.Any(char.IsControl)||publisher.Length<1||publisher.Length>64||publisher.Any(char.IsControl)) throw new IOException("Enter a mod name (1–48 characters) and publisher (1–64 characters).");
      if (new[]{"BRIROREL","Tanks","Buggy Racer","blank"}.Contains(template)==false) throw new IOException("Choose a supported template.");
      ModRequirement req=new ModRequirement{id="brirorel",minimumBuild=431}; string map="demo-02";
      if(template!="BRIROREL"&&template!="blank")
      {
        string id=template=="Tanks"?"brirorel-mod-example":"buggyracer";
        ModPackage parent=parents.Select(MachineMods.Read).SingleOrDefault(p=>p.id==id);
        if(parent==null) throw new IOException("Install "+template+" from Discover before creating this mod.");
        req=new ModRequirement{id=id,version=parent.version}; map=parent.map;
      }
      if(template=="blank") { map="blank-plane"; req.minimumBuild=437; }
      if(source!=null) { var p=MachineProjects.Read(source); map=p.map; if(p.package!=null) { var package=MachineMods.Read(Path.GetDirectoryName(source)); req=new ModRequirement{id=package.id,version=package.version}; } template=p.name; }
      ModPackage modPackage=new ModPackage{id="user-"+Guid.NewGuid().ToString("N"),name=name,publisher=publisher,version="1.0.0",map=map,requires=req};
      string target=NameFolder(root,name); string temp=MachineMods.Inside(root,".creating-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
      try
      {
        var serializer=new JavaScriptSerializer(); if(source==null&&template=="blank") modPackage.extensions=new[]{new ModExtension{api="blank-v1",document="overrides/definitions/Gameplay/Blank.json"}};
        File.WriteAllText(Path.Combine(temp,"mod-package.json"),serializer.Serialize(modPackage));
        string theme=MachineMods.Inside(temp,"overrides/definitions/UI/Theme.json"); Directory.CreateDirectory(Path.GetDirectoryName(theme));
        File.WriteAllText(theme,serializer.Serialize(new {schemaVersion=1,accent=new double[]{.76,.96,.42},hudLabel=name}));
        Directory.CreateDirectory(Path.Combine(temp,"overrides","assets")); Directory.CreateDirectory(Path.Combine(temp,"userdata"));
        string agents="# Mod agent handoff\n\nThis is an overlay mod, not a copy of the game. Read mod-package.json first. The installed parent supplies unchanged content. Never copy the game, its executables, caches or credentials into this folder.\n\n## Working rules\nThe whole active mod folder is writable for requested work, including scripts, source assets, metadata and documentation. Publish runtime content from overrides. Keep the mod ID stable; increment version for a new published revision. Read the full dependency chain and reuse or copy selected inherited content without additional approval. Modifying a dependency itself requires explicit user approval. User saves and editor work are in userdata; preserve them and exclude them from exports.\n\n## Content authoring\nUse overrides/definitions for edited JSON documents, and overrides/assets for new cooked resources. Fork only the specific inherited document you need to change. UI/Theme.json controls the HUD label/accent. Menu artwork can override an inherited asset using its exact runtime path.\n\nMaps: register new maps in overrides/definitions/Gameplay/Maps.json, with unique map IDs, heightmaps, world and layout data. Bake/export accepted editor changes into authored map data before submission; userdata is never published.\nWeapons: use Infantry/ModMachine/infantry.json and declare the weapons-v1 extension in mod-package.json. Vehicles and other assets: override their catalog/definition documents and reference inherited resources where unchanged. Modes: Gameplay/Modes.json with game-modes-v1. Animation: Infantry/ModMachine/characters.json with animation-v1. Preserve inherited entries when editing a whole catalog.\n\nAgents may author new maps, weapons, vehicles, art, audio and supported mode rules. Read the gameplay capability guidance below before deciding that a requested behavior is impossible. Consult the installed parent's documents and the BRIROREL source docs/MOD_OVERLAYS.md and docs/MOD_EXTENSIONS.md when available.\n\n## Run and distribute\nSelect this mod under Mod Machine > Library > User Created. Use Play; each game provides its own editor buttons. Open mod folder exposes this workspace. Close the game/editor before exporting or submitting. Publish mod uploads a private review submission, not an immediate public release. Admin acceptance packages and signs the approved revision for catalog updates. Keep publisher as a display name, never an authorization identity.\n";
        if(source==null&&template=="blank") { agents="# blank — agent handoff\r\n\r\nThis is a clean starting template using the parent engine's compiled blank-v1 module.\r\nRead mod-package.json. Edit overrides/definitions/Gameplay/Blank.json: world plane\r\nsize/color, rolling sphere radius/acceleration/speed/drag/color and chase camera.\r\nThe live view has only ground, sky and spheres. Preserve that minimal baseline until\r\nthe user asks you to build a game. No combat, inventory, HUD or BRIROREL world is loaded.\r\n\r\nPlay via Mod Machine / Library / User Created. WASD or arrows roll, mouse orbits,\r\nEscape pauses. Host/Join uses TCP 27970, up to 16 players, host-authoritative physics.\r\nJoining peers must use the same mod ID and exact settings. Stop/relaunch to reload.\r\nInternet hosting needs a reachable port; no relay or matchmaking is included.\r\n\r\nKeep this mod's ID stable. Preserve userdata and exclude it from exports. Do not edit\r\nthe installed parent or copy engine binaries/assets/caches/credentials into this mod.\r\nOnly authored JSON/data can be published; native changes require an engine rebuild.\r\nNo scripting engine or arbitrary executable plugin API is promised. The engine source\r\nmods/blank/runtime owns physics, networking, input, UI and camera. See its AGENTS.md\r\nand tests when extending native behavior. The BRIROREL combat map editor is not used by\r\nthis template; start by editing its small JSON document and native source as needed.\r\nDo not publish, push Git or submit Perforce without an explicit user request.\r\n";
        string blankSettings=MachineMods.Inside(temp,"overrides/definitions/Gameplay/Blank.json"); Directory.CreateDirectory(Path.GetDirectoryName(blankSettings)); File.WriteAllText(blankSettings,"{\r\n  \"schemaVersion\": 1,\r\n  \"module\": \"blank-v1\",\r\n  \"world\": {\r\n    \"halfExtent\": 256,\r\n    \"groundColor\": [\r\n      0.36,\r\n      0.39,\r\n      0.4\r\n    ]\r\n  },\r\n  \"sphere\": {\r\n    \"radius\": 1,\r\n    \"acceleration\": 24,\r\n    \"maxSpeed\": 12,\r\n    \"drag\": 3,\r\n    \"color\": [\r\n      0.18,\r\n      0.55,\r\n      0.85\r\n    ]\r\n  },\r\n  \"camera\": {\r\n    \"distance\": 8,\r\n    \"height\": 2.4\r\n  }\r\n}\r\n"); File.Delete(theme);
        }
        agents+="\n## Storefront artwork requirements\nPublic releases need two distinct opaque sRGB PNGs, up to 8 MiB each: overrides/assets/branding/library-small.png (462x174) and overrides/assets/branding/discover-main.png (1232x706). Use Steam Small/Main Capsule compositions: title readable at 120x45, no promotional badges or extra copy.\n";
        agents+="\n## Gameplay code and capability discovery\nMod Machine Engine supports standalone C++ game modules through the public MME SDK. A module exports mme_game_entry and declares required capability versions; games own gameplay logic, state and UI. Engine source is not required for the supplied SDK examples. Windows x64 C++ Build Tools and the matching SDK are required. A missing BRIROREL gameplay hook does not automatically require changing the engine.\n\nChoose the path that fits the request: data overrides for existing configurable behavior; Lua gameplay for supported BRIROREL rules without a compiler; a BRIROREL C++ gameplay extension for native behavior reusing BRIROREL, when the installed BRIROREL version exposes that extension contract; or a standalone C++ game module for a different game. Do not silently replace a requested BRIROREL mod with a standalone game. Lua gameplay v1 is available in BRIROREL build446 and newer; read the installed Lua SDK before choosing a language.\n\nBRIROREL build445 supports native-gameplay-v1 C++ DLL extensions. Mod Machine 1.5.55 supplies packaging and workspace SDK guidance. Register Gameplay/Native.json and place the DLL in overrides/definitions/Gameplay/Native as specified by the installed SDK. The engine game-module API is a separate contract. Check installed capabilities before using either; do not invent callbacks or manifest fields.\n\nBefore implementing native gameplay, identify the installed game build, engine dependency, public extension header/version, manifest schema, build template and working sample. Resolve inherited content from the installed parent chain in mod-package.json; do not assume the user's workspace contains BRIROREL source. For standalone games, use the matching MME SDK's SDK.md, CAPABILITIES.md, include/mme headers and tools/create_project.ps1. If the needed SDK or extension contract is absent, report exactly which capability/version is missing and whether an update supplies it. Do not describe all mods or the engine as permanently data-only.\n\nFor score-based movement bonuses, verify authoritative score events, stable per-player state, death/respawn persistence, round reset, movement modifiers and replicated HUD output. A fixed infantry speed override does not satisfy this request. Compile against the supported public contract, test loading and gameplay including multiplayer authority, and package through the documented native-extension path when available. Preserve parent files and user data. Publication remains a separate user-authorized action.\n";
        agents+="\n## Native extension SDK\nFor a runtime that advertises native-gameplay-v1, read NATIVE_GAMEPLAY.md and the versioned SDK snapshot beside this skill when present; otherwise use its installed GameplaySDK/README.md and GameplaySDK/include/brirorel/gameplay.h. Those files define the exact supported ABI, callbacks, state, movement, economy, inventory and HUD operations. The SDK includes source-only progression/economy and random-combat-buff examples with a CMake build. Use the installed version, not guessed callbacks. A native extension executes trusted C++ code; it is not a sandbox. The API exposes up to eight numbered HUD actions through B, with server-validated purchases. Arbitrary engine access and cross-match storage are not part of this API. Combat modifiers include firing rate, armor, movement, ammo capacity, extra spread projectiles and bullet bounces; the SDK documents exact semantics and limits. Older installations must update before using this contract.\n";
        agents+="\n## Authoring choices\nRead .agents/skills/mod-machine-authoring/SKILL.md before starting a new gameplay design. It asks only unanswered questions about the parent game, Lua/C++ choice and whether downstream creators should extend this project. Lua gameplay is supported from BRIROREL build446 when the installed GameplaySDK/lua documentation is present; prefer it for supported gameplay modifications without a compiler. Existing native C++ contracts remain supported.\n";
        InstallAuthoringSkill(temp);
        File.WriteAllText(Path.Combine(temp,"AGENTS.md"),agents);
        File.WriteAllText(Path.Combine(temp,"README.md"),"# "+name+"\n\nPublisher: "+publisher+"\nTemplate: "+template+"\n\nOpen AGENTS.md to hand this folder to an agent. Start in Mod Machine > Library > User Created. This folder contains only your changes.\n");
        string skill=MachineMods.Inside(temp,".agents/skills/mod-machine-mod/SKILL.md"); Directory.CreateDirectory(Path.GetDirectoryName(skill));
        File.WriteAllText(skill,"---\nname: mod-machine-mod\ndescription: Author Mod Machine content and gameplay changes; identify supported data overrides, BRIROREL Lua/native extension contracts and standalone C++ game modules.\n---\n\n"+agents);
        string projectPath=Path.Combine(temp,"project.json");
        File.WriteAllText(projectPath,serializer.Serialize(new MachineProject{name=name,kind="Mod",map=map,package="mod-package.json",publisher=publisher,userCreated=true,ownerUserId=ownerUserId}));
        MachineProjects.Read(projectPath); NameFolder(root,name,temp); Directory.Move(temp,target); return Path.Combine(target,"project.json");
      }
      catch { MachineMods.Inside(root,Path.GetFileName(temp)); if(Directory.Exists(temp))Directory.Delete(temp,true); throw; }
    }
    public static void InstallNativeSdk(string projectPath,string runtime)
    {
      if(string.IsNullOrEmpty(runtime)||string.IsNullOrEmpty(projectPath)) return;
      string source=Path.Combine(runtime,"GameplaySDK"); if(!Directory.Exists(source)) return;
      string folder=Path.GetDirectoryName(projectPath); MachineProject project=MachineProjects.Read(projectPath); if(project.package==null||!project.userCreated) return;
      InstallAuthoringSkill(folder);
      string luaSource=Path.Combine(source,"lua");
      // v1 also admits the first shipped compatibility build, 446. Embed
      // that build's exact contract if a launcher is newer than BRIROREL.
      int buildNumber=446; string limits=Path.Combine(luaSource,"capabilities.json");
      if(File.Exists(limits)) { if(new FileInfo(limits).Length>64L*1024L) throw new IOException("Oversized Lua capability manifest."); var limitsDocument=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(limits)); object value; if(limitsDocument!=null&&limitsDocument.TryGetValue("minimumGameBuild",out value)) { if(!(value is int)||(int)value<446||(int)value>1000000) throw new IOException("Invalid Lua SDK minimum build."); buildNumber=(int)value; } }
      string luaTarget=MachineMods.Inside(folder,"sdk/gameplay/lua-v1-build"+buildNumber);
      if(Directory.Exists(luaSource)&&!Directory.Exists(luaTarget))
      {
        foreach(string file in Directory.GetFiles(luaSource,"*",SearchOption.TopDirectoryOnly))
        {
          string extension=Path.GetExtension(file).ToLowerInvariant(); if(extension!=".lua"&&extension!=".json"&&extension!=".md") continue;
          if(new FileInfo(file).Length>1024L * 1024L) throw new IOException("Oversized Lua SDK file.");
          Directory.CreateDirectory(luaTarget); File.Copy(MachineMods.Inside(luaSource,Path.GetFileName(file)),MachineMods.Inside(luaTarget,Path.GetFileName(file)),false);
        }
      }
      int buildNumberForNative=buildNumber>=447?buildNumber:445;
      string target=MachineMods.Inside(folder,"sdk/gameplay/native-v1-build"+buildNumberForNative);
      string skill=MachineMods.Inside(folder,".agents/skills/brirorel-native-gameplay/SKILL.md");
      if(!File.Exists(skill)) { Directory.CreateDirectory(Path.GetDirectoryName(skill)); File.WriteAllText(skill,"---\nname: brirorel-native-gameplay\ndescription: Implement optional BRIROREL C++ gameplay extensions for score buffs, combat modifiers, economy, weapon purchases and HUD actions using the installed public SDK.\n---\n\nBRIROREL v445 and Mod Machine 1.5.55 support native-gameplay-v1. Earlier data-only handoff notes are obsolete for compatible installations. Read the project-root sdk/gameplay/native-v1-build"+buildNumberForNative+"/README.md and capabilities.json, then include/brirorel/gameplay.h. Use the source examples and documented manifest; never guess engine hooks. Keep rules in the selected mod. Authority, death persistence, round reset and limits are specified by the SDK. Native DLLs are trusted code. A standalone MME game module is a separate path for owning another simulation.\n"); }
      if(Directory.Exists(target)) return;
      string[] files=Directory.GetFiles(source,"*",SearchOption.AllDirectories);
      if(files.Length>128) throw new IOException("Unexpected native SDK file count.");
      foreach(string file in files)
      {
        string relative=file.Substring(source.Length+1).Replace('\\','/');
        string inside=MachineMods.Inside(source,relative); string extension=Path.GetExtension(file).ToLowerInvariant();
        if(extension!=".h"&&extension!=".cpp"&&extension!=".lua"&&extension!=".txt"&&extension!=".json"&&extension!=".md"&&Path.GetFileName(file)!="CMakeLists.txt") continue;
        if(new FileInfo(file).Length>1024L*1024L) throw new IOException("Oversized native SDK source.");
        string outInside=MachineMods.Inside(target,relative); Directory.CreateDirectory(Path.GetDirectoryName(outInside)); File.Copy(inside,outInside,false);
      }
      string reference=MachineMods.Inside(folder,".agents/skills/mod-machine-mod/NATIVE_GAMEPLAY.md");
      if(!File.Exists(reference)) File.WriteAllText(reference,"# Native gameplay authoring\n\nRead the project-root sdk/gameplay/native-v1-build"+buildNumberForNative+"/README.md, capabilities.json and include/brirorel/gameplay.h. These sources are an installed SDK snapshot, available inside this workspace. Copy an example before editing it. Build outside the skill directory (for example .native-build) so compiler output is not exported. Requires Windows x64 C++ Build Tools and CMake. Normal BRIROREL behavior remains unchanged unless the mod registers native-gameplay-v1.\n");
    }
    public static string Rename(string projectPath,string name)
    {
      name=(name ?? "").Trim(); if(name.Length<1||name.Length>48||name.Any(char.IsControl)) throw new IOException("Enter a mod name (1–48 characters).");
      MachineProject project=MachineProjects.Read(projectPath); if(!project.userCreated||project.package==null) throw new IOException("Only your created mods can be renamed.");
      string folder=Path.GetDirectoryName(projectPath),root=Path.GetDirectoryName(folder),target=NameFolder(root,name,folder);
      string[] files={projectPath,MachineMods.Inside(folder,"mod-package.json")};
      string[] originals=files.Select(File.ReadAllText).ToArray();
      try{
        for(int i=0;i<files.Length;i++)
        {
          var serializer=new JavaScriptSerializer(); var doc=serializer.Deserialize<Dictionary<string,object>>(originals[i]); doc["name"]=name;
          File.WriteAllText(files[i]+".rename",serializer.Serialize(doc)); File.Replace(files[i]+".rename",files[i],null);
        }
        if(!string.Equals(folder,target,StringComparison.Ordinal))
        {
          // A case-only rename uses one temporary intermediate. It prevents
          // direct Move from treating the same directory as an occupied target.
          if(string.Equals(folder,target,StringComparison.OrdinalIgnoreCase))
          {
            string temporary=MachineMods.Inside(root,".renaming-"+Guid.NewGuid().ToString("N"));
            Directory.Move(folder,temporary);
            try{ Directory.Move(temporary,target); } catch { Directory.Move(temporary,folder); throw; }
          }
          else Directory.Move(folder,target);
        }
        return Path.Combine(target,"project.json");
      }
      catch{ for(int i=0;i<files.Length;i++) File.WriteAllText(files[i],originals[i]); throw; }
      finally{ foreach(string file in files) if(File.Exists(file+".rename")) File.Delete(file+".rename"); }
    }
    public static string Snapshot(string folder, string version=null, string description=null, string publisher=null)
    {
      MachineMods.Read(folder); string temp=MachineMods.Inside(Path.GetTempPath(),"mm-submit-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
      try{ foreach(string name in new[]{"mod-package.json","README.md"}) if(File.Exists(MachineMods.Inside(folder,name))) File.Copy(MachineMods.Inside(folder,name),Path.Combine(temp,name));
        CopyAuthored(folder,temp,"overrides");
        if(version!=null) { var serializer=new JavaScriptSerializer(); string file=Path.Combine(temp,"mod-package.json"); var doc=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(file)); if(publisher!=null) doc["publisher"]=publisher; doc["version"]=version; doc["description"]=description??""; File.WriteAllText(file,serializer.Serialize(doc)); }
        return MachineMods.Export(temp);
      }
      catch{Directory.Delete(temp,true);throw;}
    }
    private static void CopyAuthored(string source,string target,string relative)
    {
      string folder=MachineMods.Inside(source,relative); if(!Directory.Exists(folder)) return;
      Directory.CreateDirectory(MachineMods.Inside(target,relative));
      // Hidden dot-folders are excluded only at the mod root. Authored runtime
      // content can legitimately use a dot-named child directory.
      foreach(string file in Directory.GetFiles(folder)) { string path=relative+"/"+Path.GetFileName(file); File.Copy(MachineMods.Inside(source,path),MachineMods.Inside(target,path)); }
      foreach(string child in Directory.GetDirectories(folder)) CopyAuthored(source,target,relative+"/"+Path.GetFileName(child));
    }
  }
  public sealed class CloudMod
  {
    public string id;
    public string name;
    public string version;
    public string description;
    public string sha256;
    public string publisherType, publisher;
    public string artworkId,artworkVersion;
    public long size;
    public int minimumBuild, maximumBuild;
    // Library state, not catalogue data: the version of this mod in the local library (null when it
    // is not there) and "update" when the catalogue's version is newer, else "installed". Filled by
    // the library (ReadModState); the signed catalogue never carries them.
    [System.Web.Script.Serialization.ScriptIgnore] public string installed, status;
    public bool IsCommunity { get{return publisherType=="community" || (id??"").StartsWith("user-",StringComparison.Ordinal);} }
    public string PublisherLabel { get{return IsCommunity?"Community mod":publisherType=="official"?"Mod Machine Games":"Publisher unverified";} }
  }
  public sealed class CloudMods
  {
    public int schemaVersion; public string product, channel, expiresUtc; public CloudMod[] mods;
    public string[] unpublishedGames;
    public bool GamePublished(string id){return !Enumerable.Contains(unpublishedGames??new string[0],id);}
  }
  public sealed class LauncherRelease
  {
    public int schemaVersion;
    public long size;
    public string product, channel, version, sha256, expiresUtc, notes;
  }
}
