/*
 * Installs replacement texture packs, from a folder or a ZIP holding one flat folder, into the
 * game's texture directory, and reports on or recovers that installation. Install gathers each
 * source file as an Item with a declared size and a lazy opener. InstallItems then checks names,
 * sizes, JSON-to-DDS pairing and a 6 GiB budget before staging each file in a work folder. Each
 * touched file is recorded in a journal saved there first, so Rollback can undo it and Recover can
 * settle an interrupted run on a later call. TextureRelease is a separate plain data holder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
namespace TimeSplitters.Launcher {
public static class TexturePack {
 /// <summary>
 /// Budget is 6 GiB and FileLimit 24 MiB. KeyFile accepts only names of exactly 16 lowercase hex
 /// digits with a .dds or .json extension, so names carry no folder parts.
 /// </summary>
 public const long Budget=6442450944L; const int FileLimit=25165824; const string Work=".launcher/texture-install"; static readonly Regex KeyFile=new Regex("^[0-9a-f]{16}\\.(dds|json)$");
 public static string Destination(string root){return Core.PathIn(root,LauncherPlatform.Textures(root));}
 public static string Summary(string root){
  // Counts only .dds files whose names match KeyFile, ignoring JSON sidecars and other files. Any
  // exception becomes a status message instead of propagating.
  try{string p=Destination(root);int n=Directory.Exists(p)?Directory.GetFiles(p,"*.dds").Count(x=>KeyFile.IsMatch(Path.GetFileName(x))):0;return n==0?"No texture pack installed. Classic textures remain available.":n.ToString("N0")+" replacement textures installed. Select Enhanced in the game's Display settings.";}
  catch(Exception e){return "Texture folder needs attention: "+e.Message;}
 }
 /// <summary>
 /// Open is called only when copying, so a ZIP entry's opener works only while its archive is still
 /// open.
 /// </summary>
 sealed class Item {public string Name;public long Size;public Func<Stream> Open;}
 /// <summary>
 /// The path returned by Core.PathIn is discarded; the call is made only for the check it applies
 /// to the name against its own parent folder.
 /// </summary>
 static void SafeSource(string path){string parent=Path.GetDirectoryName(Path.GetFullPath(path)),name=Path.GetFileName(path);Core.PathIn(parent,name);}
 /// <summary>
 /// DDS files may be up to FileLimit bytes and JSON metadata up to 64 KiB; zero-length files are
 /// refused.
 /// </summary>
 static void CheckItem(string name,long size){Core.Require(KeyFile.IsMatch(name),"Choose a texture pack containing keyed DDS files and optional matching JSON metadata.");Core.Require(size>0 && size<=(name.EndsWith(".dds")?FileLimit:65536),"A texture pack file exceeds its supported size.");}
 /// <summary>
 /// Owner tags journals written by this code, Committed marks that every file was applied, and
 /// Files lists each touched name with whether it existed before.
 /// </summary>
 public sealed class Journal {public string Owner="tsfp-textures-v1";public bool Committed;public List<Original> Files=new List<Original>();}
 static void Save(string root,Journal journal){Core.Write(Core.PathIn(root,Work+"/journal.json"),Json.Encode(journal));}
 static void Rollback(string root,Journal journal){
  string destination=Destination(root);
  // Undoes in reverse order of Apply. A file that existed is restored from old/ only if its saved
  // copy is there; a name that did not exist is deleted.
  foreach(Original f in journal.Files.AsEnumerable().Reverse()){
   string target=Core.PathIn(destination,f.Name),saved=Core.PathIn(root,Work+"/old/"+f.Name);
   if(f.Existed){if(File.Exists(saved)){if(File.Exists(target))File.Delete(target);File.Move(saved,target);}}
   else if(File.Exists(target))File.Delete(target);
  }
 }
 public static bool Recover(string root){
  // No work folder means nothing was left unfinished, so false is returned without reading any
  // journal.
  string work=Core.PathIn(root,Work);if(!Directory.Exists(work))return false;Core.Require(!Core.GameRunning(),"Close the game before recovering an interrupted texture installation.");
  string metadata=Core.PathIn(root,Work+"/journal.json");Core.Require(File.Exists(metadata) && new FileInfo(metadata).Length<=4L*1024*1024,"Texture installation recovery metadata is missing or invalid. Files were kept for recovery.");
  Journal journal=Json.Serializer().Deserialize<Journal>(File.ReadAllText(metadata));
  // The journal is checked before its names are trusted: owner tag, at most 40000 entries, names
  // matching KeyFile and unique ignoring case. On failure the work folder is kept.
  Core.Require(journal!=null && journal.Owner=="tsfp-textures-v1" && journal.Files!=null && journal.Files.Count<=40000 && journal.Files.All(f=>f!=null && KeyFile.IsMatch(f.Name??"")) && journal.Files.Select(f=>f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()==journal.Files.Count,"Texture installation recovery metadata is invalid. Files were kept.");
  // A committed journal means only cleanup was missing, so files stay and false is returned; true
  // means an unfinished install was rolled back.
  if(!journal.Committed)Rollback(root,journal);Core.RemoveOwned(root,Work);return !journal.Committed;
 }
 internal static void ValidateDds(string path){
  using(FileStream file=File.OpenRead(path))using(BinaryReader reader=new BinaryReader(file)){
   Core.Require(file.Length>=128 && file.Length<=FileLimit,"Invalid DDS size.");
   // Reads the 128-byte header, the magic plus the 124-byte DDS header, as 32 little-endian words.
   uint[]h=new uint[32];for(int i=0;i<h.Length;i++)h[i]=reader.ReadUInt32();
   // Requires the DDS magic, a 124-byte header, a 32-byte pixel format block, and zero depth and
   // caps2 words, which excludes volume and cube textures.
   Core.Require(h[0]==0x20534444 && h[1]==124 && h[19]==32 && h[28]==0 && h[6]==0,"Unsupported DDS header.");
   uint width=h[4],height=h[3],mips=1;Core.Require(width>0 && height>0 && width<=4096 && height<=4096 && (width&(width-1))==0 && (height&(height-1))==0,"Textures must use power-of-two dimensions up to 4K.");
   // Counts levels down to 1x1 along the larger side: 256x64 gives 9 levels, and the header must
   // declare exactly that many.
   for(uint m=Math.Max(width,height);m>1;m>>=1)mips++;Core.Require(h[7]==mips,"Texture is missing its complete mip chain.");
   uint blockSize=0;
   // FourCC formats must be DXT1, with 8-byte 4x4 blocks, or DXT3 or DXT5, with 16-byte blocks.
   // Otherwise only uncompressed 32-bit ARGB with the standard masks is accepted.
   if(h[20]==4){Core.Require(h[21]==0x31545844 || h[21]==0x33545844 || h[21]==0x35545844,"Unsupported DDS compression.");blockSize=h[21]==0x31545844?8u:16u;}
   else Core.Require(h[20]==0x41 && h[21]==0 && h[22]==32 && h[23]==0xff0000 && h[24]==0xff00 && h[25]==0xff && h[26]==0xff000000,"Unsupported DDS pixel format.");
   // Sums every level's size. For a 4x4 DXT1 texture with 3 levels, each level rounds up to one
   // 8-byte block, so expected is 128+8+8+8=152.
   long expected=128L;for(uint m=0;m<mips;m++){expected+= blockSize==0 ? width*height*4L : ((width+3)/4)*((height+3)/4)*(long)blockSize;width=Math.Max(1u,width/2);height=Math.Max(1u,height/2);}
   Core.Require(expected==file.Length,"DDS mip data is truncated or has unexpected trailing bytes.");
  }
 }
 /// <summary>
 /// CreateNew fails if the staged file still exists, so each staged file must be moved or deleted
 /// before the next copy. The declared size caps reading, so the source may not grow or shrink.
 /// Flush(true) pushes data to disk before validation and moving.
 /// </summary>
 static void Copy(Item item,string target,CancellationToken token){using(Stream input=item.Open())using(FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[]b=new byte[64*1024];long total=0;int n;while((n=input.Read(b,0,b.Length))!=0){token.ThrowIfCancellationRequested();total+=n;Core.Require(total<=item.Size,"Texture source changed or exceeds its declared size.");output.Write(b,0,n);}Core.Require(total==item.Size,"Texture source is incomplete or changed during installation.");output.Flush(true);}}
 /// <summary>
 /// Measures the installed files for the budget. Links and nested folders stop the install, and the
 /// checked addition throws on overflow.
 /// </summary>
 static long InstalledBytes(string directory){if(!Directory.Exists(directory))return 0;long total=0;foreach(string file in Directory.EnumerateFileSystemEntries(directory)){Core.RequireUnlinked(file,"Linked texture files are not supported.");Core.Require(!Directory.Exists(file),"The texture folder contains a nested folder. Its contents were kept; inspect it before installing.");total=checked(total+new FileInfo(file).Length);}return total;}
 public static int Install(string root,string source,IProgress<string> progress,CancellationToken token){
  // Recover runs first so an interrupted earlier install is undone or cleaned up before new files
  // are staged.
  Core.Require(!Core.GameRunning(),"Close the game before installing textures.");Recover(root);source=Path.GetFullPath(source);SafeSource(source);string destination=Destination(root),sourcePrefix=source.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  // Refuses a source equal to, inside, or containing the destination, comparing
  // case-insensitively, so a pack is never copied onto itself.
  Core.Require(!destination.Equals(source,StringComparison.OrdinalIgnoreCase) && !destination.StartsWith(sourcePrefix,StringComparison.OrdinalIgnoreCase) && !source.StartsWith(destination+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"This pack is already in the game's texture folder. Choose a separate source pack.");
  if(Directory.Exists(source)){
   // Each opener re-checks its path when it runs, since the folder can change between listing and
   // copying.
   List<Item> folder=new List<Item>();foreach(string child in Directory.EnumerateFileSystemEntries(source)){SafeSource(child);Core.Require(!Directory.Exists(child),"Choose the folder containing the DDS files directly.");folder.Add(new Item{Name=Path.GetFileName(child),Size=new FileInfo(child).Length,Open=delegate(){SafeSource(child);return File.OpenRead(child);}});Core.Require(folder.Count<=40000,"Texture pack has too many files.");}
   return InstallItems(root,folder,progress,token);
  }
  Core.Require(Path.GetExtension(source).Equals(".zip",StringComparison.OrdinalIgnoreCase),"Choose a texture pack ZIP or folder.");
  using(ZipArchive archive=ZipFile.OpenRead(source)){
   // The entry limit is one more than the folder limit, leaving room for the pack's own folder
   // entry.
   Core.Require(archive.Entries.Count<=40001,"Texture archive has too many entries.");List<Item> items=new List<Item>();string prefix=null;
   foreach(ZipArchiveEntry entry in archive.Entries){
    // The upper 16 bits of ExternalAttributes hold a Unix file type when present. Only no type,
    // regular files and directories pass, so symbolic links and devices are refused.
    Core.RequireSafePath(entry.FullName.TrimEnd('/'));int type=(entry.ExternalAttributes>>16)&0xf000;Core.Require(type==0 || type==0x8000 || type==0x4000,"Linked or special archive entries are not supported.");
    // Directory entries are allowed only as a single empty top-level folder such as "pack/".
    if(entry.FullName.EndsWith("/")==true){Core.Require(entry.FullName.Count(c=>c=='/')==1 && entry.Length==0,"Texture archives must contain one flat pack folder.");continue;}
    // Files sit either at the archive root or one folder down, and the first file fixes which. For
    // example, "pack/a.dds" followed by "other/b.dds" fails.
    string[]parts=entry.FullName.Split('/');Core.Require((parts.Length<=2 && type!=0x4000),"Texture archives must contain one flat pack folder.");string dir=parts.Length==1?"":parts[0];if(prefix==null)prefix=dir;Core.Require(dir==prefix,"Texture archive contains multiple pack folders.");
    items.Add(new Item{Name=parts.Last(),Size=entry.Length,Open=()=>entry.Open()});
   }
   // InstallItems runs inside the using block because each Item opens its entry from this archive.
   return InstallItems(root,items,progress,token);
  }
 }
 static int InstallItems(string root,List<Item> items,IProgress<string> progress,CancellationToken token){
  // Names must be unique ignoring case, the same rule Recover applies to the journal.
  token.ThrowIfCancellationRequested();Core.Require(items.Count>0 && items.Select(f=>f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()==items.Count,"Texture pack is empty or contains duplicate names.");
  foreach(Item i in items)CheckItem(i.Name,i.Size);List<Item> dds=items.Where(f=>f.Name.EndsWith(".dds")).ToList();Core.Require(dds.Count>0,"No replacement textures found.");
  // Each JSON file needs a DDS with the same key, while a DDS without JSON gets generated metadata
  // later.
  foreach(Item metadata in items.Where(f=>f.Name.EndsWith(".json")))Core.Require(dds.Any(f=>f.Name==Path.ChangeExtension(metadata.Name,".dds")),"Texture metadata has no matching DDS file.");
  // net is the folder's growth: incoming bytes minus the files they replace. With 5 GiB installed
  // and 2 GiB incoming that replaces 1.5 GiB, net is 0.5 GiB and the total of 5.5 GiB fits the
  // budget.
  string destination=Destination(root);long installed=InstalledBytes(destination),incoming=items.Sum(f=>f.Size),net=incoming;foreach(Item f in items){string tracked=Core.PathIn(destination,f.Name);net-=File.Exists(tracked)?new FileInfo(tracked).Length:0;}
  Core.Require(installed+net<=Budget && incoming<=Budget,"This installation would exceed the 6 GiB texture-pack limit.");
  // The empty journal is saved before the destination is touched, so a later crash still leaves a
  // journal for Recover. The space check adds 64 MiB of headroom.
  Core.CheckSpace(root,incoming+64*1024*1024);string work=Core.PathIn(root,Work);Directory.CreateDirectory(work);Journal journal=new Journal();Save(root,journal);Directory.CreateDirectory(Core.PathIn(root,Work+"/old"));Directory.CreateDirectory(destination);
  // Each DDS is staged and validated before its metadata. Supplied JSON must carry the same key
  // and the SHA-256 of the staged DDS. Otherwise metadata is generated, and its size, not counted
  // in incoming, is added to net and checked again.
  try{int n=0;foreach(Item image in dds){token.ThrowIfCancellationRequested();if(progress!=null)progress.Report("Installing texture "+(++n)+" of "+dds.Count+"…");string staged=Core.PathIn(root,Work+"/texture.tmp");Copy(image,staged,token);ValidateDds(staged);Item metadata=items.FirstOrDefault(f=>f.Name==Path.ChangeExtension(image.Name,".json"));string stagedMetadata=Core.PathIn(root,Work+"/metadata.tmp");if(metadata!=null){Copy(metadata,stagedMetadata,token);Dictionary<string,object>o=Json.Object(File.ReadAllText(stagedMetadata));Core.Require(Json.String(o,"key")==Path.GetFileNameWithoutExtension(image.Name) && Json.String(o,"sha256").Equals(Core.Hash(staged),StringComparison.OrdinalIgnoreCase),"Texture metadata checksum or key does not match "+image.Name+".");}else{File.WriteAllText(stagedMetadata,Json.Encode(new {key=Path.GetFileNameWithoutExtension(image.Name),sha256=Core.Hash(staged)}));net+=new FileInfo(stagedMetadata).Length-(File.Exists(Core.PathIn(destination,Path.ChangeExtension(image.Name,".json")))?new FileInfo(Core.PathIn(destination,Path.ChangeExtension(image.Name,".json"))).Length:0);Core.Require(installed+net<=Budget,"Texture metadata would exceed the 6 GiB texture-pack limit.");}
    token.ThrowIfCancellationRequested();string target=Core.PathIn(destination,image.Name),sidecar=Core.PathIn(destination,Path.ChangeExtension(image.Name,".json"));
    // When both installed files already hash equal to the staged ones, the staged copies are
    // deleted and nothing is journaled.
    if(File.Exists(target) && File.Exists(sidecar) && Core.Hash(target)==Core.Hash(staged) && Core.Hash(sidecar)==Core.Hash(stagedMetadata)){File.Delete(staged);File.Delete(stagedMetadata);}
    else{Apply(root,journal,image.Name,staged);Apply(root,journal,Path.ChangeExtension(image.Name,".json"),stagedMetadata);}
   }
   // Committed is saved only after every pair is applied. Any failure or cancellation rolls back
   // the journaled files, removes the work folder and rethrows.
   token.ThrowIfCancellationRequested();journal.Committed=true;Save(root,journal);}catch{Rollback(root,journal);Core.RemoveOwned(root,Work);throw;}
  // A failed cleanup leaves a committed journal, which the next Recover removes without undoing
  // any files.
  try{Core.RemoveOwned(root,Work);}catch(IOException){}catch(UnauthorizedAccessException){}
  // Counts every DDS in the pack, including unchanged ones that were skipped.
  return dds.Count;
 }
 static void Apply(string root,Journal journal,string name,string staged){
  // The journal entry is saved before either move, so a crash between moves still lets Rollback
  // restore or delete the target.
  string target=Core.PathIn(Destination(root),name),saved=Core.PathIn(root,Work+"/old/"+name);Original snapshot=new Original{Name=name,Existed=File.Exists(target)};journal.Files.Add(snapshot);Save(root,journal);
  if(snapshot.Existed)File.Move(target,saved);File.Move(staged,target);
 }
}
/// <summary>
/// Plain data holder for a texture release: a version, a byte total, a count, a list of parts, and
/// a map from string keys to string maps.
/// </summary>
public sealed class TextureRelease {
 public string Version;public long Bytes;public int Count;public List<Release> Parts=new List<Release>();
 public Dictionary<string,Dictionary<string,string>> Files=new Dictionary<string,Dictionary<string,string>>();
}
}
