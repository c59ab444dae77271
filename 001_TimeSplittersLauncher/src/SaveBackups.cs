/*
 * Backs up a game save folder into a zip archive of 64 KiB blocks and restores it through a
 * journaled folder swap. All-zero blocks are left out of the archive and treated as gaps. Create
 * and Restore take the save lock, run Recover to finish or roll back an earlier interrupted
 * restore, and then do their work. BeforeGameChange runs the same steps without taking the lock.
 * Every archive carries a backup.json manifest plus its SHA-256, and Read checks the manifest, the
 * block layout and the zip entry list before any block is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TimeSplitters.Launcher {
public static class SaveBackups {
 /// <summary>
 /// Archives are stored under the installation root as &lt;id&gt;.tsfpsave.
 /// </summary>
 public const string Folder = "Backups/Saves";
 /// <summary>
 /// The default transaction folder under root, used while the save folder is at its default
 /// location.
 /// </summary>
 private const string Work = ".launcher/save-restore";
 /// <summary>
 /// BlockSize is the unit of storage and hashing. MaxBlocks times BlockSize equals DataLimit (8192
 /// × 64 KiB = 512 MiB), so the block cap and the data cap describe the same ceiling.
 /// </summary>
 private const int BlockSize = 64 * 1024, MaxFiles = 1024, MaxBlocks = 8192;
 /// <summary>
 /// DataLimit counts only the nonzero bytes actually stored. LogicalLimit counts full file lengths
 /// including zero gaps, so a mostly empty file can be large logically yet cheap to store.
 /// </summary>
 private const long DataLimit = 512L * 1024 * 1024, LogicalLimit = 64L * 1024 * 1024 * 1024;
 /// <summary>
 /// This file exists only while a restore targets a non-default save folder. Its presence switches
 /// WorkRoot and WorkRelative to a folder beside that target.
 /// </summary>
 private const string LocationJournal = ".launcher/save-restore-location.txt";
 /// <summary>
 /// Returns the save folder a pending transaction was aimed at, or the default location when no
 /// location record exists. The 4096-byte cap rejects a corrupt record before it is read.
 /// </summary>
 static string TransactionSaves(string root){var path=Core.PathIn(root,LocationJournal);if(!File.Exists(path))return SaveLocations.Default(root);Core.Require(new FileInfo(path).Length<4096,"Invalid save recovery location; files retained.");return SaveLocations.Validate(File.ReadAllText(path).TrimEnd('\r','\n'));}
 /// <summary>
 /// For relocated saves, the folder name takes the first 16 hex digits of the SHA-256 of the full
 /// root path, so different roots with the same parent directory get separate work folders.
 /// </summary>
 static string WorkRelative(string root){return File.Exists(Core.PathIn(root,LocationJournal))?".launcher/save-restore-"+Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root)),Encoding.UTF8.GetByteCount(Path.GetFullPath(root))).Substring(0,16):Work;}
 /// <summary>
 /// For relocated saves, work happens in the parent of the save folder, the same directory the live
 /// folder is moved within.
 /// </summary>
 static string WorkRoot(string root){return File.Exists(Core.PathIn(root,LocationJournal))?Path.GetDirectoryName(TransactionSaves(root)):root;}
 static string TransactionPath(string root,string suffix){return Core.PathIn(WorkRoot(root),WorkRelative(root)+suffix);}
 /// <summary>
 /// Only a non-default destination writes the location record. It refuses to start when the hashed
 /// work folder already exists beside the destination, rather than reusing it.
 /// </summary>
 static void BeginWork(string root){var destination=SaveLocations.Resolve(root);if(!string.Equals(destination,SaveLocations.Default(root),SaveLocations.Comparison)){Core.Require(!Directory.Exists(Core.PathIn(Path.GetDirectoryName(destination),".launcher/save-restore-"+Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root)),Encoding.UTF8.GetByteCount(Path.GetFullPath(root))).Substring(0,16))),"A save recovery folder already exists; files were kept.");Core.Write(Core.PathIn(root,LocationJournal),destination);}}
 /// <summary>
 /// WorkRoot and WorkRelative both read the location record, so the work folder must be removed
 /// before the record is deleted. Reversing the order would aim removal at
 /// root/.launcher/save-restore instead.
 /// </summary>
 static void CleanupWork(string root){Core.RemoveOwned(WorkRoot(root),WorkRelative(root));File.Delete(Core.PathIn(root,LocationJournal));}
 /// <summary>
 /// Copies every file under source to the same relative path under target, keeping all-zero chunks
 /// as holes, then rehashes each pair. CreateNew makes any file already at a destination fail the
 /// copy.
 /// </summary>
 internal static void CopyLocation(string source,string target,CancellationToken token){
    // Taking MaxFiles+1 lets the count check catch an oversized tree without enumerating all of
    // it.
    var files=Tree(source,source).Take(MaxFiles+1).ToArray();Core.Require(files.Length<=MaxFiles,"Too many save files to copy.");long logical=0,data=0;var buffer=new byte[BlockSize];
    foreach(var relative in files){token.ThrowIfCancellationRequested();var destination=Core.PathIn(target,relative);Directory.CreateDirectory(Path.GetDirectoryName(destination));
        using(var input=File.OpenRead(Core.PathIn(source,relative))){logical+=input.Length;Core.Require(logical<=LogicalLimit,"Save copy exceeds size limit; originals were kept.");
            // SetLength fixes the final size first, so a skipped zero chunk (Position advanced,
            // nothing written) reads back as zeros. For example, a 192 KiB file whose middle 64
            // KiB is zero adds 128 KiB to data.
            using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None)){LauncherPlatform.PrepareSparse(output);output.SetLength(input.Length);int count;while((count=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();bool nonzero=false;for(int i=0;i<count;i++)if(buffer[i]!=0){nonzero=true;break;}if(nonzero){data+=count;Core.Require(data<=DataLimit,"Save copy exceeds size limit; originals were kept.");output.Write(buffer,0,count);}else output.Position+=count;}output.Flush(true);}
            // The source is rewound and the SHA-256 of the whole source file is compared with that
            // of the copy.
            token.ThrowIfCancellationRequested();input.Position=0;using(var sha=SHA256.Create())using(var copy=File.OpenRead(destination))Core.Require(input.Length==copy.Length&&Convert.ToBase64String(sha.ComputeHash(input))==Convert.ToBase64String(sha.ComputeHash(copy)),"Save copy verification failed. Originals and the previous location were kept.");}}
 }
 /// <summary>
 /// Ids are GUIDs in "N" form: 32 lowercase hex digits with no dashes.
 /// </summary>
 static bool ValidId(string id){return Regex.IsMatch(id??"","\\A[0-9a-f]{32}\\z");}
 /// <summary>
 /// Every archive path passes through ValidId, so a manifest, journal or caller can only name a
 /// .tsfpsave file directly inside the backups folder.
 /// </summary>
 static string ArchivePath(string root,string id){Core.Require(ValidId(id),"Invalid save backup selection.");return Core.PathIn(root,Folder+"/"+id+".tsfpsave");}
 /// <summary>
 /// Hashes only the first count bytes, so callers can pass a reused, partly filled buffer. The
 /// result is 64 lowercase hex digits, the form stored in manifests.
 /// </summary>
 static string Hash(byte[] bytes,int count){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes,0,count)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Yields file paths relative to root with forward slashes, depth first. Directories themselves
 /// yield nothing, so empty folders are not backed up. root must lack a trailing separator, because
 /// the substring skips exactly one character.
 /// </summary>
 static IEnumerable<string> Tree(string root,string dir){
  foreach(var path in Directory.EnumerateFileSystemEntries(dir)){
   var relative=path.Substring(root.Length+1).Replace('\\','/');
   // Reuse the path guard for each new segment instead of accepting prefix tricks.
   Core.PathIn(root,relative);Core.Require(relative.Length<=180,"Save path is too long for backup.");
   if(Directory.Exists(path))foreach(var nested in Tree(root,path))yield return nested;else yield return relative;
  }
 }
 /// <summary>
 /// LogicalBytes sums the file lengths from the manifest, while StoredBytes is the archive size on
 /// disk.
 /// </summary>
 static SaveBackup Info(Manifest m,long size){return new SaveBackup{Id=m.Id,Created=m.Created,Game=m.Game,Reason=m.Reason,LogicalBytes=m.Files.Sum(f=>f.Length),StoredBytes=size,Files=m.Files.Count};}
 /// <summary>
 /// Reads the block's zip entry into buffer, requiring exactly block.Size bytes and no extra byte.
 /// It then checks the SHA-256 against the manifest and returns the count for the caller to write.
 /// </summary>
 static int ReadBlock(ZipArchive zip,Block block,byte[] buffer){
    int done=0;using(var e=zip.GetEntry(block.Entry).Open()){while(done<block.Size){int n=e.Read(buffer,done,block.Size-done);Core.Require(n>0,"Truncated save data.");done+=n;}Core.Require(e.ReadByte()==-1,"Oversized save data.");}
    Core.Require(Hash(buffer,done)==block.Hash,"Save backup checksum failed. Your current saves are unchanged.");return done;
 }
 /// <summary>
 /// Rereads a whole archive: the manifest checks in Read, then every block's length and hash.
 /// CreateLocked runs it before publishing a backup, and Recover runs it before deleting a
 /// displaced folder.
 /// </summary>
 static void ValidateArchive(string path,string id,CancellationToken token){
    // The cap is the 512 MiB of block data plus 8 MiB of headroom, checked before the zip is
    // opened.
    Core.Require(new FileInfo(path).Length<=MaxBlocks*BlockSize+8L*1024*1024,"Oversized save archive.");
    using(var zip=ZipFile.OpenRead(path)){var manifest=Read(zip,id);var buffer=new byte[BlockSize];foreach(var file in manifest.Files)foreach(var block in file.Blocks){token.ThrowIfCancellationRequested();ReadBlock(zip,block,buffer);}}
 }
 /// <summary>
 /// The declared entry length is checked first, then decompressed bytes are counted while copying,
 /// because the stream can yield more than the header states.
 /// </summary>
 static byte[] SmallEntry(ZipArchive zip,string name,int limit){var entry=zip.GetEntry(name);Core.Require(entry!=null&&entry.Length<=limit,"Invalid save backup metadata.");using(var stream=entry.Open())using(var memory=new MemoryStream()){
    var buffer=new byte[8192];int count;while((count=stream.Read(buffer,0,buffer.Length))>0){Core.Require(memory.Length+count<=limit,"Oversized save metadata.");memory.Write(buffer,0,count);}
    return memory.ToArray();
 }}
 static Manifest Read(ZipArchive zip,string id){
    var manifestBytes=SmallEntry(zip,"backup.json",4*1024*1024);
    // backup.sha256 must equal the hex hash of the raw manifest bytes, compared as text before the
    // JSON is parsed.
    Core.Require(Encoding.ASCII.GetString(SmallEntry(zip,"backup.sha256",64))==Hash(manifestBytes,manifestBytes.Length),"Save backup metadata checksum failed.");
    var m=Json.Serializer().Deserialize<Manifest>(Encoding.UTF8.GetString(manifestBytes));DateTime created;
    // The manifest id must match the id taken from the file name, so a renamed archive is
    // rejected. Created must parse as an ISO 8601 round-trip string.
    Core.Require(m!=null&&m.Schema==1&&m.Owner=="tsfp-save-backup"&&m.Id==id&&DateTime.TryParseExact(m.Created,"o",CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out created)&&new[]{"Manual","Before game update","Before restore","Before map import"}.Contains(m.Reason)&&m.Game!=null&&m.Game.Length<=128&&!m.Game.Any(char.IsControl)&&m.Files!=null&&m.Files.Count>0&&m.Files.Count<=MaxFiles,"Unsupported save backup.");
    // names rejects files whose paths differ only in letter case. entries starts with the two
    // metadata names and collects each block entry once.
    var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var entries=new HashSet<string>{"backup.json","backup.sha256"};long logical=0,data=0;int blocks=0;
    foreach(var file in m.Files){
       Core.Require(file!=null&&file.Name!=null&&file.Name.Length<=180,"Invalid saved file.");Core.RequireSafePath(file.Name);Core.Require(names.Add(file.Name)&&file.Length>=0&&file.Length<=LogicalLimit&&file.Blocks!=null,"Invalid or duplicate saved file.");logical+=file.Length;Core.Require(logical<=LogicalLimit,"Save backup exceeds the logical size limit.");
       // Blocks must be in increasing order, must not overlap and must fit inside the file: with
       // Length 100000 and Size 65536, any offset above 34464 fails. Each zip entry may back only
       // one block, and its stored length must equal Size.
       long covered=0;foreach(var block in file.Blocks){Core.Require(block!=null&&block.Offset>=covered&&block.Size>0&&block.Size<=BlockSize&&block.Offset<=file.Length-block.Size&&Regex.IsMatch(block.Entry??"","\\Adata/[0-9]{6}\\z")&&Regex.IsMatch(block.Hash??"","\\A[0-9a-f]{64}\\z")&&entries.Add(block.Entry),"Invalid saved block.");covered=block.Offset+block.Size;data+=block.Size;blocks++;var archived=zip.GetEntry(block.Entry);Core.Require(archived!=null&&archived.Length==block.Size&&blocks<=MaxBlocks&&data<=DataLimit,"Missing or oversized save data.");}
    }
    // An archive holding any entry the manifest does not name is rejected.
    Core.Require(zip.Entries.Count==entries.Count&&zip.Entries.All(e=>entries.Contains(e.FullName)),"Unexpected files in save backup.");
    return m;
 }
 /// <summary>
 /// Lists up to the 200 most recently written archives, newest Created first. An archive that fails
 /// with one of the listed exception types is skipped with a notice instead of ending the listing.
 /// </summary>
 public static SaveBackup[] List(string root,Action<string> notice=null){
    var directory=Core.PathIn(root,Folder);if(!Directory.Exists(directory))return new SaveBackup[0];var records=new List<SaveBackup>();
    foreach(var file in Directory.GetFiles(directory,"*.tsfpsave").OrderByDescending(File.GetLastWriteTimeUtc).Take(200))try{
        // The file name supplies the id that ArchivePath validates and that Read compares with the
        // manifest.
        var id=Path.GetFileNameWithoutExtension(file);var path=ArchivePath(root,id);Core.Require(new FileInfo(path).Length<=MaxBlocks*BlockSize+8L*1024*1024,"Oversized save archive.");using(var zip=ZipFile.OpenRead(path))records.Add(Info(Read(zip,id),new FileInfo(path).Length));
    }catch(Exception ex){
       // A random extension match or stale handle must not disable all other restores.
       if(!(ex is IOException||ex is InvalidDataException||ex is ArgumentException||ex is InvalidOperationException))throw;
       // The notice can fire once per failing archive.
       if(notice!=null)notice("Some backup records need attention. Their files were kept; use Open backups folder to inspect them.");
    }
    // For timestamps written by CreateLocked (UTC, fixed "o" layout), ordinal order is also time
    // order.
    return records.OrderByDescending(i=>i.Created,StringComparer.Ordinal).ToArray();
 }
 /// <summary>
 /// Takes the save lock, resolves any pending restore, then backs up. installationLockHeld is
 /// passed unchanged to the lock acquisition.
 /// </summary>
 public static SaveBackup Create(string root,string reason,IProgress<string> progress,CancellationToken token,bool installationLockHeld=false){
    Directory.CreateDirectory(Core.PathIn(root,".launcher"));using(LauncherPlatform.AcquireSaveLock(root,installationLockHeld)){Recover(root);return CreateLocked(root,reason,progress,token);}
 }
 /// <summary>
 /// Assumes the caller holds the save lock. Returns null, creating nothing, when the save folder is
 /// missing or contains no files.
 /// </summary>
 internal static SaveBackup CreateLocked(string root,string reason,IProgress<string> progress,CancellationToken token){
    Core.Require(!Core.GameRunning(),"Close the game before backing up saves.");Core.Require(new[]{"Manual","Before game update","Before restore","Before map import"}.Contains(reason),"Invalid backup reason.");
    var saves=SaveLocations.Resolve(root);
    if(!Directory.Exists(saves))return null;var initial=Tree(saves,saves).Take(MaxFiles+1).ToArray();if(initial.Length==0)return null;
    Core.Require(initial.Length<=MaxFiles,"Too many files in the save folder; no backup was created.");
    // Free space for the full data limit plus 16 MiB is required up front, since the compressed
    // size is not known in advance.
    Core.CheckSpace(root,DataLimit+16L*1024*1024);
    var m=new Manifest{Schema=1,Owner="tsfp-save-backup",Id=Guid.NewGuid().ToString("N"),Created=DateTime.UtcNow.ToString("o"),Game=GameVersionLabel(root),Reason=reason};
    // The archive is built under a .partial name and renamed only after validation, so List never
    // opens an incomplete .tsfpsave.
    string archive=ArchivePath(root,m.Id),partial=archive+".partial";Directory.CreateDirectory(Path.GetDirectoryName(archive));var streams=new List<FileStream>();long logical=0,data=0;int blocks=0;
    // On any failure, the finally block closes the originals and deletes the .partial file. After
    // a successful rename no partial remains.
    try{
        // Keep originals open for the whole pass.
        foreach(var relative in initial){Core.Require(relative.Length<=180,"Save path is too long for backup.");var stream=new FileStream(Core.PathIn(saves,relative),FileMode.Open,FileAccess.Read,FileShare.Read);streams.Add(stream);logical+=stream.Length;Core.Require(logical<=LogicalLimit,"Save folder exceeds the logical size limit; no files were changed.");m.Files.Add(new SavedFile{Name=relative,Length=stream.Length});}
        using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None))using(var zip=new ZipArchive(output,ZipArchiveMode.Create)){
            var buffer=new byte[BlockSize];long done=0;long lastReported=-1;
            // Reads exactly want bytes per block. A zero read before that means the file shrank
            // after its length was recorded.
            for(int n=0;n<streams.Count;n++){var stream=streams[n];var file=m.Files[n];long position=0;while(position<file.Length){token.ThrowIfCancellationRequested();int want=(int)Math.Min(BlockSize,file.Length-position);int count=0;while(count<want){int read=stream.Read(buffer,count,want-count);Core.Require(read>0,"Save changed while reading; retry with the game closed.");count+=read;}
                bool nonzero=false;for(int i=0;i<count;i++)if(buffer[i]!=0){nonzero=true;break;}if(nonzero){
                 // blocks<MaxBlocks is tested before the increment below, so at most 8192 entries
                 // are written.
                 data+=count;Core.Require(data<=DataLimit&&blocks<MaxBlocks,"Save backup exceeds 512 MiB of nonempty data; original saves were not changed.");
                 // Entry names come from one running six-digit counter across all files
                 // (data/000000, data/000001, …), matching the pattern Read accepts.
                 var block=new Block{Offset=position,Size=count,Hash=Hash(buffer,count),Entry="data/"+(blocks++).ToString("D6")};
                 using(var entry=zip.CreateEntry(block.Entry,CompressionLevel.Optimal).Open())entry.Write(buffer,0,count);file.Blocks.Add(block);}
                // A report is sent each time done crosses a 16 MiB boundary. For example, with 40
                // MiB of logical data the report at 32 MiB shows 80%.
                position+=count;done+=count;if(done/(16L*1024*1024)!=lastReported){lastReported=done/(16L*1024*1024);if(progress!=null)progress.Report("Backing up "+file.Name+" · "+(logical==0?100:done*100/logical)+"%");}}}
            // The manifest is written after the blocks because it embeds their offsets, entries
            // and hashes.
            var metadata=Encoding.UTF8.GetBytes(Json.Encode(m));using(var entry=zip.CreateEntry("backup.json").Open())entry.Write(metadata,0,metadata.Length);
            using(var writer=new StreamWriter(zip.CreateEntry("backup.sha256").Open()))writer.Write(Hash(metadata,metadata.Length));
        }
        // Leaving the using blocks finishes the zip, so ValidateArchive reads the completed file
        // from disk. Cancellation is checked once more before the rename publishes it.
        ValidateArchive(partial,m.Id,token);token.ThrowIfCancellationRequested();File.Move(partial,archive);return Info(m,new FileInfo(archive).Length);
    }finally{foreach(var stream in streams)stream.Dispose();if(File.Exists(partial))File.Delete(partial);} }
 /// <summary>
 /// Backs up saves before the installed release changes without taking the save lock itself. A null
 /// result, meaning there were no saves, is not treated as an error. The game is checked again
 /// after the backup.
 /// </summary>
 public static void BeforeGameChange(string root,IProgress<string> progress=null){
    Recover(root);CreateLocked(root,"Before game update",progress,CancellationToken.None);Core.Require(!Core.GameRunning(),"Close the game before changing the installed release.");
 }
 static string GameVersionLabel(string root){
    // Any of the listed errors yields "Unknown game version", so a damaged build record does not
    // stop a backup. A missing record yields "Unversioned game".
    try{var path=Core.PathIn(root,LauncherPlatform.ManifestPath(root));if(!File.Exists(path))return "Unversioned game";Core.Require(new FileInfo(path).Length<=8*1024*1024,"Oversized build record.");var record=Core.InstalledVersion(root);return record.Length>0&&record.Length<=128&&!record.Any(char.IsControl)?record:"Unknown game version";}catch(Exception ex){if(!(ex is IOException||ex is InvalidDataException||ex is ArgumentException||ex is InvalidOperationException||ex is UnauthorizedAccessException))throw;return "Unknown game version";}
 }
 /// <summary>
 /// Replaces the live save folder with backup id. When checkpoint is given, it is called with 0, 1
 /// and 2: after the old folder moves aside, after the new one moves in, and after the commit
 /// marker is written.
 /// </summary>
 public static void Restore(string root,string id,IProgress<string> progress,CancellationToken token,Action<int> checkpoint=null,bool installationLockHeld=false){
  Directory.CreateDirectory(Core.PathIn(root,".launcher"));using(LauncherPlatform.AcquireSaveLock(root,installationLockHeld)){
  // Recover runs before BeginWork, so a leftover transaction is resolved before a new location
  // record is written.
  Core.Require(!Core.GameRunning(),"Close the game before restoring saves.");Recover(root);BeginWork(root);var archive=ArchivePath(root,id);var transaction=TransactionPath(root,"");var staging=TransactionPath(root,"/new");var previous=TransactionPath(root,"/previous");
  // The owner marker lets Recover clear a transaction that stopped before its journal was written.
  var saves=SaveLocations.Resolve(root);Directory.CreateDirectory(transaction);Core.Write(TransactionPath(root,"/owner"),"tsfp-save-restore-v1");Directory.CreateDirectory(staging);
  bool committed=false;
  try{
    // Space is checked on the save folder's parent for the stored block bytes plus 16 MiB.
    using(var zip=ZipFile.OpenRead(archive)){var m=Read(zip,id);var buffer=new byte[BlockSize];long total=m.Files.Sum(f=>f.Blocks.Sum(b=>(long)b.Size));Core.CheckSpace(Path.GetDirectoryName(saves),total+16L*1024*1024);
      // Each file is presized to its full length and blocks are written at their offsets, so gaps
      // stay zero. The file is marked sparse only when the blocks cover less than its length, and
      // ReadBlock hash-checks every block before it is written.
      foreach(var file in m.Files){token.ThrowIfCancellationRequested();if(progress!=null)progress.Report("Verifying and preparing "+file.Name);var destination=Core.PathIn(staging,file.Name);Directory.CreateDirectory(Path.GetDirectoryName(destination));using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(file.Blocks.Sum(b=>(long)b.Size)<file.Length)LauncherPlatform.PrepareSparse(output);output.SetLength(file.Length);foreach(var block in file.Blocks){token.ThrowIfCancellationRequested();int count=ReadBlock(zip,block,buffer);output.Position=block.Offset;output.Write(buffer,0,count);}}}
    }
    // The current saves are backed up as "Before restore" only after staging succeeds. The journal
    // records that backup's id so Recover can confirm a copy exists before discarding the
    // displaced folder.
    var safety=CreateLocked(root,"Before restore",progress,token);token.ThrowIfCancellationRequested();Core.Require(!Core.GameRunning(),"Close the game before restoring saves.");
    // Last chance to leave the real folder untouched. The displaced copy stays recoverable until both moves finish.
    var journal=new RestoreJournal{Owner="tsfp-save-restore",HadSaves=Directory.Exists(saves),Backup=safety==null?null:safety.Id};
    // The journal is written before either move, so after any crash from here on Recover knows
    // whether an old folder existed.
    Core.Write(TransactionPath(root,"/journal.json"),Json.Encode(journal));
    if(journal.HadSaves)Directory.Move(saves,previous);
    if(checkpoint!=null)checkpoint(0);
    // The parent is created in case there was no save folder before.
    Directory.CreateDirectory(Path.GetDirectoryName(saves));Directory.Move(staging,saves);
    if(checkpoint!=null)checkpoint(1);
    // Once committed is set, later failures affect only cleanup and are never rolled back.
    Core.Write(TransactionPath(root,"/committed"),"complete");committed=true;
    if(checkpoint!=null)checkpoint(2);
    CleanupWork(root);
  }catch(Exception ex){
    if(committed){
       // A logging failure is swallowed, so the restore still returns normally.
       try{LauncherLog.Write(root,"Saves restored; temporary cleanup deferred: "+ex.GetType().Name);}catch{}
       return;
    }
    if(Directory.Exists(previous)){ // The transaction ended mid-swap; put the original back before exposing the failure
      // If the new copy already holds the live path, it moves back into staging first, freeing the
      // path for the original.
      if(Directory.Exists(saves)&&!Directory.Exists(staging))Directory.Move(saves,staging);
      if(!Directory.Exists(saves))Directory.Move(previous,saves);
    }
    // Cleanup removes the work folder, then the original exception is rethrown.
    CleanupWork(root);throw;
  } }
 }
 /// <summary>
 /// Resolves a transaction left by an interrupted Restore and returns true, or returns false when
 /// none exists. Without a journal no move has happened, so only the work folder is removed. With a
 /// journal, a displaced folder is moved back when the live folder is gone.
 /// </summary>
 public static bool Recover(string root){
    var transaction=TransactionPath(root,"");
    // A location record with no transaction folder is stale and is deleted.
    if(!Directory.Exists(transaction)){if(File.Exists(Core.PathIn(root,LocationJournal)))File.Delete(Core.PathIn(root,LocationJournal));return false;}
    // Any entry outside the names Restore creates stops recovery without touching files.
    Core.Require(!Core.GameRunning(),"Close the game before recovering a save restore.");string[] allowed=new[]{"owner","new","previous","journal.json","journal.json.new","committed","committed.new"};Core.Require(Directory.GetFileSystemEntries(transaction).All(p=>allowed.Contains(Path.GetFileName(p))),"Unknown files in save recovery folder; everything was retained.");
    var journalPath=TransactionPath(root,"/journal.json");
    if(!File.Exists(journalPath)){
       var ownerPath=TransactionPath(root,"/owner");
       // A missing journal is accepted only with a matching owner marker and no displaced folder.
       Core.Require(File.Exists(ownerPath)&&new FileInfo(ownerPath).Length<=64&&File.ReadAllText(ownerPath)=="tsfp-save-restore-v1"&&!Directory.Exists(TransactionPath(root,"/previous")),"Save recovery record is missing; files were retained.");
       CleanupWork(root);
       return true;
    }
    Core.Require(new FileInfo(journalPath).Length<4096,"Invalid save restore recovery record; files were retained.");
    // Backup, when present, must be a valid id so the archive path built below stays inside the
    // backups folder.
    var journal=Json.Serializer().Deserialize<RestoreJournal>(File.ReadAllText(journalPath));Core.Require(journal!=null&&journal.Owner=="tsfp-save-restore"&&(journal.Backup==null||ValidId(journal.Backup)),"Invalid save restore recovery record; files were retained.");
    // The live path comes from the location record rather than the current setting, so recovery
    // acts on the folder the restore actually moved.
    var saves=TransactionSaves(root);var previous=TransactionPath(root,"/previous");string staging=TransactionPath(root,"/new");
    if(Directory.Exists(previous)){
       // A displaced folder with HadSaves false does not match what Restore writes, so recovery
       // stops and keeps the files.
       Core.Require(journal.HadSaves,"Inconsistent save restore record; files were retained.");
       if(!Directory.Exists(saves)){
          // The process ended after displacing the old copy but before the new copy completed its journaled move.
          Directory.CreateDirectory(Path.GetDirectoryName(saves));Directory.Move(previous,saves);
       }else{
          // Both copies exist. Keep them unless their exact proof still matches; never delete a user-visible copy.
          Core.Require(!Directory.Exists(staging)&&((journal.Backup!=null&&File.Exists(ArchivePath(root,journal.Backup)))||!Tree(previous,previous).Any()),"Save restore needs manual recovery; both save folders were retained.");
          // The safety archive is fully rechecked before cleanup deletes the displaced copy. A
          // failure throws and leaves both folders in place.
          if(journal.Backup!=null)ValidateArchive(ArchivePath(root,journal.Backup),journal.Backup,CancellationToken.None);
       }
    }
    // Also reached when nothing was displaced, such as a restore that began with no existing
    // saves; cleanup then only removes leftovers.
    CleanupWork(root);return true;
 }
 /// <summary>
 /// One saved file: its relative path, full length and the nonzero blocks within it. Bytes outside
 /// every block are zero on restore.
 /// </summary>
 public sealed class SavedFile{public string Name;public long Length;public List<Block> Blocks=new List<Block>();}
 /// <summary>
 /// Offset and Size locate the bytes in the file, Entry names the zip entry that holds them, and
 /// Hash is their SHA-256 in lowercase hex.
 /// </summary>
 public sealed class Block{public long Offset;public int Size;public string Entry,Hash;}
 /// <summary>
 /// Serialized as backup.json. Read accepts only Schema 1 with Owner "tsfp-save-backup".
 /// </summary>
 public sealed class Manifest{public int Schema;public string Owner,Id,Created,Game,Reason;public List<SavedFile> Files=new List<SavedFile>();}
 /// <summary>
 /// Serialized as journal.json. HadSaves tells Recover whether a displaced folder is expected, and
 /// Backup names the safety archive, or is null when none was made.
 /// </summary>
 public sealed class RestoreJournal{public string Owner,Backup;public bool HadSaves;}
}
}
