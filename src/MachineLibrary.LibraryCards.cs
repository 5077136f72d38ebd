/*
 * Builds the launcher's page for the chosen side-bar entry, and in particular the card-based
 * Library. RenderPage normalises the requested page, sends signed-out users to Account, highlights
 * the navigation button, and then either hands off to another page builder or lays out Library
 * rows in order: game card, installed projects, catalog mods not yet installed, community mods and
 * user-created mods. Card and AddLibraryCardActions build each tile. ProjectArtwork walks a mod's
 * dependency chain until it finds an image. The card helpers read shared form state such as
 * selected, filter, transferring, launching and discoverCatalog, which decides what is shown and
 * which buttons are enabled.
 */
using System; using System.Diagnostics; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Linq; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Runtime.InteropServices; using System.Web.Script.Serialization; using System.Windows.Forms; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms; using Microsoft.VisualBasic;
namespace BRIROREL.Distribution {
sealed partial class MachineLibrary:Form {
 /// <summary>
 /// Builds the page named by target into body; rediscover only matters for Library, where it asks
 /// for the project list to be refreshed first.
 /// </summary>
 void RenderPage(string target,bool rediscover){
  // Page names some callers use for the pages the side bar knows under other keys.
  if(target=="Updates")target="Downloads";else if(target=="Shop")target="Discover";else if(target=="Mods"||target=="My Mods"||target=="Home")target="Library";
  // Clears a selection whose project file no longer exists, so later code that reads selected
  // never opens a missing file.
  if(selected!=null&&!File.Exists(selected))selected=null;
  if(target=="Library"){if(rediscover)RefreshProjectsAsync();}
  // When signed out, every page except Library becomes Account; App updates is let through only
  // while startupMaintenance is set.
  if(!account.SignedIn&&target!="Library"&&(!startupMaintenance||target!="App updates"))target="Account";RefreshGameVersion();
  // Highlights the button whose key equals the final target. The App updates label gets a trailing
  // dot whenever platformUpdate is non-null.
  page=target;notice.Text="Mod Machine  •  Games and projects share installed content. No game data is copied when creating a project.";foreach(var item in navigation){item.Value.BackColor=item.Key==target?PanelColor:Ink;item.Value.ForeColor=item.Key==target?Color.White:Muted;item.Value.FlatAppearance.BorderColor=item.Key==target?PanelColor:Ink;} navigation["App updates"].Text=platformUpdate==null?"App updates":"App updates •"; RefreshProfile();
  if(target=="Utilities"||target=="Engine"){UtilitiesPage();return;}
  if(target=="Reports"){ReportsPage();return;}
  if(target=="Account"){AccountPage();return;}
  if(target=="Redeem code"){RedeemPage();return;}
  if(target=="App updates"){DownloadsPage(true);return;}
  if(target=="Studio"){Studio();return;}
  if(target=="Publishing"){Publishing(null);return;}
  if(target=="Discover"){ShowDiscover();return;}
  if(target=="Downloads"){UpdatesHome();return;}
  // accountOwnsGame may be null while access is being checked; anything but true shows a reduced
  // library holding only the user-created mods.
  if(accountOwnsGame!=true){Clear("Your library",refreshingAccess?"Checking your game access…":"Your owned games and mods appear here.");Row(58).Controls.Add(Button("Browse Discover",delegate{ShowPage("Discover",true);},190,true));
   body.Controls.Add(Label("User Created",900,42,22,Color.White));var card=Row(228);card.Tag="cards";card.Name="user-created-cards";foreach(var p in CardPage("local",projects.Where(IsLocalCreatedMod),delegate{ShowPage("Library",false);}))card.Controls.Add(UserModCard(p));Fit();return;}
  // The count adds one for the game itself, so no projects gives "1 title" and two projects give
  // "3 titles".
  Clear("Your library",(projects.Count+1)+(projects.Count==0?" title":" titles")+"  •  Games, mods and modes");
  Hero(selected);
  // The extra actions appear only when the selected project has a package; package metadata is
  // read from the folder containing the project file.
  if(selected!=null&&MachineProjects.ReadForDisplay(selected).package!=null){var packageFolder=Path.GetDirectoryName(selected);var package=MachineMods.ReadMetadata(packageFolder);var actions=Row(48);if(IsLocalCreatedMod(selected)){var modActions=Row(58);
    modActions.Controls.Add(EditWithAgentButton(selected,170));modActions.Controls.Add(Button("Open mod folder",delegate(){Process.Start("explorer.exe",packageFolder);},170,false));
    // Publish is offered only when the signed-in user's id matches the project's ownerUserId.
    if(account.SignedIn&&MachineProjects.ReadForDisplay(selected).ownerUserId==account.UserId)modActions.Controls.Add(Button("Publish",async delegate{await PublishStudioMod(packageFolder);},170,true));
    // The path is copied into renamePath so the Rename and Delete handlers keep this project even
    // if selected changes later. Delete stays disabled during a transfer, a launch or Studio mod
    // creation.
    string renamePath=selected;modActions.Controls.Add(Button("Rename mod",delegate{RenameMod(renamePath);},150,false));var remove=Button("Delete mod",delegate{DeleteSelectedMod(renamePath);},150,false);remove.BackColor=Color.FromArgb(155,48,62);remove.Enabled=!transferring&&!launching&&!creatingStudioMod;Row(58).Controls.Add(remove);}
   // Mods that need brirorel show a build range from minimumBuild and maximumBuild; other
   // requirements show their plain version.
   actions.Controls.Add(Label("Requires "+package.requires.id+" "+(package.requires.id=="brirorel"?MachineMods.BuildRange(package.requires.minimumBuild,package.requires.maximumBuild):package.requires.version),420,40,11,Muted));}
  // The details view stops here, after the Back button, so filter chips and card rows are not
  // drawn.
  if(titleDetails){Row(58).Controls.Add(Button("Back to Library",delegate{ShowPage("Library",true);},180,false));return;}
  // Each chip stores its value into filter and re-renders without rediscovery; the chip equal to
  // filter is drawn as the active one.
  var chips=Row(52);foreach(var value in new[]{"All","Installed","Games","Mods & modes","Community"})chips.Controls.Add(Button(value,delegate{filter=value;ShowPage("Library",false);},value=="All"?65:(value=="Mods & modes"?140:110),value==filter));
  chips.Controls.Add(Button("+ Add local project",ImportProject,180,false));var featured=Row(228);featured.Tag="cards";
  // The game card is hidden for the Community and Mods & modes filters, and under Installed it
  // appears only when Runtime() returns a runtime.
  if(filter!="Community"&&filter!="Mods & modes"&&(filter!="Installed"||Runtime()!=null))featured.Controls.Add(Card("DC Aftermath","Mod Machine Games · "+displayedVersion+(HasGameUpdate?" → "+gameUpdate.available:""),delegate{ShowTitleDetails(null);},selected==null,accountOwnsGame!=true,null,HasGameUpdate,delegate{CheckGameUpdates(true,false);},null,true));
  // Unreadable projects are dropped because DisplayProjectOrNull returns null for them; community
  // and user-created projects are left for their own rows. The Installed test checks the game
  // runtime, not each project, and the row is hidden when it ends up empty.
  foreach(var path in CardPage("library:"+filter,projects.Where(delegate(string f){MachineProject v=DisplayProjectOrNull(f);return filter!="Community"&&v!=null&&!IsCommunityProject(f)&&!IsLocalCreatedMod(f)&&(filter!="Games"||v.kind=="Game")&&(filter!="Mods & modes"||v.kind!="Game")&&(filter!="Installed"||Runtime()!=null);}),delegate{ShowPage("Library",false);})){MachineProject info=MachineProjects.ReadForDisplay(path);featured.Controls.Add(Card(info.name,ProjectVersionLabel(path,info.kind),delegate{ShowTitleDetails(path);},selected==path,workspace==null&&accountOwnsGame!=true,ProjectArtwork(path),AvailableModUpdate(path)!=null||HasGameUpdate,delegate{ReviewTitleUpdate(path);},path,true));}featured.Visible=featured.Controls.Count>0;
  // Lists non-community catalog mods whose mod-package.json is not yet in the library folder.
  // Under the Community filter the predicate rejects every mod, so the row stays empty.
  if(discoverCatalog!=null&&filter!="Games"&&filter!="Installed"){var loadedCloud=discoverCatalog.mods.Where(delegate(CloudMod m){return filter!="Community"&&!m.IsCommunity&&!File.Exists(Path.Combine(MachineMods.Inside(libraryRoot,m.id),"mod-package.json"));}).ToArray();
    if(loadedCloud.Length>0){body.Controls.Add(Label("Available to install",900,42,22,Color.White));var loaded=Row(288);loaded.Tag="discover-cards";
    foreach(var cloud in CardPage("available:"+filter,loadedCloud,delegate{ShowPage("Library",false);}))loaded.Controls.Add(CloudModCard(cloud));}}
  if(filter!="Games"){body.Controls.Add(Label("Community",900,42,22,Color.White));var community=Row(288);community.Tag="cards";community.Name="community-cards";
  foreach(var path in CardPage("community-installed:"+filter,projects.Where(delegate(string f){return !IsLocalCreatedMod(f)&&IsCommunityProject(f);}),delegate{ShowPage("Library",false);}))community.Controls.Add(Card(MachineProjects.ReadForDisplay(path).name,ProjectVersionLabel(path,MachineProjects.ReadForDisplay(path).kind),delegate{ShowTitleDetails(path);},selected==path,accountOwnsGame!=true,ProjectArtwork(path),AvailableModUpdate(path)!=null,delegate{ReviewTitleUpdate(path);},path,true));
  // Catalog community mods are listed only while no project.json exists for them locally; a
  // placeholder label fills the row if nothing was added.
  if(filter!="Installed"&&discoverCatalog!=null)foreach(var cloud in CardPage("community-available:"+filter,discoverCatalog.mods.Where(delegate(CloudMod m){return m.IsCommunity&&!File.Exists(Path.Combine(MachineMods.Inside(libraryRoot,m.id),"project.json"));}),delegate{ShowPage("Library",false);}))community.Controls.Add(CloudModCard(cloud));if(community.Controls.Count==0)community.Controls.Add(Label("No community mods to show yet.",600,45,12,Muted));}
  // User-created mods are hidden under the Games and Community filters.
  if(filter!="Games"&&filter!="Community"){body.Controls.Add(Label("User Created",900,42,22,Color.White));var userCreated=Row(228);userCreated.Tag="cards";userCreated.Name="user-created-cards";
  foreach(var path in CardPage("created:"+filter,projects.Where(IsLocalCreatedMod),delegate{ShowPage("Library",false);}))userCreated.Controls.Add(UserModCard(path));
  if(userCreated.Controls.Count==0)userCreated.Controls.Add(Label("Create your first mod in Studio.",600,45,12,Muted));}
  // A catalog fetch starts only if none is loading and discoverCheckedAt still holds its MinValue
  // start value. The game update check runs once, when signed in and no transfer, check or
  // workspace is active.
  if(!loadingDiscover&&discoverCheckedAt==DateTime.MinValue)BrowseCloudMods();if(!libraryUpdateChecked&&!checkingUpdates&&!transferring&&workspace==null&&account.SignedIn)CheckGameUpdates(false,false);Fit();
 }
 /// <summary>
 /// Walks from a mod's folder to the mods it requires until an image is found. Each folder tries,
 /// in order: local artwork, blank-extension cover, the mod's own artwork, catalog artwork, a
 /// brirorel fallback, the required mod's artwork, and finally the installed project of the
 /// required mod. For example, A requires B and B requires brirorel: if no image is found for A,
 /// the walk moves to B's folder and returns cover (or banner for discover). A repeated id or more
 /// than 16 ids ends the walk with null, and so does any exception.
 /// </summary>
 Image ProjectArtwork(string path,bool discover=false){if(path==null)return null;string folder=Path.GetDirectoryName(path);try{var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);while(File.Exists(Path.Combine(folder,"mod-package.json"))){var local=LocalArtwork(folder,discover);if(local!=null)return local;var mod=MachineMods.ReadMetadata(folder);if(!seen.Add(mod.id)||seen.Count>16)return null;var art=(mod.extensions??new ModExtension[0]).Any(e=>e.api=="blank-v1"||e.api=="blank-input-v1")?blankCover:ModArtwork(mod.id,mod.version);if(art!=null)return discover?DiscoverArtwork(art):art;var cloud=discoverCatalog==null?null:discoverCatalog.mods.FirstOrDefault(m=>m.id==mod.id);if(cloud!=null){art=ModArtwork(cloud.artworkId,cloud.artworkVersion);if(art!=null)return discover?DiscoverArtwork(art):art;if(cloud.artworkId=="brirorel")return discover?banner:cover;}if(mod.requires.id=="brirorel")return (mod.id??"").StartsWith("user-",StringComparison.Ordinal)?logo:(discover?banner:cover);art=ModArtwork(mod.requires.id,mod.requires.version);if(art!=null)return discover?DiscoverArtwork(art):art;string parent=projects.FirstOrDefault(p=>MachineProjects.ReadForDisplay(p).package!=null&&MachineMods.ReadMetadata(Path.GetDirectoryName(p)).id==mod.requires.id);if(parent==null)return null; folder=Path.GetDirectoryName(parent);}}catch(Exception){}return null;}
 /// <summary>
 /// Turns read failures into null so list filters can skip damaged projects instead of failing the
 /// whole page.
 /// </summary>
 MachineProject DisplayProjectOrNull(string path){try{return MachineProjects.ReadForDisplay(path);}catch(Exception){return null;}}
 /// <summary>
 /// A mod counts as community when its id starts with "user-" or the catalog marks it community;
 /// metadata that cannot be read counts as not community.
 /// </summary>
 bool IsLocalCreatedMod(string path){var project=DisplayProjectOrNull(path);return project!=null&&project.userCreated&&project.package!=null;} bool IsCommunityProject(string path){try{string id=MachineMods.ReadMetadata(Path.GetDirectoryName(path)).id;return id.StartsWith("user-",StringComparison.Ordinal)||(discoverCatalog!=null&&discoverCatalog.mods.Any(m=>m.id==id&&m.IsCommunity));}catch{return false;}} Control UserModCard(string path){var info=MachineProjects.ReadForDisplay(path);var card=Card(info.name,"Community mod · "+info.publisher,delegate{ShowTitleDetails(path);},selected==path,accountOwnsGame!=true,ProjectArtwork(path),false,null,null,false);AddLibraryCardActions(card,path);CompactLibraryCard(card);return card;}
 /// <summary>
 /// Moves every button up 38 pixels and shrinks the card to match, so the 218 action row lands at
 /// 180.
 /// </summary>
 void CompactLibraryCard(Control card){foreach(Control child in card.Controls)if(child is Button)child.Top-=38;card.Height-=38;}
 /// <summary>
 /// With a card-update button present, the mod button takes a full-width second row and the card
 /// grows to 316; otherwise it sits beside Play at height 268. A local mod that the signed-in user
 /// owns gets its own four-button layout at height 356. Play is enabled only when the account owns
 /// the game and the project file, if any, still exists.
 /// </summary>
 void AddLibraryCardActions(Control card,string path){var play=Button(Runtime()==null?"Install game":"Play",delegate{if(path!=null)Play(path);else if(Runtime()==null)InstallGame(false,false);},112,true);play.SetBounds(12,218,112,40);play.Enabled=!transferring&&!launching&&accountOwnsGame==true&&(path==null||File.Exists(path));card.Controls.Add(play);var modThis=ModThisButton(path,124);var updateShown=card.Controls.Find("card-update",false).Length>0;modThis.SetBounds(updateShown?12:134,updateShown?266:218,updateShown?246:124,40);card.Controls.Add(modThis);card.Height=updateShown?316:268;if(path!=null&&IsLocalCreatedMod(path)&&account.SignedIn&&MachineProjects.ReadForDisplay(path).ownerUserId==account.UserId){play.SetBounds(12,218,246,36);modThis.SetBounds(12,262,118,40);var publish=Button("Publish",async delegate{await PublishStudioMod(Path.GetDirectoryName(path));},118,true);publish.SetBounds(140,262,118,40);publish.Enabled=!transferring;card.Controls.Add(publish);var edit=EditWithAgentButton(path,246);edit.SetBounds(12,306,246,40);card.Controls.Add(edit);card.Height=356;}}
 Control Card(string title,string subtitle,Action select,bool active,bool unowned=false,Image artwork=null,bool updateAvailable=false,Action updateAction=null,string source=null,bool modAction=true){var card=new Panel{Width=270,Height=214,BackColor=PanelColor,Margin=new Padding(0,0,16,14),Cursor=Cursors.Hand};
  // Unowned cards show a greyed image. With no artwork, the grey cover is made once and cached in
  // greyCover. A greyed copy of supplied artwork is a new image, so it is disposed together with
  // its PictureBox.
  var art=new PictureBox{Image=unowned?(artwork==null?greyCover??(greyCover=Grey(cover)):Grey(artwork)):(artwork??cover),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(8,8,254,96),Cursor=Cursors.Hand};art.Click+=delegate{Guard(select);};card.Controls.Add(art);if(unowned&&artwork!=null){var ownedImage=art.Image;art.Disposed+=delegate{ownedImage.Dispose();};}
  // The update button is named card-update so AddLibraryCardActions can find it. That is why it
  // must be added before that method runs.
  if(updateAvailable){var update=Button("New Update",delegate{ReviewTitleUpdate(source);},124,false);update.Name="card-update";update.SetBounds(134,218,124,40);update.Enabled=!transferring&&!checkingUpdates&&!unowned;card.Controls.Add(update);}
  var text=Label(title,250,25,12,unowned?Muted:Color.White);text.Location=new Point(12,114);text.Click+=delegate{Guard(select);};card.Controls.Add(text);
  var small=new Label{Text=subtitle,AutoEllipsis=true,ForeColor=Muted,Bounds=new Rectangle(12,144,248,28),Font=new Font("Segoe UI",12,FontStyle.Regular,GraphicsUnit.Pixel)};small.Click+=delegate{Guard(select);};card.Controls.Add(small);
  card.Click+=delegate{Guard(select);};
  // The active card gets a 2-pixel accent border, others a 1-pixel grey one. Cards built with
  // modAction false get their actions from the caller instead, as UserModCard does.
  card.Paint+=delegate(object sender,PaintEventArgs e){using(var pen=new Pen(active?Accent:Color.FromArgb(43,54,63),active?2:1))e.Graphics.DrawRectangle(pen,1,1,card.Width-3,card.Height-3);};if(modAction){AddLibraryCardActions(card,source);CompactLibraryCard(card);}
  return card;
 }
 /// <summary>
 /// Returns null for no path, user-created or package-less projects, or no loaded catalog.
 /// Otherwise returns the catalog mod with the installed id for which ModAction of the installed
 /// and catalog versions gives "Update".
 /// </summary>
 CloudMod AvailableModUpdate(string path){var project=path==null?null:MachineProjects.ReadForDisplay(path);if(project==null||project.userCreated||project.package==null||discoverCatalog==null)return null;var installedMod=MachineMods.ReadMetadata(Path.GetDirectoryName(path));return discoverCatalog.mods.FirstOrDefault(m=>m.id==installedMod.id&&ModAction(installedMod.version,m.version)=="Update");}
}
}
