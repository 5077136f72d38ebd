using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BRIROREL.Distribution {
sealed partial class MachineLibrary:Form {
public async Task PublishStudioMod(string folder) {
 if(transferring)return;
 if(!IsLocalCreatedMod(Path.Combine(folder,"project.json"))){notice.Text="Only local user-created mods can be submitted.";return;}
 if(!account.SignedIn||MachineProjects.Read(Path.Combine(folder,"project.json")).ownerUserId!=account.UserId){notice.Text="Only the signed-in creator can publish this mod.";return;}
 if(String.IsNullOrWhiteSpace(config.studioApiUrl)){notice.Text="Studio submissions are not configured in this launcher build. Your local mod is ready to edit and play.";return;}
 Uri endpoint;
 if(!Uri.TryCreate(config.studioApiUrl,UriKind.Absolute,out endpoint)||endpoint.Scheme!="https"||endpoint.UserInfo!=""||endpoint.Query!=""||endpoint.Fragment!=""){notice.Text="Invalid Studio service configuration.";return;}
 // Captured once so checkAccount can compare against them after each await. A sign-in change
 // mid-operation then aborts instead of sending under another account.
 string owner=account.UserId,email=account.Email;
 await Task.Yield();
 ModPackage package=MachineMods.Read(folder);
 // Receipts are kept per user id under LocalApplicationData, with one file per mod id.
 string receiptFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ModMachine","Publisher",owner),receiptPath=MachineMods.Inside(receiptFolder,package.id+".json");
 JavaScriptSerializer json=new JavaScriptSerializer();
 // Falls back to the package version when there is no receipt or it cannot be read.
 string lastVersion=package.version;if(File.Exists(receiptPath)){try{lastVersion=Convert.ToString(json.Deserialize<Dictionary<string,object>>(File.ReadAllText(receiptPath))["version"]);}catch{}}
 using(var dialog=new Form{Text="Publish and manage · "+package.name,ClientSize=new Size(600,600),StartPosition=FormStartPosition.CenterParent,BackColor=Ink,ForeColor=Color.White,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
  var ownerLabel=Label("Community mod · Created by "+package.publisher+"\nRequired PNG artwork: Library 462x174; Discover 1232x706.\nSeparate compositions; title readable at thumbnail size.",550,60,12,Color.White);ownerLabel.Location=new Point(25,20);dialog.Controls.Add(ownerLabel);
  var state=Label("Local draft. Refresh status to check an earlier submission.",550,90,11,Muted);state.Location=new Point(25,82);dialog.Controls.Add(state);
  var versionLabel=Label("RELEASE VERSION",160,25,10,Muted);versionLabel.Location=new Point(25,178);dialog.Controls.Add(versionLabel);
  var version=new TextBox{Text=package.version,MaxLength=28,Bounds=new Rectangle(25,204,180,28)};dialog.Controls.Add(version);
  var descriptionLabel=Label("DESCRIPTION / WHAT CHANGED",520,25,10,Muted);descriptionLabel.Location=new Point(25,242);dialog.Controls.Add(descriptionLabel);
  var description=new TextBox{Multiline=true,MaxLength=2000,Bounds=new Rectangle(25,270,550,100),ScrollBars=ScrollBars.Vertical};dialog.Controls.Add(description);
  var publisherLabel=Label("PUBLISHER NAME (saved to your profile)",520,25,10,Muted);publisherLabel.Location=new Point(25,380);dialog.Controls.Add(publisherLabel);
  var publisherInput=new TextBox{Enabled=false,MaxLength=64,Bounds=new Rectangle(25,408,550,28)};dialog.Controls.Add(publisherInput);
  // busy belongs to this dialog, while transferring is shared by the library. Every button and the
  // close handler check both.
  bool busy;
  dialog.Shown+=async delegate{try{var loaded=await Task.Run(()=>json.Deserialize<Dictionary<string,object>>(SavedPublishingProfile.Text));if(loaded.ContainsKey("description"))description.Text=Convert.ToString(loaded["description"]);publisherInput.Text=Convert.ToString(loaded.ContainsKey("publisherName")?loaded["publisherName"]:null);if(string.IsNullOrWhiteSpace(publisherInput.Text)&&loaded.ContainsKey("companyName"))publisherInput.Text=Convert.ToString(loaded["companyName"]);publisherInput.Enabled=true;}catch{}finally{busy=false;transferring=false;}};
  var saved=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(folder,"mod-package.json")));
  if(saved.ContainsKey("description"))description.Text=Convert.ToString(saved["description"]);
  busy=false;
  // Throws IOException so each button's catch shows the message in the status label.
  Action checkAccount=delegate{if(account.Email!=email||account.UserId!=owner)throw new IOException("The signed-in account changed. Submission stopped for safety.");};
  Button check=Button("Refresh status",delegate{
 if(busy||transferring||!IsLocalCreatedMod(Path.Combine(folder,"project.json")))return;
 // The service is asked for the listed release and this version's submission (PublishSession.RefreshStatus).
 new PublishSession{state=state,checkAccount=checkAccount,target=new PublishTarget{endpoint=endpoint,owner=owner,email=email,package=package,json=json,lastVersion=lastVersion,library=this,folder=folder}}.RefreshStatus();
  },165,false);check.Location=new Point(25,456);dialog.Controls.Add(check);
Button take=null;
take=Button("Take down",async delegate{
 // Confirmation comes before the flags are set, so declining leaves the dialog idle.
 if(busy||transferring||MessageBox.Show(dialog,"Take down the approved release from Discover? Local game data and mod files will be kept.","Take down",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
 busy=true;transferring=true;take.Enabled=false;
try{
state.Text="Removing public release…";
checkAccount();var jsonClient=new JavaScriptSerializer();string token=account.Token();
var body=new Dictionary<string,string>{{"modId",package.id}};
byte[] raw=jsonClient.Serialize(body).Select(c=>(byte)c).ToArray();Uri cancel=new Uri(endpoint,"/publisher/cancel");
string response=await Task.Run(()=>{
 var request=HttpWebRequest.Create(cancel);request.Method="POST";request.ContentType="application/json; charset=utf-8";
 request.Headers["Authorization"]="Bearer "+token;using(var o=request.GetRequestStream())o.Write(raw,0,raw.Length);
 using(var r=new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(),System.Text.Encoding.UTF8))return r.ReadToEnd();});
 checkAccount();var result=jsonClient.Deserialize<Dictionary<string,object>>(response);var status=Convert.ToString(result["status"]);
 // Only "status" is overwritten, so the receipt keeps the version that was last submitted; a mod
 // with no receipt has none to update.
 Directory.CreateDirectory(receiptFolder);if(File.Exists(receiptPath)){var receipt=jsonClient.Deserialize<Dictionary<string,object>>(File.ReadAllText(receiptPath));receipt["status"]=status;File.WriteAllText(receiptPath,jsonClient.Serialize(receipt));}
 state.Text="Public release removed. This package remains private to the creator.";
} catch(Exception ex){state.Text="Unable to take down: "+ex.Message;} finally{take.Enabled=busy=transferring=false;} },165,false);
take.Location=new Point(205,456);dialog.Controls.Add(take);
  var submit=Button("Publish to everyone / Update",async delegate{
 if(busy||transferring)return;
 Version currentVersion;
 if(!Version.TryParse(version.Text,out currentVersion)||version.Text.Split('.').Length<3){state.Text="Enter a release version such as 1.0.0. Use a higher version for updates.";return;}
  busy=true;transferring=true;string archive=null;
 try{
 checkAccount();ValidateStoreArtwork(folder);
 // Any running process named BRIROREL blocks submission.
 if(Process.GetProcessesByName("BRIROREL").Length>0)throw new IOException("Close the game/editor before submitting.");
 string releasePublisher=publisherInput.Text.Trim();if(releasePublisher.Length==0||releasePublisher.Any(char.IsControl))throw new IOException("Enter a publisher name.");
 var profile=json.Deserialize<Dictionary<string,object>>(await Task.Run(()=>SavedPublishingProfile.Text));checkAccount();string company=Convert.ToString(profile["companyName"]);if(string.IsNullOrWhiteSpace(company))throw new IOException("Add a company name in Profile before publishing.");
 // The typed publisher name is saved to the publishing profile, beside its company name.
 await Task.Run(()=>account.RpcAs(email,"mm_save_publishing_profile",new{p_company_name=company,p_publisher_name=releasePublisher}));checkAccount();
 string releaseVersion=version.Text,releaseDescription=description.Text;
 state.Text="Preparing release snapshot…";
 archive=await Task.Run(()=>MachinePackage.CreateModArchive(folder,releaseVersion,releaseDescription,releasePublisher));
 // The limit is 32 × 1024 × 1024 = 33,554,432 bytes, checked against the compressed archive.
 byte[] bytes=await Task.Run(()=>File.ReadAllBytes(archive));if(bytes.Length>32*1024*1024)throw new IOException("Submissions support up to 32 MiB compressed.");
 // Cancelling here returns from inside the try, so the finally still clears both flags and deletes
 // the staging folder.
 if(MessageBox.Show(dialog,package.name+" · v"+releaseVersion+"\nCommunity mod by "+releasePublisher+"\n"+(bytes.Length/1048576.0).ToString("0.00")+" MiB\n\nSubmit this snapshot for review and publication to everyone? Updates keep the current release available until approved.","Review release",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
 checkAccount();await Task.Run(()=>CompatibilityContract.Validate(folder));
 checkAccount();string token=account.Token();
 // The manifest sits in the same staging folder as the archive and is uploaded alongside it.
 byte[] manifest=File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(archive),"mod-package.json"));
 state.Text="Uploading release…";
 string response=await Task.Run(()=>SignedPost.Send(endpoint,token,new Dictionary<string,string>{{"modId",package.id},{"version",releaseVersion},{"displayName",package.name},{"publisher",releasePublisher},{"companyName",company},{"description",releaseDescription},{"runtimeVersion",CompatibilityContract.Runtime}},"package","mod-package.zip",bytes,"manifest","mod-package.json","application/json",manifest));
 // The raw response becomes the receipt, whose "version" the next dialog asks the service about.
 checkAccount();var result=json.Deserialize<Dictionary<string,object>>(response);Directory.CreateDirectory(receiptFolder);File.WriteAllText(receiptPath,response);lastVersion=Convert.ToString(result["version"]);
 state.Text=PublisherStatus(Convert.ToString(result["status"]))+" · v"+lastVersion+"\nReceipt saved. You can keep editing your local mod.";
 } catch(Exception ex){state.Text="Submission failed: "+ex.Message;}
 finally{busy=false;transferring=false;if(archive!=null){string stage=Path.GetDirectoryName(archive);MachineMods.Inside(Path.GetTempPath(),Path.GetFileName(stage));Directory.Delete(stage,true);}}
  },360,true);submit.Location=new Point(25,520);dialog.Controls.Add(submit);
  // Closing is refused while either flag is set, so a running transfer keeps its dialog and
  // labels.
  dialog.FormClosing+=delegate(object s,FormClosingEventArgs c){if(busy||transferring){c.Cancel=true;MessageBox.Show(dialog,"Wait for the submission to finish before closing this window.",dialog.Text);}};
  dialog.ShowDialog(this);
  // The outcome stays in the notice after the dialog closes; the Studio page replies with it.
  notice.Text=state.Text;
 }
}
 /// <summary>
 /// The signed-in publisher's saved publishing profile ({publisherName, companyName, ...}). Text
 /// asks the account service each time it is read, so it is read off the UI thread.
 /// </summary>
 PublishingProfile SavedPublishingProfile{get{return new PublishingProfile(account,account.Email);}}
 sealed class PublishingProfile{
  readonly MachineAccount account;readonly string email;
  public PublishingProfile(MachineAccount account,string email){this.account=account;this.email=email;}
  public string Text{get{return account.RpcAs(email,"mm_get_publishing_profile",new{});}}
 }
 /// <summary>
 /// Package work for this library: installing a chosen package, and staging the archive of a
 /// submission.
 /// </summary>
 PackageTools MachinePackage{get{return new PackageTools(this);}}
 sealed class PackageTools{
  readonly MachineLibrary owner;
  public PackageTools(MachineLibrary owner){this.owner=owner;}
  /// <summary>
  /// Installs the package at source (a .mmmod.zip, a mod folder with mod-package.json, a file in
  /// such a folder, or a folder holding exactly one .mmmod.zip) into library, against the game at
  /// runtime (BRIROREL.exe or its folder) and the installed parents, with the signed-in account's
  /// game access. Returns the installed project.json.
  /// </summary>
  public string InstallPath(string source,string runtime,string library,string[] parents){
   string game=File.Exists(runtime)?Path.GetDirectoryName(runtime):runtime;
   Func<string,bool> owns=key=>owner.account.SignedIn&&owner.account.HasGame(key);
   if(Directory.Exists(source)&&!File.Exists(Path.Combine(source,"mod-package.json"))){
    string[] archives=Directory.GetFiles(source,"*.mmmod.zip");
    if(archives.Length!=1)throw new IOException(archives.Length==0?"No mod package was found in this folder.":"This folder holds several mod packages. Choose one .mmmod.zip file.");
    source=archives[0];
   }
   if(File.Exists(source)&&source.EndsWith(".mmmod.zip",StringComparison.OrdinalIgnoreCase))return MachineMods.InstallArchive(source,library,game,parents,owns);
   if(File.Exists(source))source=Path.GetDirectoryName(source);
   return MachineMods.Install(source,library,game,parents,owns);
  }
  /// <summary>
  /// Stages a snapshot of the mod (mod-package.json, README and overrides) in its own %TEMP%
  /// folder and returns the archive made there; the staged mod-package.json sits beside it.
  /// It carries the release's version, description and publisher typed in the publish dialog.
  /// </summary>
  public string CreateModArchive(string folder,string version,string description,string publisher){return MachineStudio.Snapshot(folder,version,description,publisher);}
 }
 /// <summary>
 /// The runtime a submission is checked against: the BRIROREL build installed on this PC.
 /// </summary>
 ModCompatibility CompatibilityContract{get{return new ModCompatibility(this);}}
 sealed class ModCompatibility{
  readonly MachineLibrary owner;
  public ModCompatibility(MachineLibrary owner){this.owner=owner;}
  string RuntimeFolder(){string exe=owner.Runtime();if(exe==null)throw new IOException("Install BRIROREL before publishing, so the mod can be checked against the game.");return Path.GetDirectoryName(exe);}
  /// <summary>The installed game build, sent with a submission as its runtimeVersion.</summary>
  public string Runtime{get{return MachineMods.GameBuild(RuntimeFolder()).ToString(System.Globalization.CultureInfo.InvariantCulture);}}
  /// <summary>
  /// Checks the mod's whole dependency chain against the installed game and mods, as installing
  /// or playing it would: game access, parents present at their exact versions, the build range
  /// and the builds its gameplay extensions need.
  /// </summary>
  public void Validate(string folder){
   IEnumerable<string> installed=owner.projects.ToArray().Where(p=>File.Exists(p)&&MachineProjects.Read(p).package!=null).Select(Path.GetDirectoryName).Where(d=>!string.Equals(Path.GetFullPath(d),Path.GetFullPath(folder),StringComparison.OrdinalIgnoreCase)).ToList();
   MachineMods.Resolve(folder,installed,MachineMods.GameBuild(RuntimeFolder()),key=>owner.account.SignedIn&&owner.account.HasGame(key));
  }
 }
 /// <summary>
 /// Sends a submission to the publishing service as a multipart form made as the signed-in
 /// account (its bearer token): the text fields, the package archive and its manifest, POSTed
 /// to /publisher/submit beside /publisher/cancel. Returns the response body. A JSON error body
 /// becomes an IOException with its "error" text; other failures read as the service being
 /// unavailable, as in PublisherRequest.
 /// </summary>
 static class SignedPost{
  public static string Send(Uri endpoint,string token,Dictionary<string,string> fields,string fileField,string fileName,byte[] file,string manifestField,string manifestName,string manifestType,byte[] manifest){
   string boundary="----ModMachine"+Guid.NewGuid().ToString("N");
   byte[] payload;
   using(var body=new MemoryStream()){
    Action<string> text=value=>{byte[] bytes=System.Text.Encoding.UTF8.GetBytes(value);body.Write(bytes,0,bytes.Length);};
    foreach(var field in fields)text("--"+boundary+"\r\nContent-Disposition: form-data; name=\""+field.Key+"\"\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n"+field.Value+"\r\n");
    text("--"+boundary+"\r\nContent-Disposition: form-data; name=\""+fileField+"\"; filename=\""+fileName+"\"\r\nContent-Type: application/zip\r\n\r\n");body.Write(file,0,file.Length);text("\r\n");
    text("--"+boundary+"\r\nContent-Disposition: form-data; name=\""+manifestField+"\"; filename=\""+manifestName+"\"\r\nContent-Type: "+manifestType+"\r\n\r\n");body.Write(manifest,0,manifest.Length);text("\r\n");
    text("--"+boundary+"--\r\n");
    payload=body.ToArray();
   }
   var request=(HttpWebRequest)WebRequest.Create(new Uri(endpoint,"/publisher/submit"));
   request.Method="POST";request.ContentType="multipart/form-data; boundary="+boundary;request.ContentLength=payload.Length;
   request.Timeout=120000;request.ReadWriteTimeout=120000;request.AllowAutoRedirect=false;request.Headers["Authorization"]="Bearer "+token;
   try{
    using(var output=request.GetRequestStream())output.Write(payload,0,payload.Length);
    using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream(),System.Text.Encoding.UTF8))return reader.ReadToEnd();
   }catch(WebException ex){
    string error=null;
    if(ex.Response!=null)using(var response=ex.Response)using(var reader=new StreamReader(response.GetResponseStream())){
     try{var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());object value;if(data!=null&&data.TryGetValue("error",out value))error=Convert.ToString(value);}catch(ArgumentException){}catch(InvalidOperationException){}
    }
    throw new IOException(error??"Publishing service unavailable. Retry after checking your connection and sign-in.");
   }
  }
 }
     sealed class CloudModLaunch {
public string id;
public MachineLibrary library;
public async void Install() {
await library.InstallCloudMod(id,false);
}
public void Open() {
var installed=Path.Combine(MachineMods.Inside(library.libraryRoot,id),"project.json");
// If the project file is gone, a notice is shown instead of launching.
if(File.Exists(installed)){library.selected=installed;library.Play();return;}
library.notice.Text="This mod is no longer installed. Choose it from Discover.";
}}
        async Task CheckGameUpdates(){await CheckGameUpdates(false,false);}
async void InstallGame(){await InstallGame(true, false);}
 /// <summary>
 /// Index 0 maps to no specific release. The download version is cleared before the update check
 /// runs.
 /// </summary>
 sealed class ReleasePicker { public ComboBox versions; public MachineLibrary library; public async void SelectionChanged(object s,EventArgs e){library.selectedRelease=versions.SelectedIndex==0?null:(string)versions.SelectedItem;library.downloadItemVersion="";await library.CheckGameUpdates(false,false);}}
}}
