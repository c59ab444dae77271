/*
 * Downloads a release asset into a resumable ".part" file named from a prefix, guarded by an
 * exclusive ".lock" file and described by a small ".json" record that ties the saved bytes to the
 * asset URL, size and expected SHA-256. Run checks the release, reconciles any saved state, then
 * sends GET requests, resuming with a Range header (plus If-Range when a strong ETag is stored).
 * It checks status, range and length headers, streams bytes with a stall timeout, verifies the
 * hash and copies the result to a destination that must not already exist. SavedBytes reports how
 * much earlier attempts kept, and Forget removes owned saved state under the same lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace TimeSplitters.Launcher { public static class DownloadTransfer {
 /// <summary>
 /// Owned accepts only metadata carrying this exact marker, so Discard refuses a ".json" that lacks
 /// it instead of deleting it.
 /// </summary>
 const string Owner="tsfp-download-v1";
 /// <summary>
 /// Builds the prefix's file name plus extension inside the prefix's directory, then passes the
 /// file and each ancestor directory up to the root to Core.RequireUnlinked before the path is
 /// returned.
 /// </summary>
 static string Safe(string prefix,string extension){var file=Core.PathIn(Path.GetDirectoryName(Path.GetFullPath(prefix)),Path.GetFileName(prefix)+extension);for(var current=file;current!=null;current=Path.GetDirectoryName(current))Core.RequireUnlinked(current,"Linked download paths are not supported; saved files were kept.");return file;}
 /// <summary>
 /// Yields 64 lowercase hex characters, the same format Owned requires for the stored identity.
 /// </summary>
 static string HashText(string text){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Changing the URL, the size or the expected hash changes the identity, which makes Run discard
 /// the saved bytes; lowercasing the hash lets upper- and lowercase spellings of one checksum
 /// match.
 /// </summary>
 static string Identity(Release release,string hash)=>HashText(release.AssetUrl+"\n"+release.Size.ToString(CultureInfo.InvariantCulture)+"\n"+hash.ToLowerInvariant());
 /// <summary>
 /// Null metadata is rejected; the stored size must parse and lie between 1 byte and 2 GiB
 /// inclusive.
 /// </summary>
 static bool Owned(System.Collections.Generic.Dictionary<string,object> meta){long size;return meta!=null&&Json.String(meta,"owner")==Owner&&Regex.IsMatch(Json.String(meta,"identity"),"^[a-f0-9]{64}$")&&long.TryParse(Json.String(meta,"size"),out size)&&size>0&&size<=2147483648L;}
 /// <summary>
 /// Without metadata, an existing ".part" is treated as foreign and kept by throwing. Otherwise the
 /// metadata must be at most 16 KiB and owned; the part is deleted before the metadata, so an
 /// interruption leaves metadata with no part, which Run reads as offset zero.
 /// </summary>
 static void Discard(string prefix){var meta=Safe(prefix,".json");var part=Safe(prefix,".part");if(!File.Exists(meta)){Core.Require(!File.Exists(part),"An unidentified saved download was kept. View logs before removing it manually.");return;}Core.Require(new FileInfo(meta).Length<=16384&&Owned(Json.Object(File.ReadAllText(meta))),"An unreadable saved download was kept. View logs for details.");if(File.Exists(part))File.Delete(part);File.Delete(meta);}
 /// <summary>
 /// Hashes on a thread-pool thread in 64 KiB blocks, checking cancellation between blocks.
 /// </summary>
 static async Task<string> Hash(string path,CancellationToken token)
 {
  return await Task.Run(() => {
   using(var input=File.OpenRead(path))
   using(var sha=SHA256.Create()){
    var buffer=new byte[65536];
    int read;
    while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,read,buffer,0);}
    // Finalising with an empty block is what makes sha.Hash available.
    sha.TransformFinalBlock(new byte[0],0,0);
    return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
   }
  },token).ConfigureAwait(false);
 }
 /// <summary>
 /// Copies instead of moving, and CreateNew fails rather than overwrite a destination that appeared
 /// after Run's existence check.
 /// </summary>
 static async Task Publish(string part,string destination,CancellationToken token)
 {
  token.ThrowIfCancellationRequested();
  // Set only once both streams are open, so a CreateNew failure on an existing file never leads
  // the catch to delete that file.
  var created=false;
  try{
   using(var input=new FileStream(part,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true))
   using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){created=true;await input.CopyToAsync(output,65536,token).ConfigureAwait(false);
   token.ThrowIfCancellationRequested();}
  }catch{if(created)try{File.Delete(destination);}catch(IOException){}catch(UnauthorizedAccessException){}throw;}
 }
 /// <summary>
 /// Detailed observers get a snapshot; plain ones get a percentage, e.g. 50 of 200 bytes reports
 /// 25.0. Run always passes release.Size, which it requires to be positive.
 /// </summary>
 static void Report(IProgress<double> progress,long bytes,long total,string phase,double speed=0)
 {var detail=progress as IProgress<TransferSnapshot>;if(detail!=null)detail.Report(new TransferSnapshot{Bytes=bytes,Total=total,Phase=phase,BytesPerSecond=speed});else if(progress!=null)progress.Report(100.0*bytes/total);}
 /// <summary>
 /// Returns the part's length only when the digest starts with "sha256:", the metadata is owned,
 /// its identity matches the hex after those seven characters, and the length is between 1 and
 /// Size. Any listed exception yields 0.
 /// </summary>
 public static long SavedBytes(string prefix,Release release)
 {
  try{
   if(release==null||release.Digest==null||!release.Digest.StartsWith("sha256:",StringComparison.Ordinal))return 0;
   var meta=Safe(prefix,".json");var part=Safe(prefix,".part");
   if(!File.Exists(meta)||!File.Exists(part)||new FileInfo(meta).Length>16384)return 0;
   var m=Json.Object(File.ReadAllText(meta));var length=new FileInfo(part).Length;
   return Owned(m)&&Json.String(m,"identity")==Identity(release,release.Digest.Substring(7))&&length>0&&length<=release.Size?length:0;
  }catch(IOException){return 0;}catch(InvalidDataException){return 0;}catch(UnauthorizedAccessException){return 0;}catch(ArgumentException){return 0;}
 }
 public static void Forget(string prefix)
 {
  // Takes the same exclusive lock as Run, so while a download holds it the open fails and the
  // IOException is swallowed.
  try{using(new FileStream(Safe(prefix,".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))Discard(prefix);}catch(IOException){}catch(InvalidDataException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
 }
 /// <summary>
 /// Reading the exception marks an abandoned task's fault as observed.
 /// </summary>
 static void Observe(System.Threading.Tasks.Task task)=>task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);
 /// <summary>
 /// Races a single read against a 30-second delay. On a stall it disposes the response to end the
 /// pending read, raises cancellation if the caller cancelled, and otherwise throws
 /// TimeoutException; the finally cancels the delay.
 /// </summary>
 static async Task<int> Read(Stream input,byte[] buffer,HttpResponseMessage response,CancellationToken token)
 {
  using(var attempt=CancellationTokenSource.CreateLinkedTokenSource(token)){
   var pending=input.ReadAsync(buffer,0,buffer.Length,token);
   try{
    var finished=await Task.WhenAny(pending,Task.Delay(TimeSpan.FromSeconds(30),attempt.Token)).ConfigureAwait(false);
    if(finished!=pending){response.Dispose();Observe(pending);token.ThrowIfCancellationRequested();throw new TimeoutException("Download stopped responding. Retry to resume.");}
    return await pending.ConfigureAwait(false);
   }finally{attempt.Cancel();}
  }
 }

 public static async Task Run(HttpClient http,Release release,string destination,string expected,string prefix,IProgress<double> progress,CancellationToken token)
 {
  // Size must be 1 byte to 2 GiB, and the checksum 64 hex characters in either case.
  Core.Require(release.Size>0&&release.Size<=2147483648L&&Regex.IsMatch(expected,"^[a-fA-F0-9]{64}$"),"The published download size or checksum is invalid.");
  destination=Safe(destination,"");
  Core.Require(!File.Exists(destination),"A download destination already exists. Its files were kept.");
  var part=Safe(prefix,".part");var metaPath=Safe(prefix,".json");var lockPath=Safe(prefix,".lock");
  Directory.CreateDirectory(Path.GetDirectoryName(part));
  // The lock is held for the whole run, so a concurrent Run or Forget on the same prefix cannot
  // open it.
  using(new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
  {
   var id=Identity(release,expected);var etag="";
   // Matching identity keeps the part and its ETag, a different identity discards it, and a part
   // without metadata stops the run.
   if(File.Exists(metaPath)){Core.Require(new FileInfo(metaPath).Length<=16384,"Saved download metadata is oversized; its files were kept.");var meta=Json.Object(File.ReadAllText(metaPath));Core.Require(Owned(meta),"Unidentified saved download metadata was kept. View logs for details.");if(Json.String(meta,"identity")!=id)Discard(prefix);else etag=Json.String(meta,"etag");}else Core.Require(!File.Exists(part),"An unidentified saved download was kept. View logs before removing it manually.");
   // Rewrites the metadata with the current ETag after passing the ".json.new" path through Safe.
   Action save=()=>{Safe(prefix,".json.new");Core.Write(metaPath,Json.Encode(new{owner=Owner,identity=id,size=release.Size,etag=etag}));};
   // Saved before the part is touched, so any bytes written later are covered by owned metadata.
   save();
   var offset=File.Exists(part)?new FileInfo(part).Length:0;
   // A part longer than the published size cannot be a prefix of it, so the download restarts.
   if(offset>release.Size){Discard(prefix);etag="";save();offset=0;}
   // A complete part from an earlier run is verified and published without any request; on
   // mismatch it is discarded and downloaded again.
   if(offset==release.Size)
   {
    Report(progress,offset,release.Size,"Verifying");
    if((await Hash(part,token).ConfigureAwait(false)).Equals(expected,StringComparison.OrdinalIgnoreCase)){
     Report(progress,release.Size,release.Size,"Preparing");await Publish(part,destination,token).ConfigureAwait(false);Report(progress,offset,release.Size,"Complete");return;
    }
    Discard(prefix);etag="";save();offset=0;
   }
   // Set only where the saved bytes cannot be trusted; timeouts, cancellation and short bodies
   // leave it false, so the part survives for a later resume.
   var replaced=false;
   try{
    // Only a first-try 416 continues the loop; every other path returns or throws.
    for(int tries=0;tries<2;tries++){
     token.ThrowIfCancellationRequested();Report(progress,offset,release.Size,offset>0?"Resuming":"Connecting");
     using(var request=new HttpRequestMessage(HttpMethod.Get,release.AssetUrl)){
      // Asking for the identity encoding keeps byte offsets equal to file offsets.
      request.Headers.AcceptEncoding.ParseAdd("identity");
      // With a strong ETag, If-Range makes a server whose file changed send a full 200 instead of
      // a mismatched range.
      if(offset>0){request.Headers.Range=new RangeHeaderValue(offset,null);EntityTagHeaderValue tag;if(EntityTagHeaderValue.TryParse(etag,out tag)&&!tag.IsWeak)request.Headers.IfRange=new RangeConditionHeaderValue(tag);}
      HttpResponseMessage response;
      // The 30-second limit covers only reaching the headers; caller cancellation is rethrown as
      // such, not as a timeout.
      using(var bound=CancellationTokenSource.CreateLinkedTokenSource(token)){bound.CancelAfter(TimeSpan.FromSeconds(30));try{response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,bound.Token).ConfigureAwait(false);}catch(OperationCanceledException){token.ThrowIfCancellationRequested();throw new TimeoutException("Download connection timed out. Retry to resume.");}}
      using(response){
       // A first 416 on a resume means the saved offset is unusable, so the state is reset and the
       // request retried from zero.
       if(response.StatusCode==System.Net.HttpStatusCode.RequestedRangeNotSatisfiable&&offset>0&&tries==0){Discard(prefix);etag="";save();offset=0;continue;}
       if(response.StatusCode==System.Net.HttpStatusCode.Forbidden||response.StatusCode==(System.Net.HttpStatusCode)429)throw new IOException("GitHub's request limit was reached. Retry later.");
       // RequestUri here is the final address after redirects.
       response.EnsureSuccessStatusCode();if(response.RequestMessage.RequestUri.Scheme!="https")throw new InvalidDataException("Insecure asset redirect.");
       var expectedEnd=release.Size;
       if(response.Content.Headers.ContentEncoding.Any(e=>!e.Equals("identity",StringComparison.OrdinalIgnoreCase))){replaced=true;throw new InvalidDataException("Unexpected download encoding; retry a fresh download.");}
       if(response.StatusCode==System.Net.HttpStatusCode.PartialContent){var range=response.Content.Headers.ContentRange;
        // Example: offset 1000, size 5000 expects "bytes 1000-4999/5000", Content-Length 4000, and
        // sets expectedEnd to 5000. A differing strong ETag also rejects the range.
        if(range==null||range.Unit!="bytes"||!range.HasRange||range.From!=offset||range.Length!=release.Size||range.To<offset||range.To>=release.Size||(response.Content.Headers.ContentLength!=null&&response.Content.Headers.ContentLength!=range.To.Value-offset+1)||(etag.Length>0&&response.Headers.ETag!=null&&!response.Headers.ETag.IsWeak&&response.Headers.ETag.ToString()!=etag)){replaced=true;throw new InvalidDataException("The server returned an invalid resume range. Retry to start a fresh download.");}expectedEnd=range.To.Value+1;
       }else if(response.StatusCode==System.Net.HttpStatusCode.OK){offset=0;}else{replaced=true;throw new InvalidDataException("Unexpected download response. Retry to start a fresh download.");}
       // Content-Length must equal the remaining bytes, e.g. 5000 minus 1000.
       if(response.Content.Headers.ContentLength!=null&&response.Content.Headers.ContentLength!=expectedEnd-offset){replaced=true;throw new InvalidDataException("The download size differs from the published release.");}
       // Only strong ETags of at most 512 characters are kept, and they are saved before writing
       // so a later resume can send them.
       etag=response.Headers.ETag!=null&&!response.Headers.ETag.IsWeak&&response.Headers.ETag.ToString().Length<=512?response.Headers.ETag.ToString():"";save();
       var stopwatch=Stopwatch.StartNew();var start=offset;var measured=offset;var checkpoint=0.0;var speed=0.0;
       using(var body=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)){
        using(var output=new FileStream(part,offset==0?FileMode.Create:FileMode.Open,FileAccess.Write,FileShare.None,65536,true)){
         // A length differing from the offset means something else changed the part after it was
         // measured.
         Core.Require(output.Length==offset,"Saved download changed while resuming; retry after checking the logs.");output.Position=offset;var buffer=new byte[65536];int read;
         // Every 0.25 s or at the last byte the rate is blended 25% new with 75% old, e.g. 400
         // KB/s into 800 KB/s gives 700 KB/s. The first sample is taken as is, and a final report
         // sooner than 0.25 s keeps the previous speed.
         while((read=await Read(body,buffer,response,token).ConfigureAwait(false))>0){if(offset+read>expectedEnd){replaced=true;throw new InvalidDataException("The download exceeds its published size.");}await output.WriteAsync(buffer,0,read,token).ConfigureAwait(false);offset+=read;var now=stopwatch.Elapsed.TotalSeconds;if(now-checkpoint>=0.25||offset==release.Size){var elapsed=now-checkpoint;if(elapsed>=0.25){var instant=(offset-measured)/elapsed;speed=speed==0?instant:0.25*instant+0.75*speed;}Report(progress,offset,release.Size,start>0?"Resuming":"Downloading",speed);checkpoint=now;measured=offset;}}
        }
       }
       // A short body keeps the part so a retry can resume from it.
       if(offset!=release.Size)throw new IOException("The release download is incomplete. Retry to resume the saved bytes.");
       Report(progress,offset,release.Size,"Verifying");
       if(!(await Hash(part,token).ConfigureAwait(false)).Equals(expected,StringComparison.OrdinalIgnoreCase)){replaced=true;throw new InvalidDataException("Checksum mismatch. The damaged download was discarded; retry a fresh download.");}
       token.ThrowIfCancellationRequested();
       // The return leaves the retry loop once the copy is complete.
       Report(progress,release.Size,release.Size,"Preparing");await Publish(part,destination,token).ConfigureAwait(false);Report(progress,offset,release.Size,"Complete");return;
      }
     }
    }
   }catch{if(replaced)Discard(prefix);throw;}
  }
 }
}}
