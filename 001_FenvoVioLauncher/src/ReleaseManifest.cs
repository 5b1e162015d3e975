/*
 * Turns the release JSON into a ReleaseManifest only if every key, number and string passes strict
 * checks, and any failure inside Parse becomes the same generic ReleaseError. Parse walks the
 * document through the Object, Keys, Text, Integer and Digest helpers. ReadArtifact ties download
 * URLs to the official origin, and SafePath limits every relative file name. OriginalBytes keeps
 * the accepted document so it can be cached and parsed again later. Sha256 produces the lowercase
 * hex form that Digest demands.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
namespace FenvoVio.Launcher{
internal sealed class ReleaseManifest{
 /// <summary>
 /// Semver allows three parts without leading zeros and at most nine digits each, so every part
 /// fits an int, and \z refuses a trailing newline. Reserved matches device names with any
 /// extension, e.g. "nul.txt".
 /// </summary>
 public const int MaximumManifestBytes=2097152; static readonly Regex Semver=new Regex(@"^(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\z",RegexOptions.CultureInvariant), Hash=new Regex(@"^[0-9a-f]{64}\z",RegexOptions.CultureInvariant), Reserved=new Regex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\..*)?$",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
 public string Version,Minimum,Revision; public int ApiVersion; public long UncompressedBytes; public Artifact Package,Installer; public List<ReleaseFile> Files; public byte[] OriginalBytes;
 /// <summary>
 /// Compares the parts as numbers, one by one: "1.10.0" against "1.9.3" is positive at the second
 /// part, 10 versus 9, where string order would give the opposite result.
 /// </summary>
 public static int CompareVersion(string left,string right){CheckVersion(left);CheckVersion(right);string[] a=left.Split('.'),b=right.Split('.');for(int i=0;i<3;i++){int c=int.Parse(a[i],CultureInfo.InvariantCulture).CompareTo(int.Parse(b[i],CultureInfo.InvariantCulture));if(c!=0)return c;}return 0;}
 public static void CheckVersion(string value){if(value==null||!Semver.IsMatch(value))throw new ReleaseError("The update could not be verified. Please use the current official installer.");}
 /// <summary>
 /// Only relative forward-slash paths pass, e.g. "data/a.bin"; "/x", "a\b", "C:x", "a//b", "../x",
 /// "name." and "aux.dat" all throw. Trailing spaces and dots are refused because Windows drops
 /// them, which would let two names reach one file.
 /// </summary>
 public static string SafePath(string value){if(string.IsNullOrEmpty(value)||value.Length>240||value[0]=='/'||value.Contains('\\')||value.Contains(':')||value.Any(c=>c<' '))throw new ReleaseError("The update package could not be verified. Please use the current official installer.");foreach(string part in value.Split('/')) if(part==""||part=="."||part==".."||part.EndsWith(" ")||part.EndsWith(".")||part.IndexOfAny("<>\"|?*".ToCharArray())>=0||Reserved.IsMatch(part))throw new ReleaseError("The update package could not be verified. Please use the current official installer.");return value;}
 public static Uri OfficialOrigin(string value){Uri u;IPAddress ip;if(string.IsNullOrEmpty(value)||value.Any(c=>char.IsWhiteSpace(c)||c<' ')||!Uri.TryCreate(value,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||!u.IsDefaultPort||value!=u.GetLeftPart(UriPartial.Authority)||u.Host.IndexOf('.')<0||IPAddress.TryParse(u.Host,out ip)||u.Host.EndsWith(".invalid",StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith(".test",StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith(".localhost",StringComparison.OrdinalIgnoreCase))throw new ReleaseError("The launcher cannot connect. Please use the current official installer.");return u;}
 /// <summary>
 /// Inside the try every failure becomes Invalid, and the decoder throws on malformed UTF-8. notes
 /// is the only optional key. Paths are deduplicated case-insensitively because "A.dll" and "a.dll"
 /// are one file on Windows. The running total uses checked addition, so an overflow throws.
 /// </summary>
 public static ReleaseManifest Parse(byte[] bytes,string origin){OfficialOrigin(origin);if(bytes==null||bytes.Length==0||bytes.Length>MaximumManifestBytes)throw new ReleaseError("Updates are temporarily unavailable. Please try again later.");try{var s=new JavaScriptSerializer{MaxJsonLength=MaximumManifestBytes,RecursionLimit=64};var root=Object(s.DeserializeObject(new UTF8Encoding(false,true).GetString(bytes)));Keys(root,"schema_version version minimum_client_version api_version released_at git_revision git_tag channel notes windows","schema_version version minimum_client_version api_version released_at git_revision git_tag channel windows");if(Integer(root,"schema_version",1,1)!=1)throw Invalid();var v=Text(root,"version",29);var min=Text(root,"minimum_client_version",29);if(CompareVersion(min,v)>0)throw Invalid();int api=(int)Integer(root,"api_version",1,int.MaxValue);var rev=Text(root,"git_revision",40);if(!Regex.IsMatch(rev,"^[0-9a-f]{40}$")||Text(root,"git_tag",30)!="v"+v||Text(root,"channel",10)!="stable")throw Invalid();var released=Text(root,"released_at",40);DateTimeOffset parsedReleaseTime;if(!released.EndsWith("Z")&&!released.EndsWith("+00:00")||!DateTimeOffset.TryParse(released,CultureInfo.InvariantCulture,DateTimeStyles.None,out parsedReleaseTime)||parsedReleaseTime.Offset!=TimeSpan.Zero)throw Invalid();if(root.ContainsKey("notes"))Text(root,"notes",8000);var win=Object(root["windows"]);Keys(win,"architecture executable package installer files uncompressed_bytes","architecture executable package installer files uncompressed_bytes");if(Text(win,"architecture",10)!="x86_64"||Text(win,"executable",100)!="FenvoVio.exe")throw Invalid();object[] rows=win["files"] as object[];if(rows==null||rows.Length<1||rows.Length>10000)throw Invalid();var files=new List<ReleaseFile>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(object o in rows){var f=Object(o);Keys(f,"path bytes sha256","path bytes sha256");var p=SafePath(Text(f,"path",240));if(!seen.Add(p))throw Invalid();long n=Integer(f,"bytes",0,8L*1024*1024*1024);total=checked(total+n);files.Add(new ReleaseFile{Path=p,Bytes=n,Sha256=Digest(f)});}
 // The declared size must equal the sum of the file sizes, e.g. files of 100 and 250 bytes require
 // uncompressed_bytes of 350.
 long expected=Integer(win,"uncompressed_bytes",1,32L*1024*1024*1024);if(!seen.Contains("FenvoVio.exe")||total!=expected)throw Invalid();
 // Version 1.2.3 requires the installer file name FenvoVio-Setup-1.2.3.exe, while the package
 // only needs a .zip suffix.
 return new ReleaseManifest{Version=v,Minimum=min,ApiVersion=api,Revision=rev,UncompressedBytes=expected,Files=files,OriginalBytes=bytes,
  Package=ReadArtifact(win["package"],origin,".zip",null),Installer=ReadArtifact(win["installer"],origin,".exe","FenvoVio-Setup-"+v+".exe")};}
 catch(ReleaseError){throw;}catch{throw Invalid();} }
 /// <summary>
 /// The parsed authority must equal the origin, and both the parsed path and the raw text must
 /// start with /releases/. Refusing % keeps the raw and parsed forms identical. SafePath on the raw
 /// remainder rejects dot segments such as "releases/../x.zip".
 /// </summary>
 static Artifact ReadArtifact(object value,string origin,string suffix,string filename){var a=Object(value);Keys(a,"url bytes sha256","url bytes sha256");string url=Text(a,"url",2048);Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||u.GetLeftPart(UriPartial.Authority)!=origin||!u.AbsolutePath.StartsWith("/releases/",StringComparison.Ordinal)||!url.StartsWith(origin+"/releases/",StringComparison.Ordinal)||url.Contains('%')||!u.AbsolutePath.EndsWith(suffix,StringComparison.Ordinal)||(filename!=null&&Path.GetFileName(u.AbsolutePath)!=filename))throw Invalid();SafePath(url.Substring(origin.Length+1));return new Artifact{Url=url,Bytes=Integer(a,"bytes",1,8L*1024*1024*1024),Sha256=Digest(a)};}
 /// <summary>
 /// Re-checks an existing Artifact by passing its fields back through ReadArtifact; Bytes arrives
 /// as a boxed long, which Integer accepts.
 /// </summary>
 internal static void CheckPackage(Artifact value,string origin){if(value==null)throw Invalid();ReadArtifact(new Dictionary<string,object>{{"url",value.Url},{"bytes",value.Bytes},{"sha256",value.Sha256}},origin,".zip",null);}
 static IDictionary<string,object> Object(object value){var d=value as IDictionary<string,object>;if(d==null)throw Invalid();return d;}
 static void Keys(IDictionary<string,object> row,string allowed,string required){var set=new HashSet<string>(allowed.Split(' '));if(row.Keys.Any(k=>!set.Contains(k))||required.Split(' ').Any(k=>!row.ContainsKey(k)))throw Invalid();}
 static string Text(IDictionary<string,object> row,string key,int maximum){object value;if(!row.TryGetValue(key,out value))throw Invalid();string s=value as string;if(s==null||s.Length>maximum)throw Invalid();return s;}
 /// <summary>
 /// Only boxed int or long values pass, so strings and fractional numbers fail before the range
 /// check.
 /// </summary>
 static long Integer(IDictionary<string,object> row,string key,long minimum,long maximum){object value;if(!row.TryGetValue(key,out value)||!(value is int) && !(value is long))throw Invalid();long n=Convert.ToInt64(value);if(n<minimum||n>maximum)throw Invalid();return n;}
 /// <summary>
 /// Requires exactly 64 lowercase hex digits, the same form Sha256 outputs, so hashes can be
 /// compared with plain string equality.
 /// </summary>
 static string Digest(IDictionary<string,object> row){string h=Text(row,"sha256",64);if(!Hash.IsMatch(h))throw Invalid();return h;}
 static ReleaseError Invalid(){return new ReleaseError("The update could not be verified. Please retry or download the current official installer.");}
 public static string Sha256(string path){using(var input=File.OpenRead(path))using(var hash=SHA256.Create())return string.Concat(hash.ComputeHash(input).Select(value=>value.ToString("x2",CultureInfo.InvariantCulture)));}
}}
