/*
 * Handles the launcher's own updates, the progress logging for updates, and the handoff that
 * applies a game update and then reopens the launcher. A launcher release is first checked with a
 * deadline. It is then downloaded and unpacked into `.launcher/self-pending`, with every file
 * hashed against the package manifest, and `release.json` is written last to mark the staging as
 * finished. `InstallPending` hashes that staging again before applying it, and
 * `CleanupAfterStartup` later removes rollback, staging and helper leftovers, but only once the
 * installed files verify. `UpdateRestart` waits for the old launcher to exit, applies or rolls
 * back a game release under a lock, records the result and restarts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace TimeSplitters.Launcher {
public static class SelfUpdate {
 /// <summary>
 /// If the caller's token is cancelled, the delay task ends first, so the caller gets
 /// OperationCanceledException. A plain timeout gives TimeoutException instead. Either way, the
 /// linked token cancels the check that was left behind.
 /// </summary>
 public static async Task<Release> CheckWithTimeout(ReleaseClient client,bool preview,TimeSpan limit,CancellationToken token){using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token)){
  var check=client.CheckLauncher(preview,linked.Token);
  var completed=await Task.WhenAny(check,Task.Delay(limit,token)).ConfigureAwait(false);
  if(completed!=check){linked.Cancel();ObserveFailure(check);token.ThrowIfCancellationRequested();throw new TimeoutException("Launcher update check timed out; opening the installed launcher.");}
  return await check.ConfigureAwait(false);
 }}
 /// <summary>
 /// Reading `Exception` marks a fault in the abandoned check as observed, so it is never raised
 /// later as an unobserved task exception.
 /// </summary>
 private static void ObserveFailure(Task pending){pending.ContinueWith(task=>{var ignored=task.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
 public static bool PreviewChannel(string root){var p=Core.PathIn(root,".launcher/preferences.json");try{return File.Exists(p)&&Json.Flag(Json.Object(File.ReadAllText(p)),"launcher_preview");}catch(Exception e){LauncherLog.Write(root,"Launcher preferences: "+e.Message);return false;}}
 public static string InstalledVersion(string root){var p=Core.PathIn(root,Core.SelfManifest);if(!File.Exists(p))return "";try{var version=Json.String(Json.Object(File.ReadAllText(p)),"version");GameVersion.Parse(version);return version;}catch(Exception e){LauncherLog.Write(root,"Launcher manifest: "+e.Message);return "";}}
 /// <summary>
 /// Returns a case-insensitive map from file name to SHA-256-length hex hash. The schema and
 /// version must match, each key must be allowed and not already present ignoring case, and the map
 /// must hold 2 to 12 files including both executables.
 /// </summary>
 internal static Dictionary<string,string> Manifest(string text,string expected){var manifest=Json.Object(text);Core.Require(Json.String(manifest,"schema")=="1"&&Json.String(manifest,"version")==expected,"Launcher package version or schema mismatch.");GameVersion.Parse(expected);object raw;Core.Require(manifest.TryGetValue("files",out raw)&&raw is Dictionary<string,object>,"Launcher file manifest is missing.");var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var pair in(Dictionary<string,object>)raw){Core.RequireSafePath(pair.Key);Core.Require((pair.Key==Core.LauncherName||pair.Key==Core.AppPath||LauncherPlatform.LauncherResource(pair.Key))&&!result.ContainsKey(pair.Key),"Unexpected launcher package file.");var hash=Convert.ToString(pair.Value);Core.Require(Regex.IsMatch(hash??"","^[0-9a-fA-F]{64}$"),"Invalid launcher file checksum.");result.Add(pair.Key,hash);}Core.Require(result.Count>=2&&result.Count<=12&&result.ContainsKey(Core.LauncherName)&&result.ContainsKey(Core.AppPath),"Launcher package is incomplete.");return result;}
 /// <summary>
 /// True only when the installed manifest parses and every file it lists exists with a matching
 /// hash. Any error is logged and counts as incomplete.
 /// </summary>
 public static bool Complete(string root){try{var version=InstalledVersion(root);if(version.Length==0)return false;var hashes=Manifest(File.ReadAllText(Core.PathIn(root,Core.SelfManifest)),version);return hashes.All(pair=>File.Exists(Core.PathIn(root,pair.Key))&&Core.Hash(Core.PathIn(root,pair.Key)).Equals(pair.Value,StringComparison.OrdinalIgnoreCase));}catch(Exception error){LauncherLog.Write(root,"Launcher file validation: "+error.Message);return false;}}
 /// <summary>
 /// Nothing is touched while a self-transaction directory exists or the install fails to verify.
 /// Staging is removed when `release.json` is missing or its version is not newer than the
 /// installed one. If that version cannot be parsed, `stale` stays false and the staging is kept.
 /// Each helper executable is deleted only when no work that could still need it is on disk.
 /// </summary>
 public static void CleanupAfterStartup(string root){try{if(!Directory.Exists(Core.PathIn(root,".launcher/self-transaction"))&&Complete(root)){TryCleanup(root,".launcher/self-rollback",true);var stagingRoot=Core.PathIn(root,".launcher/self-pending");if(Directory.Exists(stagingRoot)){var releaseFile=Core.PathIn(stagingRoot,"release.json");var stale=!File.Exists(releaseFile);if(!stale)try{stale=GameVersion.Parse(Json.String(Json.Object(File.ReadAllText(releaseFile)),"version")).CompareTo(GameVersion.Parse(InstalledVersion(root)))<=0;}catch(Exception error){LauncherLog.Write(root,"Launcher staging cleanup deferred: "+error.Message);}if(stale)TryCleanup(root,".launcher/self-pending",true);}if(!Directory.Exists(stagingRoot))TryCleanup(root,".launcher/self-helper.exe",false);if(!Directory.Exists(Core.PathIn(root,".launcher/transaction"))&&!Directory.Exists(Core.PathIn(root,".launcher/pending")))TryCleanup(root,".launcher/update-helper.exe",false);}}catch(Exception error){LauncherLog.Write(root,"Launcher cleanup deferred: "+error.Message);}}
 /// <summary>
 /// Failures are logged rather than thrown, so one leftover that cannot be removed does not stop
 /// the rest of the cleanup.
 /// </summary>
 private static void TryCleanup(string root,string relative,bool directory){try{if(directory)Core.RemoveOwned(root,relative);else{var path=Core.PathIn(root,relative);if(File.Exists(path))File.Delete(path);}}catch(Exception error){LauncherLog.Write(root,"Launcher cleanup deferred for "+relative+": "+error.Message);}}
 /// <summary>
 /// `destination` must not exist yet, and `FileMode.CreateNew` below also refuses to overwrite any
 /// file.
 /// </summary>
 public static List<Change> Unpack(string archive,string destination,string expected,CancellationToken token=default(CancellationToken)){token.ThrowIfCancellationRequested();Core.Require(!Directory.Exists(destination),"Launcher staging already exists.");using(var zip=ZipFile.OpenRead(archive)){
  // The archive may hold 1 to 12 entries, and exactly one manifest of at most 16 KiB.
  Core.Require(zip.Entries.Count>0&&zip.Entries.Count<=12,"Unexpected launcher archive layout.");var manifest=zip.Entries.Where(e=>e.FullName==Core.SelfManifest).ToArray();Core.Require(manifest.Length==1&&manifest[0].Length<=16384,"Launcher manifest is missing or too large.");string text;using(StreamReader r=new StreamReader(manifest[0].Open()))text=r.ReadToEnd();
  var hashes=Manifest(text,expected);var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
  // Entries whose Unix mode marks a symbolic link, or whose Windows attributes mark a reparse
  // point, are rejected. Files may expand to 32 MiB in total. The manifest is an archive file but
  // not one of its own hash entries, so 3 listed files require exactly 4 files in the archive. The
  // free-space check asks for twice the expanded size plus 16 MiB.
  foreach(var e in zip.Entries){Core.RequireSafePath(e.FullName.TrimEnd('/'));Core.Require((e.ExternalAttributes>>16&0xF000)!=0xA000&&(e.ExternalAttributes&0x400)==0,"Linked launcher archive entry.");if(!e.FullName.EndsWith("/",StringComparison.Ordinal)){Core.Require(Core.LauncherFile(e.FullName)&&names.Add(e.FullName),"Unexpected or duplicate launcher archive file.");total+=e.Length;Core.Require(e.Length<=33554432&&total<=33554432,"Expanded launcher package is too large.");}}Core.Require(names.Count==hashes.Count+1,"Launcher package files are missing.");Core.CheckSpace(Path.GetDirectoryName(archive),total*2+16777216);Directory.CreateDirectory(destination);
  // Each file is hashed right after it is written. An entry that is absent from the manifest fails
  // at the `hashes` lookup.
  foreach(var entry in zip.Entries.Where(e=>!e.FullName.EndsWith("/",StringComparison.Ordinal))){token.ThrowIfCancellationRequested();var target=Core.PathIn(destination,entry.FullName);Directory.CreateDirectory(Path.GetDirectoryName(target));AntivirusErrors.At(target,()=>{using(var input=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew)){byte[] b=new byte[65536];int r;while((r=input.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();output.Write(b,0,r);}}if(entry.FullName!=Core.SelfManifest)Core.Require(Core.Hash(target).Equals(hashes[entry.FullName],StringComparison.OrdinalIgnoreCase),"Launcher file checksum mismatch.");});}return ValidatePayload(destination,expected);}}
 /// <summary>
 /// Reads the manifest back from disk and hashes every staged file again. It returns one change per
 /// file, with the manifest always appended last.
 /// </summary>
 private static List<Change> ValidatePayload(string payload,string expected){var hashes=Manifest(File.ReadAllText(Core.PathIn(payload,Core.SelfManifest)),expected);var changes=new List<Change>();foreach(var pair in hashes){var p=Core.PathIn(payload,pair.Key);Core.Require(Core.Hash(p).Equals(pair.Value,StringComparison.OrdinalIgnoreCase),"Staged launcher file changed: "+pair.Key);changes.Add(new Change{Name=pair.Key,Source=p});}changes.Add(new Change{Name=Core.SelfManifest,Source=Core.PathIn(payload,Core.SelfManifest)});return changes;}
 public static async Task<bool> Prepare(string root,Release release,ReleaseClient client,IProgress<double> progress,CancellationToken token,bool repair=false){
  // Returns false without staging anything when there is no release or the release is older than
  // the installed version. It also returns false when the install verifies and the release is not
  // newer. Repair is only allowed for one specific release tag.
  if(release==null)return false;var installed=InstalledVersion(root);Core.Require(!repair||release.Tag=="1.8.4","Repair requires the currently running launcher release.");if(!repair&&installed.Length>0&&Complete(root)&&GameVersion.Parse(release.Tag).CompareTo(GameVersion.Parse(installed))<=0)return false;if(installed.Length>0&&GameVersion.Parse(release.Tag).CompareTo(GameVersion.Parse(installed))<0)return false;
  // Space is reserved as four times the package size plus 32 MiB, to cover the archive, the
  // expanded files and the copies made during install.
  Core.Require(!Core.GameRunning(),"Close the game before installing a launcher update.");Core.CheckSpace(root,release.Size*4+33554432);
  // A repair never replaces staging that already exists. A normal update clears any earlier
  // staging first.
  Core.Require(!repair||!Directory.Exists(Core.PathIn(root,".launcher/self-pending")),"A launcher update is already staged. Restart the launcher before repairing.");Core.RemoveOwned(root,".launcher/self-pending");var pending=Core.PathIn(root,".launcher/self-pending");Directory.CreateDirectory(pending);
  // `release.json` is written only after the unpack succeeds, and the install and cleanup steps
  // rely on it being present. Deleting the archive and forgetting the download state stops a later
  // download from resuming a finished transfer.
  try{var archive=Path.Combine(pending,"launcher.zip");await client.Download(release,archive,progress,token,Core.PathIn(root,".launcher/downloads/launcher")).ConfigureAwait(false);token.ThrowIfCancellationRequested();var changes=await Task.Run(()=>Unpack(archive,Path.Combine(pending,"payload"),release.Tag,token),token).ConfigureAwait(false);token.ThrowIfCancellationRequested();Core.Write(Path.Combine(pending,"release.json"),Json.Encode(new{version=release.Tag}));File.Delete(archive);DownloadTransfer.Forget(Core.PathIn(root,".launcher/downloads/launcher"));return true;}
  catch{if(repair)try{Core.DiscardRepairStaging(root,true);}catch{}else TryCleanup(root,".launcher/self-pending",true);throw;}
 }
 /// <summary>
 /// The payload is hashed again immediately before `ApplyLauncher`, so any change to the staged
 /// files after `Prepare` stops the install.
 /// </summary>
 public static void InstallPending(string root){var pending=Core.PathIn(root,".launcher/self-pending");var version=Json.String(Json.Object(File.ReadAllText(Path.Combine(pending,"release.json"))),"version");var changes=ValidatePayload(Core.PathIn(pending,"payload"),version);Core.ApplyLauncher(root,changes,null);Core.RemoveOwned(root,".launcher/self-pending");}
 /// <summary>
 /// `GetProcessById` throws ArgumentException when the process has already exited, which is treated
 /// as success. Otherwise the call waits up to 30 seconds.
 /// </summary>
 public static void WaitForParent(int pid){try{using(var parent=Process.GetProcessById(pid))Core.Require(parent.WaitForExit(30000),"The previous launcher did not close.");}catch(ArgumentException){}}
 /// <summary>
 /// Trailing backslashes are doubled so that they do not escape the closing quote. For example,
 /// `C:\dir\` has one trailing backslash, gains a second, and becomes `"C:\dir\\"`.
 /// </summary>
 public static string Quote(string value){Core.Require(!value.Contains("\""),"Invalid quoted path.");return "\""+value+new string('\\',value.Length-value.TrimEnd('\\').Length)+"\"";}
 /// <summary>
 /// The child application receives `--from-bootstrap` with the parent process id and, optionally,
 /// `--offline`.
 /// </summary>
 public static void StartApplication(string root,int parent,bool offline=false){var path=Core.PathIn(root,Core.AppPath);Core.Require(File.Exists(path),"Launcher application files are missing: "+path+". Extract the complete launcher ZIP into this folder and try again. Check antivirus quarantine/security history if the file disappeared.");AntivirusErrors.Start(new ProcessStartInfo(path,"--from-bootstrap "+parent+(offline?" --offline":""))
  {WorkingDirectory=root,UseShellExecute=true});}
}
/// <summary>
/// Logs when each update phase starts and how long it took, and passes every message on to an
/// optional target.
/// </summary>
public sealed class UpdateProgress:IProgress<string>,IDisposable {
 private readonly string root;private readonly IProgress<string> target;private string phase;private readonly Stopwatch elapsed=Stopwatch.StartNew();
 public UpdateProgress(string root,IProgress<string> target=null){this.root=root;this.target=target;}
 private void FinishPhase(){if(phase!=null)LauncherLog.Write(root,"Update phase completed: "+phase+" ("+elapsed.Elapsed.TotalSeconds.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" s)");}
 /// <summary>
 /// The phase name is the text before " · ". For example, "Downloading · 40%" and then "Downloading
 /// · 80%" stay in one phase, so only the first of them logs a start.
 /// </summary>
 public void Report(string message){var name=message.Split(new[]{" · "},StringSplitOptions.None)[0];if(name!=phase){FinishPhase();phase=name;elapsed.Restart();LauncherLog.Write(root,"Update phase: "+phase);}Send(target,message);}
 /// <summary>
 /// Logs the duration of the final phase, which no later message would otherwise close.
 /// </summary>
 public void Dispose(){FinishPhase();phase=null;}
 /// <summary>
 /// Errors thrown by the receiver are swallowed, so progress reporting can never abort an update.
 /// </summary>
 public static void Send(IProgress<string> progress,string message){if(progress!=null)try{progress.Report(message);}catch{}}
 /// <summary>
 /// Uses integer percent, so 3 of 4 gives 75 and 2 of 3 gives 66. A total of zero reports 100.
 /// </summary>
 public static void Count(IProgress<string> progress,string phase,long completed,long total){Send(progress,phase+" · "+(total==0?100:completed*100/total)+"%");}
}
public static class UpdateRestart {
 /// <summary>
 /// Returns 0 on success and 1 on failure. The lock covers only the recovery and apply steps, so
 /// `reportFailure` and the restart run after it is released. On failure, `last-result.txt`
 /// receives the recovery message for antivirus-related errors and the plain exception message
 /// otherwise. The restart is skipped when the launcher executable is missing.
 /// </summary>
 public static int ApplyGame(string root,int parent,bool rollback,Action restart,Action<Exception> reportFailure=null,IProgress<string> progress=null){UpdateProgress.Send(progress,"Waiting for the launcher to close");SelfUpdate.WaitForParent(parent);Exception failure=null;using(var updateLock=LauncherPlatform.AcquireUpdateLock(root))try{Core.Require(!Core.GameRunning(),"Close the game before changing the installed release.");UpdateProgress.Send(progress,"Recovering interrupted work");Core.Recover(root);if(rollback)Core.Rollback(root,progress);else Core.InstallPending(root,progress);Core.Write(Core.PathIn(root,".launcher/last-result.txt"),rollback?"Previous release restored.":"Release files installed and verified successfully.");}catch(Exception error){failure=error;UpdateProgress.Send(progress,"Update failed; reopening the recovered launcher");LauncherLog.Write(root,error.ToString());var message=AntivirusErrors.Find(error)==null?error.Message:RecoveryInfo.From(error,false).Message;Core.Write(Core.PathIn(root,".launcher/last-result.txt"),"Update failed: "+message+" Check launcher.log before retrying.");}if(failure!=null&&reportFailure!=null)reportFailure(failure);UpdateProgress.Send(progress,"Reopening the launcher");if(File.Exists(Core.PathIn(root,Core.LauncherName)))restart();return failure==null?0:1;}
}
}
