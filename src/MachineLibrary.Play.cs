using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;

namespace BRIROREL.Distribution {
sealed partial class MachineLibrary:Form {
 //The disk scan runs on a pool thread. Only list mutation + page rebuild stay on the UI
 //thread, and only when the result actually differs from what is displayed.
 async Task RefreshProjects(){
  // Skips while a scan is running or when the last accepted scan finished under 5 seconds ago.
  // Discarded or failed scans never set projectsCheckedAt, so the next call scans again.
  if(loadingProjects || DateTime.UtcNow-projectsCheckedAt < TimeSpan.FromSeconds(5))return;
  // If projectGeneration changes during the scan, the result is dropped (see the check after the
  // await).
  loadingProjects=true;int generation=projectGeneration;
  try{
   var found=await Task.Run(()=>{var r=new List<string>();
    foreach(var path in MachineProjects.ProjectDocuments(Path.GetDirectoryName(Application.ExecutablePath)).Concat(MachineProjects.ModsOnly(projects))){
     // Missing paths are dropped, and a path found both as a library project and as a listed mod is kept
     // once.
     if(MachineProjects.Exists(path)&&!r.Contains(path))r.Add(path);}
    // A fixed order means an unchanged disk compares equal below, so the page is not rebuilt.
    r.Sort(StringComparer.OrdinalIgnoreCase);return r;});
   if(IsDisposed||Disposing||generation!=projectGeneration)return;
   projectsCheckedAt=DateTime.UtcNow;
   if(!projects.SequenceEqual(found)){
    projects.Clear();projects.AddRange(found);
    // A selection whose project vanished from disk is cleared rather than left pointing at
    // nothing.
    if(selected!=null&&!projects.Contains(selected))selected=null;
    if(page=="Library")ShowPage(page,false);
   }
  }catch(Exception exception){
   if(!IsDisposed)notice.Text="Library refresh: "+exception.Message;
  }finally{loadingProjects=false;}
 }

 async void Play(){
  // async void can be re-entered by repeated clicks; this flag allows one launch at a time, and
  // finally always resets it.
  if(launching)return;
  launching=true;
  try{
   // While startup maintenance runs, or when signed out, Play only shows the Account page.
   if(startupMaintenance||!account.SignedIn){ShowPage("Account",true);return;}
   if(transferring)throw new IOException("Wait for the download to finish or cancel it before starting the game.");
   if(workspace==null){
    // Ownership is unknown (null) until the check returns.
    notice.Text="Checking game ownership…";accountOwnsGame=null;
    var launchingAccount=account.Email;bool owns=await Task.Run(()=>account.HasGame(MachineAccount.GameKey));
    // The account can change during the await; an answer for a different email is not used.
    if(!account.SignedIn||account.Email!=launchingAccount){ShowPage("Account",true);return;}
    accountOwnsGame=owns; if(!owns){redeemMessage="This account does not own DC Aftermath. Redeem a code or contact the administrator.";ShowPage("Redeem code",true);return;}
   }
   var launchEmail=account.Email;var exe=Runtime();if(exe==null){ManageUpdates();return;}
   if(Process.GetProcessesByName("BRIROREL").Length>0)throw new IOException("BRIROREL is already running. Close it before starting another game.");
   string modRuntime=null, modId=null, modFolder=null;var arguments="--mod=brirorel";
   var startInfo=new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe),UseShellExecute=false};
   if(selected!=null){var project=MachineProjects.Read(selected);
    if(project.package!=null){modFolder=Path.GetDirectoryName(selected);modId=MachineMods.Read(modFolder).id;
     var parents=projects.Where(path=>path!=selected).Select(Path.GetDirectoryName).ToArray();
     // In workspace mode every parent id is accepted; otherwise each one is checked against the
     // account.
     notice.Text="Preparing isolated mod content…";modRuntime=await Task.Run(()=>MachineMods.Prepare(modFolder,Path.GetDirectoryName(exe),parents,id=>workspace!=null||account.HasGame(id)));arguments="--mod="+modId;startInfo.EnvironmentVariables["MOD_MACHINE_RUNTIME_ROOT"]=modRuntime;}
    if(!File.Exists(Path.Combine(Path.GetDirectoryName(exe),"mod-machine-projects-v1.txt"))&&!File.Exists(Path.Combine(Path.GetDirectoryName(exe),"mod-machine-overlays-v2.txt")))throw new IOException("This engine build needs Mod Machine project support. Update the engine before opening projects.");
    arguments+=" --map="+project.map+" --deployment-screen";
    startInfo.EnvironmentVariables["MOD_MACHINE_PROJECT_USERDATA"]=Path.Combine(Path.GetDirectoryName(selected),"userdata");
   }
   startInfo.Arguments=arguments;
   if(workspace==null){
    string map=selected==null?null:MachineProjects.Read(selected).map;
    string projectData=selected==null?null:startInfo.EnvironmentVariables["MOD_MACHINE_PROJECT_USERDATA"];
    notice.Text="Verifying game launch…";var installed=await GameVersionAsync();
    await Task.Run(()=>{using(var updater=new Updater(config,installFolder,CancellationToken.None,null)){
      updater.Recover();
      // Recover and GameVersionAsync can take long enough for an account switch, so the account is
      // checked again right before launch.
      if(!account.SignedIn||account.Email!=launchEmail)throw new IOException("Account changed. Sign in and try again.");
      var started=DateTime.UtcNow;
      var process=updater.Play(map,projectData,modId,modRuntime,launchEmail);
      WatchModEdits(process,modFolder);
      // Without a project, play data goes to the install's userdata and the session is reported as
      // "brirorel".
      if(process!=null)MachineTelemetry.Watch(account,process,installed,projectData??Path.Combine(installFolder,"userdata"),started,modId??"brirorel");
     }});
   }
   else{
    // The report owner is passed only for a signed-in account.
    if(account.SignedIn)startInfo.EnvironmentVariables["MOD_MACHINE_REPORT_OWNER"]=launchEmail;
    var process=Process.Start(startInfo);WatchModEdits(process,modFolder);if(process!=null&&account.SignedIn)MachineTelemetry.Watch(account,process,GameVersion(),startInfo.EnvironmentVariables["MOD_MACHINE_PROJECT_USERDATA"]??Path.Combine(workspace,"userdata"),DateTime.UtcNow,modId??"brirorel");
   }
   if(!IsDisposed)notice.Text="Starting game…";
  }catch(Exception exception){
   // Every failure above, including the IOExceptions, ends here: the current page is rebuilt and
   // the message shown.
   if(!IsDisposed){ShowPage(page,true);notice.Text="Could not verify or launch game: "+exception.Message;}
  }finally{launching=false;}
 }

 //Applies the read version to the header only if it changed.
 //Plays the given project (null for the base game): it becomes the selection, which Play launches.
 void Play(string path){selected=path;Play();}

 async void RefreshGameVersion(){
  if(refreshingVersion)return;
  refreshingVersion=true;
  try{
   var task = GameVersionAsync();
   await Task.Yield();string version = await task;
   if(IsDisposed || Disposing || task!=versionRead)return; //the read target changed: a newer task owns the display
   if(version=="Version unavailable")versionRead=null; //not a stable answer
   if(displayedVersion != version){
    displayedVersion = version;
    if(page=="Library" || page=="Discover" || page=="Downloads")ShowPage(page,false);
   }
  }
  finally{refreshingVersion=false;}
 }

 //The launcher itself and this selected local game are the startup priorities; indexed mods
 //update later from Updates/Downloads and automatically before Play. The local console
 //preview always uses its existing build without downloads.
 async Task StartupMaintenance(){
  // While this flag is set, Play redirects to the Account page.
  startupMaintenance=true;
  ShowPage("App updates",true);
  await CheckGameUpdates(true,false);
  if(IsDisposed||updateCancellation.IsCancellationRequested)return;
  // A launcher update is installed only for the default install and never in local preview.
  if(platformUpdate!=null && workspace==null && Environment.GetEnvironmentVariable("MOD_MACHINE_LOCAL_PREVIEW")!="1"){
   await InstallGame(true,false);
  }
  if(IsDisposed||Disposing||closeAfterTransfer)return;
  startupMaintenance=false;
  // A failed launcher download takes priority over a failed update check as the account-page
  // message.
  if(transferStatus.StartsWith("Download failed:")) accountMessage="Launcher update could not finish. "+transferStatus;
  else if(platformStatus.StartsWith("Could not check")) accountMessage=platformStatus;
  ShowPage(account.SignedIn?"Discover":"Account",true);
  await RefreshOwnership(false);
 }

}
}
