/*
 * Installs a verified release into its own folder under Root and switches the active version by
 * atomically rewriting current.txt. Install checks the zip, compares it with the installed
 * version, extracts into a uniquely named staging folder and verifies every file. It then caches
 * the manifest under state, moves the folder into versions and only then rewrites the pointer.
 * Installed reverses this: it reads the pointer, parses the cached manifest again and rehashes the
 * tree. All paths go through Under and NativePath, and NoLinks refuses reparse points.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading;
namespace FenvoVio.Launcher{
internal sealed class UpdateEngine{
 public readonly string Root; readonly string origin; readonly Action<string> checkpoint;
 /// <summary>
 /// Drive roots and UNC paths are refused. NoLinks skips missing components, so the second call
 /// covers the folders CreateDirectory just made.
 /// </summary>
 public UpdateEngine(string root,string website,Action<string> faultPoint=null){ReleaseManifest.OfficialOrigin(website);Root=Path.GetFullPath(root);origin=website;checkpoint=faultPoint??delegate{};if(Root==Path.GetPathRoot(Root)||Root.StartsWith(@"\\"))throw new ReleaseError("Install the game in a local folder on this computer.");NoLinks(Root);Directory.CreateDirectory(NativePath(Root));NoLinks(Root);}
 /// <summary>
 /// FileShare.None makes a second open fail with IOException while this stream is open. The caller
 /// releases the lock by disposing the returned stream.
 /// </summary>
 public FileStream Lock(){string path=Under(".launcher.lock");NoLinks(path);try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new ReleaseError("The game or another launcher is already using this installation.");}}
 /// <summary>
 /// Returns null only when current.txt is absent; a bad pointer, a missing cache or a changed file
 /// throws instead. Each call rehashes every installed file.
 /// </summary>
 public ReleaseManifest Installed(){string pointer=Under("current.txt");if(!File.Exists(pointer))return null;NoLinks(pointer);if(new FileInfo(pointer).Length>64)throw new ReleaseError("The installation could not be verified. Please repair it with the official installer.");string version=File.ReadAllText(pointer,Encoding.UTF8).Trim();ReleaseManifest.CheckVersion(version);ReleaseManifest manifest=ReadCached(version);VerifyTree(VersionDirectory(version),manifest);return manifest;}
 /// <summary>
 /// The version inside the cached document must match the file name, so a renamed state file is
 /// rejected.
 /// </summary>
 ReleaseManifest ReadCached(string version){string path=Under("state/"+version+".json");NoLinks(path);if(!File.Exists(path)||new FileInfo(path).Length>ReleaseManifest.MaximumManifestBytes)throw new ReleaseError("The installation could not be verified. Please repair it with the official installer.");var value=ReleaseManifest.Parse(File.ReadAllBytes(path),origin);if(value.Version!=version)throw new ReleaseError("The installation could not be verified. Please repair it with the official installer.");return value;}
 public string Executable(ReleaseManifest value){return Path.Combine(VersionDirectory(value.Version),"FenvoVio.exe");}
 /// <summary>
 /// Installed throws on a damaged current tree, which aborts the install. A lower version is
 /// refused, and the same version with a different git revision counts as a conflicting build.
 /// Higher versions and the identical build proceed.
 /// </summary>
 public void Install(ReleaseManifest value,string downloadedZip,CancellationToken cancellation){downloadedZip=NativePath(downloadedZip);NoLinks(downloadedZip);if(new FileInfo(downloadedZip).Length!=value.Package.Bytes||ReleaseManifest.Sha256(downloadedZip)!=value.Package.Sha256)throw new ReleaseError("The update download is incomplete or corrupted. Your installed game was kept.");var current=Installed();if(current!=null){if(ReleaseManifest.CompareVersion(value.Version,current.Version)<0)throw new ReleaseError("This update is older than the installed game. Your installed game was kept.");if(value.Version==current.Version&&value.Revision!=current.Revision)throw new ReleaseError("The update could not be verified. Your installed game was kept. Please use the current official installer.");}var final=VersionDirectory(value.Version);string token=Guid.NewGuid().ToString("N");string staging=Under("staging/extract-"+token);NoLinks(final);NoLinks(staging);
  // An existing version folder is reused only if its cached manifest describes the same payload
  // and its files still verify, so no extraction happens in that case.
  if(Directory.Exists(final)){var retained=ReadCached(value.Version);if(!SamePayload(retained,value))throw new ReleaseError("The update could not be verified. Your installed game was kept. Please use the current official installer.");VerifyTree(final,value);cancellation.ThrowIfCancellationRequested();Cache(value);Activate(value.Version);return;}
  // The .owned marker holds this attempt's token, and the finally block deletes staging only while
  // the marker still holds that token.
  Directory.CreateDirectory(staging);string owner=staging+".owned";File.WriteAllText(owner,token,Encoding.UTF8);try{
   // Cache runs before the move and activation so that, once current.txt names this version,
   // Installed can find its manifest.
   cancellation.ThrowIfCancellationRequested();Extract(downloadedZip,staging,value,cancellation);VerifyTree(staging,value);checkpoint("extracted");cancellation.ThrowIfCancellationRequested();Cache(value);
   // Directory.Move throws if the target folder appeared after the earlier existence check.
   Directory.CreateDirectory(Under("versions"));Directory.Move(staging,final);checkpoint("version-retained");cancellation.ThrowIfCancellationRequested();Activate(value.Version);
  }finally{if(File.Exists(owner)&&File.ReadAllText(owner,Encoding.UTF8)==token){NoLinks(owner);if(Directory.Exists(staging)){NoLinksRecursive(staging);Directory.Delete(staging,true);}File.Delete(owner);}}
 }
 /// <summary>
 /// Files are sorted ordinally before pairing, so listing order does not matter. Minimum, release
 /// time and notes are not compared.
 /// </summary>
 internal static bool SamePayload(ReleaseManifest left,ReleaseManifest right){
  if(left.Version!=right.Version||left.Revision!=right.Revision||left.ApiVersion!=right.ApiVersion||left.Package.Sha256!=right.Package.Sha256||left.Package.Bytes!=right.Package.Bytes||left.UncompressedBytes!=right.UncompressedBytes||left.Files.Count!=right.Files.Count)return false;
  return left.Files.OrderBy(row=>row.Path,StringComparer.Ordinal).Zip(right.Files.OrderBy(row=>row.Path,StringComparer.Ordinal),(a,b)=>a.Path==b.Path&&a.Bytes==b.Bytes&&a.Sha256==b.Sha256).All(equal=>equal);}
 /// <summary>
 /// Checks the whole installation for links, then refuses an installer that is older than the
 /// installed version or has the same version with a different payload.
 /// </summary>
 public void CheckInstaller(ReleaseManifest incoming){CheckInstallationLinks(Root);var current=Installed();if(current!=null&&(ReleaseManifest.CompareVersion(incoming.Version,current.Version)<0||(incoming.Version==current.Version&&!SamePayload(current,incoming))))throw new ReleaseError("Use the current official installer. A newer or conflicting installation was kept.");}
 void Cache(ReleaseManifest value){Directory.CreateDirectory(Under("state"));AtomicWrite(Under("state/"+value.Version+".json"),value.OriginalBytes,null);}
 /// <summary>
 /// The old pointer is kept as current.previous.txt.
 /// </summary>
 void Activate(string version){checkpoint("before-activation");AtomicWrite(Under("current.txt"),Encoding.UTF8.GetBytes(version+"\n"),Under("current.previous.txt"));checkpoint("activated");}
 /// <summary>
 /// The data is written and flushed to disk under a fresh temporary name, then swapped in by
 /// File.Replace or File.Move. Readers therefore see either the old or the new content, never a
 /// partial file. The finally block removes the temporary file only if the swap did not consume it.
 /// </summary>
 static void AtomicWrite(string path,byte[] bytes,string backup){NoLinks(path);if(backup!=null)NoLinks(backup);string temp=path+".new-"+Guid.NewGuid().ToString("N");try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}if(File.Exists(path))File.Replace(temp,path,backup,true);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// The count check catches extra files, and the loop catches missing or altered ones, so the tree
 /// must hold exactly the manifest's files.
 /// </summary>
 internal static void VerifyTree(string directory,ReleaseManifest value){directory=NativePath(directory);NoLinksRecursive(directory);var expected=new HashSet<string>(value.Files.Select(row=>row.Path),StringComparer.OrdinalIgnoreCase);var actual=Directory.GetFiles(directory,"*",SearchOption.AllDirectories);if(actual.Length!=expected.Count)throw new ReleaseError("Installed game files do not match the verified release.");foreach(ReleaseFile row in value.Files){string path=Path.Combine(directory,row.Path.Replace('/',Path.DirectorySeparatorChar));NoLinks(path);if(!File.Exists(path)||new FileInfo(path).Length!=row.Bytes||ReleaseManifest.Sha256(path)!=row.Sha256)throw new ReleaseError("A game file failed its integrity check. Please repair using the official installer.");}}
 static void Extract(string zip,string directory,ReleaseManifest value,CancellationToken cancellation){
  // Collects the directory prefixes implied by the file list: "data/maps/a.bin" adds "data/" and
  // "data/maps/". Only these directory entries are accepted, each once.
  var expected=value.Files.ToDictionary(row=>row.Path,StringComparer.Ordinal);var seen=new HashSet<string>(StringComparer.Ordinal);var directories=new HashSet<string>(StringComparer.Ordinal);var acceptedDirectories=new HashSet<string>(StringComparer.Ordinal);foreach(string member in expected.Keys){int slash=member.IndexOf('/');while(slash>=0){directories.Add(member.Substring(0,slash+1));slash=member.IndexOf('/',slash+1);}}
  // The high 16 bits of ExternalAttributes may carry a Unix file type, which must be absent or
  // match the name: directory or regular file. The reparse-point bit 1024 must be clear. Files
  // must be listed, unique and of the listed size. The running byte count throws if the stream is
  // longer or shorter than declared, and CreateNew never overwrites a file.
  using(var archive=ZipFile.OpenRead(zip))foreach(ZipArchiveEntry entry in archive.Entries){cancellation.ThrowIfCancellationRequested();int mode=(entry.ExternalAttributes>>16)&0xf000;bool isDirectory=entry.FullName.EndsWith("/",StringComparison.Ordinal);if((mode!=0&&mode!=(isDirectory?0x4000:0x8000))||(entry.ExternalAttributes&1024)!=0)throw new ReleaseError("The update package could not be verified. Please use the current official installer.");if(isDirectory){ReleaseManifest.SafePath(entry.FullName.Substring(0,entry.FullName.Length-1));if(!directories.Contains(entry.FullName)||!acceptedDirectories.Add(entry.FullName))throw new ReleaseError("The update package could not be verified. Please use the current official installer.");continue;}string path=ReleaseManifest.SafePath(entry.FullName);ReleaseFile row;if(!expected.TryGetValue(path,out row)||!seen.Add(path)||entry.Length!=row.Bytes)throw new ReleaseError("The update package could not be verified. Please use the current official installer.");string target=Path.Combine(directory,path.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream input=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[65536];long total=0;int n;while((n=input.Read(buffer,0,buffer.Length))>0){cancellation.ThrowIfCancellationRequested();total=checked(total+n);if(total>row.Bytes)throw new ReleaseError("The update package could not be verified. Please use the current official installer.");output.Write(buffer,0,n);}if(total!=row.Bytes)throw new ReleaseError("The update package ended before all files were complete.");output.Flush(true);}}
  // Every listed file must have been extracted.
  if(seen.Count!=expected.Count)throw new ReleaseError("The update package is missing game files.");
 }
 string VersionDirectory(string version){ReleaseManifest.CheckVersion(version);return Under("versions/"+version);}
 /// <summary>
 /// Rejects paths that resolve outside Root, e.g. "../x". The trailing separator in the prefix
 /// keeps a sibling folder such as Root plus "-old" from matching.
 /// </summary>
 string Under(string relative){string path=Path.GetFullPath(Path.Combine(Root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!path.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ReleaseError("The installation folder could not be used safely. Please repair it with the official installer.");NoLinks(path);return NativePath(path);}
 /// <summary>
 /// "C:\Games" becomes "\\?\C:\Games". Paths that already carry the prefix must name a drive
 /// letter, and other paths starting with two backslashes, such as shares, are refused. Where the
 /// directory separator is not '\', as under Mono on Linux, the full path is returned unchanged.
 /// </summary>
 internal static string NativePath(string path){string value=Path.GetFullPath(path);if(Path.DirectorySeparatorChar!='\\')return value;if(value.StartsWith(@"\\?\",StringComparison.Ordinal)){if(value.Length<7||!char.IsLetter(value[4])||value[5]!=':'||value[6]!='\\')throw new ReleaseError("Install the game in a local folder on this computer.");return value;}if(value.StartsWith(@"\\",StringComparison.Ordinal))throw new ReleaseError("Install the game in a local folder on this computer.");return @"\\?\"+value;}
 /// <summary>
 /// Checks each existing component, from the path up to the drive root, for the reparse-point
 /// attribute, and skips components not yet created.
 /// </summary>
 internal static void NoLinks(string path){string current=Path.GetFullPath(path);while(!string.IsNullOrEmpty(current)){try{if((File.GetAttributes(NativePath(current))&FileAttributes.ReparsePoint)!=0)throw new ReleaseError("The installation folder could not be used safely. Please repair it with the official installer.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}DirectoryInfo parent=Directory.GetParent(current);current=parent==null?null:parent.FullName;}}
 internal static void CheckInstallationLinks(string root){root=NativePath(root);if(Directory.Exists(root))NoLinksRecursive(root);else NoLinks(root);}
 /// <summary>
 /// Checks each entry before descending into it, so a linked folder is refused rather than entered.
 /// </summary>
 static void NoLinksRecursive(string root){root=NativePath(root);NoLinks(root);if(!Directory.Exists(root))throw new ReleaseError("The game folder is missing. Please repair the installation with the official installer.");foreach(string entry in Directory.GetFileSystemEntries(root)){NoLinks(entry);if(Directory.Exists(entry))NoLinksRecursive(entry);}}
}}
