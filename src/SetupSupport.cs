/*
 * Command-line helper that installs, checks and removes a per-user application using a
 * hash-verified manifest embedded as a resource. Main loads the manifest and builds a Context that
 * fixes the install root, the shortcut folders and the uninstall registry key, with a sandboxed
 * variant under the temp folder in test mode. It then dispatches to Preflight, Install or
 * Uninstall. Install builds a stage folder beside the root, swaps the folders, then writes
 * registry values and shortcuts, and records each step in a JSON journal so a failure can be
 * rolled back. Nearly every filesystem access first goes through Safe, and the marker file in the
 * root records which files the tool owns and their hashes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

/// <summary>
/// Describes an earlier release that can still be upgraded: its file hashes, which files may be
/// absent, and the uninstaller hashes that are accepted.
/// </summary>
internal sealed class PreviousPayload { public Dictionary<string,string> Files{get;set;} public string[] OptionalFiles{get;set;} public string[] Uninstallers{get;set;} public string[] ExecutableNames{get;set;} public string[] RuntimeMarkers{get;set;} public string Tree{get;set;} public string Version{get;set;} }
/// <summary>
/// Embedded manifest: relative path to SHA-256 per file; DefaultSounds and DefaultDocuments map a
/// path to the hashes that count as unmodified defaults.
/// </summary>
internal sealed class Payload { public string Product{get;set;} public string Version{get;set;} public Dictionary<string,string> Files{get;set;} public Dictionary<string,string[]> DefaultSounds{get;set;} public Dictionary<string,string[]> DefaultDocuments{get;set;} public string LegacyUninstaller{get;set;} public string[] LegacyExecutables{get;set;} public string Tree{get;set;} public PreviousPayload[] Previous{get;set;} }
/// <summary>
/// Shape of the marker JSON in the root; the lowercase field names are the JSON keys read and
/// written by the serializer.
/// </summary>
internal sealed class Owner { public string product; public string path; public string version; public string state; public int format; public bool test; public string tree; public string uninstaller; public Dictionary<string,string> files; }
/// <summary>
/// CreatedLinks maps each shortcut path this run created to its base64 bytes, so rollback deletes
/// only shortcuts whose content is still exactly what was written.
/// </summary>
internal sealed class Context { public string Root; public bool Test; public string Qa; public string Desktop; public string Menu; public string Registry; public Dictionary<string,string> CreatedLinks=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); }
internal sealed class RegValue { public string Name{get;set;} public bool Exists{get;set;} public object Value{get;set;} public int Kind{get;set;} }
/// <summary>
/// Pre-install state of the registry values and shortcut files, compared after staging to detect
/// outside changes and replayed on rollback; MissingDirectories lists shortcut ancestors that did
/// not exist yet.
/// </summary>
internal sealed class Metadata { public bool KeyExists{get;set;} public List<RegValue> Values{get;set;} public Dictionary<string,string> Links{get;set;} public List<string> MissingDirectories=new List<string>(); public bool CreatedSignalDirectory; }

class SetupSupport{
 /// <summary>
 /// Marker is the ownership file name in the root; LegacyAlias is the one extra executable
 /// tolerated after an old removed install, and only when its SHA-256 equals LegacyAliasHash.
 /// </summary>
 const string Product="LSSystem.SignalTool",Name="LSS 1.0.0",Marker=".lss-install.json",LegacyAlias="LSSystem1.0.0.exe",LegacyAliasHash="2f2929be95a4a0cf1ec976f8f4df423bbe4252c7a6d25399acee15606800740f";
 /// <summary>
 /// Raising MaxJsonLength lifts the serializer's default size limit, so a large manifest or
 /// snapshot still round-trips.
 /// </summary>
 static JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
 static Payload P;
 /// <summary>
 /// Same layout as the Win32 BY_HANDLE_FILE_INFORMATION structure; Safe reads only Links, the
 /// hard-link count.
 /// </summary>
 private struct NativeInfo { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(IntPtr f,out NativeInfo i);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool ProcessIdToSessionId(uint p,out uint s);
 /// <summary>
 /// Absolute path with trailing backslashes removed, so prefix tests like root + "\" behave the
 /// same whether or not the caller added a separator.
 /// </summary>
 static string Canon(string p){return Path.GetFullPath(p).TrimEnd('\\');}
 /// <summary>
 /// Adds the extended-length prefix: "C:\a" becomes "\\?\C:\a", "\\srv\share" becomes
 /// "\\?\UNC\srv\share", and an already prefixed path is left as is.
 /// </summary>
 static string IO(string p){string a=Path.GetFullPath(p);return a.StartsWith(@"\\?\")?a:(a.StartsWith(@"\\")?@"\\?\UNC\"+a.Substring(2):@"\\?\"+a);}
 /// <summary>
 /// Reverses IO, so listing results are plain paths that compare correctly against Canon output.
 /// </summary>
 static string Normal(string p){return p.StartsWith(@"\\?\UNC\")?@"\\"+p.Substring(8):(p.StartsWith(@"\\?\")?p.Substring(4):p);}
 static string[] Files(string p,string pattern="*"){return Directory.GetFiles(IO(p),pattern).Select(Normal).ToArray();}
 static string[] Dirs(string p){return Directory.GetDirectories(IO(p)).Select(Normal).ToArray();}
 static string[] Entries(string p){return Directory.GetFileSystemEntries(IO(p)).Select(Normal).ToArray();}
 static bool DirExists(string p){return Directory.Exists(IO(p));}
 static bool Eq(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Lower-case hex with no separators; a 32-byte hash gives 64 characters, matching the manifest
 /// values.
 /// </summary>
 static string Digest(byte[] bytes){using(SHA256 s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Calls Safe before opening, so hashing a linked or hard-linked file throws instead of reading
 /// another file's content.
 /// </summary>
 static string Hash(string p){Safe(p);using(var f=File.Open(IO(p),FileMode.Open,FileAccess.Read,FileShare.Read))using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Walks from the full path up to the drive root, e.g. C:\a\b.txt, then C:\a, then C:\. Any
 /// existing component that is a reparse point fails, as does any file whose link count is not
 /// exactly 1. Components that do not exist yet are skipped, so paths about to be created pass.
 /// </summary>
 static void Safe(string p){string c=Canon(p);while(!string.IsNullOrEmpty(c)){try{var a=File.GetAttributes(IO(c));if((a&FileAttributes.ReparsePoint)!=0)throw new IOException("リンクされた保存先は使用できません: "+c);if((a&FileAttributes.Directory)==0){using(var f=File.Open(IO(c),FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete)){NativeInfo i;if(!GetFileInformationByHandle(f.SafeFileHandle.DangerousGetHandle(),out i)||i.Links!=1)throw new IOException("ハードリンクは使用できません: "+c);}}}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}c=Path.GetDirectoryName(c);}}
 /// <summary>
 /// Rejects rooted paths, empty, "." or ".." segments and colons, so "a//b" or "x/../y" throw. The
 /// combined result must lie strictly below root, so the root itself is never returned.
 /// </summary>
 static string Child(string root,string relative){if(Path.IsPathRooted(relative)||relative.Split(new[]{'/','\\'}).Any(x=>x==""||x=="."||x=="..")||relative.IndexOf(':')>=0)throw new IOException("Invalid relative path");string r=Canon(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!r.StartsWith(Canon(root)+"\\",StringComparison.OrdinalIgnoreCase))throw new IOException("Path outside root");Safe(r);return r;}
 static void MakeDir(string p){Safe(p);Directory.CreateDirectory(IO(p));Safe(p);}
 /// <summary>
 /// Lazy and depth-first, checking each file and folder with Safe as it goes; callers enumerate it
 /// to the end just to force validation of the whole tree.
 /// </summary>
 static IEnumerable<string> Walk(string root){Safe(root);if(DirExists(root)){foreach(var f in Files(root)){Safe(f);yield return f;}foreach(var d in Dirs(root)){Safe(d);foreach(var f in Walk(d))yield return f;}}}
 /// <summary>
 /// Copies with overwrite off, so an existing file at the destination makes the copy throw rather
 /// than be replaced.
 /// </summary>
 static void CopyTree(string source,string destination){Safe(source);MakeDir(destination);foreach(var f in Files(source)){Safe(f);File.Copy(IO(f),IO(Child(destination,Path.GetFileName(f))),false);}foreach(var d in Dirs(source)){Safe(d);CopyTree(d,Child(destination,Path.GetFileName(d)));}}
 /// <summary>
 /// Fingerprint of a tree: sorted keys "D/&lt;relative dir&gt;" and "F/&lt;relative file&gt;" (file
 /// values are their hashes) are serialized and hashed. Any added, removed, renamed or edited entry
 /// changes the result.
 /// </summary>
 static string TreeState(string root){var entries=new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);Action<string> collect=null;collect=dir=>{Safe(dir);entries.Add("D/"+dir.Substring(root.Length),"");foreach(var f in Files(dir)){Safe(f);entries.Add("F/"+f.Substring(root.Length+1),Hash(f));}foreach(var d in Dirs(dir))collect(d);};collect(root);return Digest(Encoding.UTF8.GetBytes(Json.Serialize(entries)));}
 /// <summary>
 /// Mode "test", or "auto" with a root other than the fixed per-user folder, selects test mode.
 /// Test mode requires the root to be named like the fixed folder, sit in a folder matching the
 /// 32-hex pattern directly under the temp path, and an authority file with exact text; its
 /// shortcuts and registry key are then redirected inside that QA folder. Any other mode requires
 /// the fixed real root.
 /// </summary>
 static Context GetContext(string root,string mode){root=Canon(root);Safe(root);string real=Canon(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","LSSystem"));bool test=mode=="test" || (mode=="auto" && !Eq(root,real));var c=new Context{Root=root,Test=test};if(test){string qa=Path.GetDirectoryName(root);if(!Eq(Path.GetFileName(root),"LSSystem")||!Eq(Path.GetDirectoryName(qa),Canon(Path.GetTempPath()))||!Regex.IsMatch(Path.GetFileName(qa),"^LSS_InstallerTest_[a-f0-9]{32}$"))throw new IOException("QA destination rejected");var authority=Path.Combine(qa,".qa-authority");Safe(authority);if(File.ReadAllText(authority)!="LSS installer QA v1")throw new IOException("QA authority missing");c.Qa=qa;c.Desktop=Path.Combine(qa,"shell","Desktop");c.Menu=Path.Combine(qa,"shell","StartMenu");c.Registry=@"Software\LSSInstallerQA\"+Path.GetFileName(qa)+@"\Uninstall";}else{if(!Eq(root,real))throw new IOException("固定のユーザー別保存先を使用してください");c.Desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);c.Menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"LSSystem");c.Registry=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LSSystem";}Safe(c.Desktop);Safe(c.Menu);return c;}
 /// <summary>
 /// Values the tool writes under the uninstall key; int entries become DWORD and the rest strings,
 /// which RestoreMetadata and Uninstall rely on when comparing.
 /// </summary>
 static Dictionary<string,object> Values(Context c){var uninstaller=Path.Combine(c.Root,"Uninstall.exe");return new Dictionary<string,object>{{"DisplayName",Name},{"DisplayVersion",P.Version},{"DisplayIcon",Path.Combine(c.Root,"LSSystem.exe")+",0"},{"InstallLocation",c.Root},{"UninstallString","\""+uninstaller+"\""},{"QuietUninstallString","\""+uninstaller+"\" /S"},{"NoModify",1},{"NoRepair",1},{"InstallerOwner",Product}};}
 static Dictionary<string,string> Links(Context c){return new Dictionary<string,string>{{Path.Combine(c.Desktop,Name+".lnk"),Path.Combine(c.Root,"LSSystem.exe")},{Path.Combine(c.Menu,Name+".lnk"),Path.Combine(c.Root,"LSSystem.exe")},{Path.Combine(c.Menu,"アンインストール.lnk"),Path.Combine(c.Root,"Uninstall.exe")}};}
 /// <summary>
 /// Reads the shortcut through the WScript.Shell COM object; it matches only if the target equals
 /// the expected path ignoring case and there are no arguments. A COM failure counts as no match.
 /// </summary>
 static bool LinkMatches(string path,string target){Safe(path);try{dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(path);return Eq((string)link.TargetPath,target)&&(string)link.Arguments=="";}catch(COMException){return false;}}
 /// <summary>
 /// An old format-1 install of the listed version whose marker says it was already removed.
 /// </summary>
 static bool IsRemovedLegacy(Owner o){return o!=null&&o.format==1&&o.version=="0.8.3"&&o.state=="removed";}
 /// <summary>
 /// Checks that an old removed install really left only its marker and possibly the alias. The
 /// marker must have exactly five keys with an integer format, the main executable, uninstaller and
 /// runtime folder must be gone, and every remaining .exe must be the alias with the expected hash.
 /// Returns whether the alias file is present.
 /// </summary>
 static bool ValidateRemovedLegacy(Context c){
  var marker=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(c.Root,Marker)));
  if(marker.Count!=5||!new[]{"product","path","format","version","state"}.All(marker.ContainsKey)||!(marker["format"] is int))throw new IOException("旧版の削除情報を確認できません");
  foreach(var removed in new[]{"LSSystem.exe","Uninstall.exe","_internal"})if(File.Exists(Child(c.Root,removed))||DirExists(Child(c.Root,removed)))throw new IOException("旧版の削除が完了していません");
  foreach(var f in Files(c.Root,"*.exe"))if(!Eq(Path.GetFileName(f),LegacyAlias)||Hash(f)!=LegacyAliasHash)throw new IOException("未確認の実行ファイルが残っています");
  var alias=Child(c.Root,LegacyAlias);
  if(DirExists(alias))throw new IOException("旧本体の保存先を確認できません");
  return File.Exists(alias);
 }
 /// <summary>
 /// True only for a key with no subkeys and exactly two string values, DisplayName and
 /// DisplayVersion, equal to this release's; such a key is accepted as left over from a removed old
 /// install.
 /// </summary>
 static bool IsOrphanBranding(RegistryKey key){var values=key.GetValueNames();return key.SubKeyCount==0&&values.Length==2&&values.Contains("DisplayName",StringComparer.OrdinalIgnoreCase)&&values.Contains("DisplayVersion",StringComparer.OrdinalIgnoreCase)&&key.GetValueKind("DisplayName")==RegistryValueKind.String&&key.GetValueKind("DisplayVersion")==RegistryValueKind.String&&Equals(key.GetValue("DisplayName"),Name)&&Equals(key.GetValue("DisplayVersion"),P.Version);}
 /// <summary>
 /// Any existing file at a shortcut path must already point at the expected target. Then the
 /// registry key must be absent when existing is false, except for leftover branding after a
 /// removed legacy install with its alias. When existing is true, the key must match this root and
 /// uninstaller, carry one of the two accepted names, and any InstallerOwner must be this product;
 /// a missing owner value is accepted.
 /// </summary>
 static void CheckMetadata(Context c,bool existing,bool removedLegacyWithAlias=false){foreach(var l in Links(c))if(File.Exists(l.Key)&&!LinkMatches(l.Key,l.Value))throw new IOException("同名の別ショートカットがあります: "+l.Key);
  using(var key=Registry.CurrentUser.OpenSubKey(c.Registry)){if(key==null){if(existing)throw new IOException("既存アプリの登録が見つかりません");return;}if(!existing){if(removedLegacyWithAlias&&IsOrphanBranding(key))return;throw new IOException("別のアプリ登録があります");}if(!Eq((string)key.GetValue("InstallLocation",""),c.Root)||!Eq(((string)key.GetValue("UninstallString","")).Trim('"'),Path.Combine(c.Root,"Uninstall.exe")))throw new IOException("既存アプリの登録先が一致しません");var name=(string)key.GetValue("DisplayName","");if(name!="LSSystem"&&name!=Name)throw new IOException("既存アプリの名前が一致しません");var owner=key.GetValue("InstallerOwner");if(owner!=null&&!Equals(owner,Product))throw new IOException("別のインストーラーの登録です");}}
 /// <summary>
 /// Loads and verifies the marker; a missing marker file makes File.ReadAllText throw. The product,
 /// root path and state must match before the format-specific checks below.
 /// </summary>
 static Owner ReadOwner(Context c,bool removing=false){var marker=Path.Combine(c.Root,Marker);Safe(marker);var o=Json.Deserialize<Owner>(File.ReadAllText(marker));
 if(o==null||o.product!=Product||!Eq(o.path,c.Root)||(o.state!="active"&&o.state!="inactive"&&!IsRemovedLegacy(o)))throw new IOException("設置情報が一致しません");
 // Format 2 is accepted for the current manifest or exactly one matching Previous entry
 // (SingleOrDefault throws on two). With removing set, only a format-2 marker of the current
 // manifest gets through; every format-1 marker reaches a throw.
 if(o.format==2){
  bool current=o.tree==P.Tree&&o.version==P.Version;
  var previous=current?null:(P.Previous??new PreviousPayload[0]).SingleOrDefault(x=>x.Tree==o.tree&&x.Version==o.version);
  if(!current&&(previous==null||removing))throw new IOException("未対応の設置情報です");
  var expectedFiles=current?P.Files:previous.Files;
  // Files that the marker may leave out: default sounds and documents for the current release, or
  // the listed optional files of a previous one.
  var optional=current?new HashSet<string>(P.DefaultSounds.Keys.Concat(P.DefaultDocuments.Keys)):new HashSet<string>(previous.OptionalFiles);
  // The marker's file list must be a subset of the expected manifest with equal hashes, and every
  // non-optional manifest file must be listed.
  if(o.test!=c.Test||o.files==null||o.files.Any(x=>!expectedFiles.ContainsKey(x.Key)||expectedFiles[x.Key]!=x.Value)||expectedFiles.Keys.Any(x=>!optional.Contains(x)&&!o.files.ContainsKey(x))||o.uninstaller==null)throw new IOException("未対応の設置情報です");
  if(!current&&!previous.Uninstallers.Contains(o.uninstaller))throw new IOException("旧アンインストーラーが一致しません");
  // Only for an active install outside removal: the main executable and uninstaller must still
  // hash to the recorded values, and runtime or UI files that still exist must be unmodified.
  if(o.state=="active"&&!removing){if(Hash(Path.Combine(c.Root,"LSSystem.exe"))!=expectedFiles["LSSystem.exe"]||Hash(Path.Combine(c.Root,"Uninstall.exe"))!=o.uninstaller)throw new IOException("本体またはアンインストーラーが変更されています");foreach(var item in o.files.Where(x=>x.Key.StartsWith("_internal/")||x.Key.StartsWith("signal-ui-v7/"))){if(File.Exists(Child(c.Root,item.Key))&&Hash(Child(c.Root,item.Key))!=item.Value)throw new IOException("管理対象ファイルが変更されています");}}
 }else if(IsRemovedLegacy(o)&&!removing){ValidateRemovedLegacy(c);}
 else if(o.format==1&&o.state=="active"&&o.version=="0.8.3"&&!removing){if(!P.LegacyExecutables.Contains(Hash(Path.Combine(c.Root,"LSSystem.exe"))))throw new IOException("未対応または名前が変更された本体です");if(Hash(Path.Combine(c.Root,"Uninstall.exe"))!=P.LegacyUninstaller)throw new IOException("旧アンインストーラーが一致しません");foreach(var item in P.Files.Where(x=>x.Key.StartsWith("_internal/",StringComparison.OrdinalIgnoreCase)))if(Hash(Child(c.Root,item.Key))!=item.Value)throw new IOException("旧ランタイムが一致しません");}
 else throw new IOException("未対応の旧版です");
 return o;}
 /// <summary>
 /// Enumerates the whole root so that Walk fails on any link before anything else is read. A
 /// non-empty root must hold a valid marker and no executables other than the two managed ones,
 /// plus the alias in legacy recovery. An empty or absent root requires that no other registration
 /// or conflicting shortcut exists.
 /// </summary>
 static void Preflight(Context c){CheckRunning(c);Safe(c.Root);if(DirExists(c.Root)){foreach(var p in Walk(c.Root));if(Entries(c.Root).Length>0){var owner=ReadOwner(c);bool recovery=IsRemovedLegacy(owner);bool hasAlias=recovery&&ValidateRemovedLegacy(c);if(Files(c.Root,"*.exe").Any(x=>!Eq(Path.GetFileName(x),"LSSystem.exe")&&!Eq(Path.GetFileName(x),"Uninstall.exe")&&(!recovery||!Eq(Path.GetFileName(x),LegacyAlias))))throw new IOException("名前が変更された本体、または不明な実行ファイルがあります");CheckMetadata(c,owner.state=="active",hasAlias);return;}}CheckMetadata(c,false);}
 /// <summary>
 /// Reads values raw, without expanding environment names, and stores shortcut bytes as base64 or
 /// null. For each shortcut it climbs from its folder upward, recording every missing ancestor
 /// until an existing one is found.
 /// </summary>
 static Metadata Snapshot(Context c){var m=new Metadata{Values=new List<RegValue>(),Links=new Dictionary<string,string>()};using(var key=Registry.CurrentUser.OpenSubKey(c.Registry)){m.KeyExists=key!=null;foreach(var name in Values(c).Keys){object v=key==null?null:key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);m.Values.Add(new RegValue{Name=name,Exists=v!=null,Value=v,Kind=(int)(v==null?RegistryValueKind.Unknown:key.GetValueKind(name))});}}foreach(var l in Links(c).Keys){Safe(l);m.Links[l]=File.Exists(l)?Convert.ToBase64String(File.ReadAllBytes(l)):null;var dir=Path.GetDirectoryName(l);while(!DirExists(dir)){m.MissingDirectories.Add(dir);dir=Path.GetDirectoryName(dir);}}return m;}
 static bool TestFlag(Context c,string variable,string value){return c.Test&&Environment.GetEnvironmentVariable(variable)==value;}
 static void Fail(Context c,string point){if(TestFlag(c,"LSS_INSTALLER_FAIL",point))throw new IOException("QA injected failure: "+point);}
 /// <summary>
 /// Up to three attempts with a 60 ms pause after each failure; only IO and access errors are
 /// retried, any other exception escapes at once, and the last one is rethrown.
 /// </summary>
 static void Retry(Action action){Exception last=null;for(int i=0;i<3;i++){try{action();return;}catch(IOException e){last=e;}catch(UnauthorizedAccessException e){last=e;}Thread.Sleep(60);}throw last;}
 /// <summary>
 /// The whole restore runs inside Retry, so each step must give the same result when repeated after
 /// a partial pass.
 /// </summary>
 static void RestoreMetadata(Context c,Metadata m){Retry(()=>{
  // A value counts as unchanged if it matches the snapshot in kind and serialized content;
  // otherwise it may only be restored when it still equals what this tool wrote. After an injected
  // failure the second pass sees already-restored values as unchanged, so retrying is harmless.
  using(var key=Registry.CurrentUser.CreateSubKey(c.Registry)){foreach(var v in m.Values){object current=key.GetValue(v.Name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);bool unchanged=current==null?!v.Exists:v.Exists&&(int)key.GetValueKind(v.Name)==v.Kind&&Json.Serialize(current)==Json.Serialize(v.Value);var previous=Values(c)[v.Name];bool oursPrevious=current!=null&&Equals(current,previous)&&key.GetValueKind(v.Name)==(previous is int?RegistryValueKind.DWord:RegistryValueKind.String);if(!unchanged&&!oursPrevious)throw new IOException("登録情報が復旧中に変更されました: "+v.Name);if(!unchanged){if(v.Exists)key.SetValue(v.Name,v.Value,(RegistryValueKind)v.Kind);else key.DeleteValue(v.Name,false);}RestoreFail(c,"registry");}}
  // A differing shortcut is deleted only if none existed before and its bytes equal what Integrate
  // recorded in CreatedLinks; any other difference throws.
  foreach(var l in m.Links){Safe(l.Key);string current=File.Exists(l.Key)?Convert.ToBase64String(File.ReadAllBytes(l.Key)):null;if(current!=l.Value){if((l.Value==null)&&c.CreatedLinks.ContainsKey(l.Key)&&current==c.CreatedLinks[l.Key])File.Delete(l.Key);else throw new IOException("ショートカットが復旧中に変更されました");RestoreFail(c,"shortcut");}}
  // Longest path first deletes the deepest created folder before its parents, and only while it is
  // empty.
  foreach(var dir in m.MissingDirectories.OrderByDescending(x=>x.Length)){Safe(dir);if(DirExists(dir)&&Entries(dir).Length==0)Directory.Delete(IO(dir),false);}
  // The key is deleted only if it did not exist before and is now completely empty.
  if(!m.KeyExists)using(var key=Registry.CurrentUser.OpenSubKey(c.Registry)){if(key!=null&&key.GetValueNames().Length==0&&key.GetSubKeyNames().Length==0){key.Close();Registry.CurrentUser.DeleteSubKey(c.Registry,false);}}
 });}
 /// <summary>
 /// The static flag limits the injected restore failure to one per process, so Retry's next attempt
 /// can succeed.
 /// </summary>
 static void RestoreFail(Context c,string kind){if(!RestoreFailedOnce&&TestFlag(c,"LSS_INSTALLER_RESTORE_FAIL",kind)){RestoreFailedOnce=true;throw new IOException("QA transient restore failure");}}
 static bool RestoreFailedOnce;
 /// <summary>
 /// Fail right after the first value lets a test abort with the key only partly written.
 /// </summary>
 static void Integrate(Context c){using(var key=Registry.CurrentUser.CreateSubKey(c.Registry)){int n=0;foreach(var v in Values(c)){key.SetValue(v.Key,v.Value,v.Value is int?RegistryValueKind.DWord:RegistryValueKind.String);if(++n==1)Fail(c,"registry");}}
  // Existing shortcuts are never overwritten. Each link is saved to a uniquely named temp file in
  // the target folder, then moved into place after a last collision check, and its bytes are
  // recorded for rollback; the finally removes the temp file whether or not the move happened.
  int links=0;foreach(var item in Links(c)){Safe(item.Key);if(File.Exists(item.Key))continue;MakeDir(Path.GetDirectoryName(item.Key));string temp=Path.Combine(Path.GetDirectoryName(item.Key),".lss-link-"+Guid.NewGuid().ToString("N")+".lnk");try{dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(temp);link.TargetPath=item.Value;link.Arguments="";link.WorkingDirectory=c.Root;link.IconLocation=item.Value+",0";link.Description=Name;link.Save();Safe(item.Key);if(File.Exists(item.Key))throw new IOException("Shortcut collision during commit");string committed=Convert.ToBase64String(File.ReadAllBytes(temp));File.Move(temp,item.Key);c.CreatedLinks.Add(item.Key,committed);}finally{if(File.Exists(temp))File.Delete(temp);}if(++links==1)Fail(c,"shortcut");}}
 /// <summary>
 /// Writes to a unique sibling with CreateNew, flushes to disk, then replaces or moves it into
 /// place, so readers see either the old or the whole new file; the finally deletes the temp file
 /// if it is still there.
 /// </summary>
 static void WriteJson(string path,object value){Safe(path);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=Encoding.UTF8.GetBytes(Json.Serialize(value));f.Write(bytes,0,bytes.Length);f.Flush(true);}Safe(path);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Equal counts plus every manifest entry found with an equal hash means the source has no extra,
 /// missing or altered file; keys use forward slashes to match the manifest.
 /// </summary>
 static void VerifySource(string source){var all=Walk(source).ToDictionary(x=>x.Substring(source.Length+1).Replace('\\','/'),x=>Hash(x),StringComparer.OrdinalIgnoreCase);if(all.Count!=P.Files.Count||P.Files.Any(x=>!all.ContainsKey(x.Key)||all[x.Key]!=x.Value))throw new IOException("配布ファイルの検証に失敗しました");}
 /// <summary>
 /// Drops the last four characters, so "sounds/a.mp3" becomes "sounds/a". An installed a.mp3, a.wav
 /// or a.ogg keeps the item unless it is the .mp3 with a known default hash; e.g. an existing a.wav
 /// always causes a skip.
 /// </summary>
 static bool PreserveSound(Context c,string relative){if(!relative.StartsWith("sounds/",StringComparison.OrdinalIgnoreCase))return false;var basePath=relative.Substring(0,relative.Length-4);foreach(var ext in new[]{".mp3",".wav",".ogg"}){var path=Child(c.Root,basePath+ext);if(File.Exists(path)&&(!P.DefaultSounds.ContainsKey(relative)||ext!=".mp3"||!P.DefaultSounds[relative].Contains(Hash(path))))return true;}return false;}
 /// <summary>
 /// Stage and backup folders must sit directly beside the root with the expected prefix, so the
 /// directory moves below cannot act on any other folder.
 /// </summary>
 static void ValidateSibling(Context c,string path,string kind){if(!Eq(Path.GetDirectoryName(path),Path.GetDirectoryName(c.Root))||!Path.GetFileName(path).StartsWith(".LSSystem-"+kind+"-",StringComparison.Ordinal))throw new IOException("Recovery path rejected");Safe(path);}
 /// <summary>
 /// Order matters: verify, snapshot, journal as prepared, build the stage, re-verify that nothing
 /// changed, swap folders, write registry and shortcuts, verify, journal as complete. Any failure
 /// rolls back only the steps already done.
 /// </summary>
 static void Install(Context c,string source,string uninstaller){
  Preflight(c);source=Canon(source);VerifySource(source);Safe(uninstaller);
  // A removed legacy install is recognized only from a marker actually present in an existing
  // root.
  bool removedLegacy=DirExists(c.Root)&&File.Exists(Path.Combine(c.Root,Marker))&&IsRemovedLegacy(ReadOwner(c));
  bool removedLegacyWithAlias=removedLegacy&&ValidateRemovedLegacy(c);
  // One GUID names the stage, backup and journal so all recovery artifacts of a run can be matched
  // together.
  var before=Snapshot(c);string id=Guid.NewGuid().ToString("N"),parent=Path.GetDirectoryName(c.Root);string stage=Path.Combine(parent,".LSSystem-stage-"+id),backup=Path.Combine(parent,".LSSystem-backup-"+id),journal=Path.Combine(parent,".LSSystem-recovery-"+id+".json");
  ValidateSibling(c,stage,"stage");ValidateSibling(c,backup,"backup");
  // Fingerprint of the current root, compared just before the swap to detect edits made while
  // staging.
  bool existed=DirExists(c.Root),backedUp=false,swapped=false,registryAndLinksCommitted=false;string expectedTree=existed?TreeState(c.Root):null;
  var result=new Owner{product=Product,path=c.Root,version=P.Version,state="active",format=2,test=c.Test,tree=P.Tree,uninstaller=Hash(uninstaller),files=new Dictionary<string,string>()};
  // Recorded in the journal; aliasReserve is where the alias ends up once the old root has been
  // moved to the backup name.
  var legacy=new{state=removedLegacy?"legacy-0.8.3-removed":null,alias=removedLegacyWithAlias?LegacyAlias:null,aliasHash=removedLegacyWithAlias?Hash(Child(c.Root,LegacyAlias)):null,aliasReserve=removedLegacyWithAlias?Path.Combine(backup,LegacyAlias):null};
  // The journal is written before anything else changes, so a crash leaves a record pointing at
  // the stage and backup folders.
  MakeDir(parent);WriteJson(journal,new{root=c.Root,stage,backup,metadata=before,legacy,state="prepared"});
  try{
   // The stage starts as a full copy of the current root, so user settings and unmanaged files
   // carry over to the new root.
   if(existed)CopyTree(c.Root,stage);else MakeDir(stage);
   // The alias is removed only from the stage and only after its hash checks out; the original
   // stays in the root and moves with it to the backup.
   if(removedLegacyWithAlias){var alias=Child(stage,LegacyAlias);if(Hash(alias)!=LegacyAliasHash)throw new IOException("旧本体の退避確認に失敗しました");File.Delete(IO(alias));}
   // User-changed sounds and documents are skipped and so are left out of result.files; every
   // copied file is hashed again in the stage before it is recorded.
   foreach(var item in P.Files){if(existed&&PreserveSound(c,item.Key))continue;var installed=Child(c.Root,item.Key);if(existed&&P.DefaultDocuments.ContainsKey(item.Key)&&File.Exists(installed)&&!P.DefaultDocuments[item.Key].Contains(Hash(installed)))continue;var target=Child(stage,item.Key);MakeDir(Path.GetDirectoryName(target));File.Copy(IO(Child(source,item.Key)),IO(target),true);if(Hash(target)!=item.Value)throw new IOException("配置ファイルが一致しません");result.files.Add(item.Key,item.Value);}
   // The optional QA gate waits up to 30 seconds for a release file, which lets a test change
   // things before the swap.
   File.Copy(uninstaller,Path.Combine(stage,"Uninstall.exe"),true);WriteJson(Path.Combine(stage,Marker),result);Fail(c,"copy");if(TestFlag(c,"LSS_INSTALLER_PAUSE_BEFORE_SWAP","1")){WriteJson(Path.Combine(c.Qa,"before-swap-ready.json"),new{ready=true});var gate=Stopwatch.StartNew();while(!File.Exists(Path.Combine(c.Qa,"release-before-swap"))){if(gate.Elapsed.TotalSeconds>30)throw new IOException("QA before-swap pause timeout");Thread.Sleep(60);}}
   // Preflight, the tree fingerprint and the serialized metadata snapshot are checked again, so an
   // outside change made during staging aborts before any swap.
   Preflight(c);if(((existed&&TreeState(c.Root)!=expectedTree)||(!existed&&DirExists(c.Root))))throw new IOException("保存先が更新中に変更されました");if(Json.Serialize(Snapshot(c))!=Json.Serialize(before))throw new IOException("登録情報が更新中に変更されました");
   // Each flag is set right after its move succeeds, so the catch undoes exactly the moves that
   // happened.
   ValidateSibling(c,stage,"stage");ValidateSibling(c,backup,"backup");if(existed){Directory.Move(c.Root,backup);backedUp=true;}Fail(c,"backup");
   Directory.Move(stage,c.Root);swapped=true;Fail(c,"activate");
   // The flag is set before Integrate, so a failure partway through the writes still rolls back
   // the values and links already made.
   registryAndLinksCommitted=true;Integrate(c);Fail(c,"complete");
   // Rechecks the hashes in the live root after the swap and metadata writes.
   foreach(var item in result.files)if(Hash(Child(c.Root,item.Key))!=item.Value)throw new IOException("更新後のファイルが一致しません");
   CheckMetadata(c,true);
   // The backup folder is kept and its path journaled; the stage no longer exists because it
   // became the root.
   WriteJson(journal,new{root=c.Root,backup=backedUp?backup:null,metadata=before,legacy,state="complete"});
   if(c.Test)WriteJson(Path.Combine(c.Qa,"install-result.json"),new{installed=true,root=c.Root,backup=backedUp?backup:null,hashes=result.files});
   Console.WriteLine("LSS 1.0.0 のインストールが完了しました。");if(removedLegacy)Console.WriteLine("旧ファイルの退避先: "+backup);
  }catch(Exception e){
   // Undoes in reverse order: the new root goes back to the stage name as quarantine, the backup
   // returns to the root, then metadata is restored. If restoring fails, the wrapping error names
   // the journal so the folders can be found.
   try{if(swapped){ValidateSibling(c,stage,"stage");Retry(()=>Directory.Move(c.Root,stage));}if(backedUp){ValidateSibling(c,backup,"backup");Retry(()=>Directory.Move(backup,c.Root));}if(registryAndLinksCommitted)RestoreMetadata(c,before);WriteJson(journal,new{root=c.Root,quarantine=stage,metadata=before,legacy,state="restored",error=e.Message});}
   catch(Exception journalFailure){throw new IOException("復旧用フォルダーを保持してください: "+journal+" / "+journalFailure.Message,e);}
   // Rethrows the original error after a successful rollback, so Main still reports the failure.
   throw;
  }
 }
 /// <summary>
 /// Post-order, so empty leaf folders are deleted before their parents are tested; a folder with
 /// any file is kept.
 /// </summary>
 static void RemoveEmpty(string root){Safe(root);if(!DirExists(root))return;foreach(var d in Dirs(root))RemoveEmpty(d);if(Entries(root).Length==0)Directory.Delete(IO(root),false);}
 /// <summary>
 /// Removes only what still matches the marker and metadata; sounds, modified files, the marker and
 /// unmanaged files stay.
 /// </summary>
 static void Uninstall(Context c){
  CheckRunning(c);var owner=ReadOwner(c,true);CheckRemovalMetadata(c);if(owner.format!=2)throw new IOException("この版のアンインストーラーは使用できません");
  // Forces Safe over the whole tree before anything is deleted.
  foreach(var p in Walk(c.Root));
  // A file is deleted only if its hash still equals the recorded one; edited files survive.
  foreach(var item in owner.files){if(item.Key.StartsWith("sounds/",StringComparison.OrdinalIgnoreCase))continue;var p=Child(c.Root,item.Key);if(File.Exists(IO(p))&&Hash(p)==item.Value)File.Delete(IO(p));Fail(c,"uninstall-partial");}
  foreach(var l in Links(c))if(File.Exists(l.Key)&&LinkMatches(l.Key,l.Value))File.Delete(l.Key);
  // A value is deleted only when it equals what this tool writes, so values changed by others are
  // kept.
  using(var key=Registry.CurrentUser.OpenSubKey(c.Registry,true))if(key!=null)foreach(var v in Values(c))if(Equals(key.GetValue(v.Key,null),v.Value))key.DeleteValue(v.Key,false);
  using(var key=Registry.CurrentUser.OpenSubKey(c.Registry))if(key!=null&&key.GetValueNames().Length==0&&key.GetSubKeyNames().Length==0){key.Close();Registry.CurrentUser.DeleteSubKey(c.Registry,false);}
  // The marker becomes inactive only after the registry and shortcuts are cleaned, and it stays in
  // the root.
  Fail(c,"uninstall-before-marker");owner.state="inactive";WriteJson(Path.Combine(c.Root,Marker),owner);Fail(c,"uninstall-after-marker");
  // The uninstaller is deleted last and only if its hash matches the marker, retried in case the
  // file is briefly locked.
  Fail(c,"uninstall-cleanup");RemoveEmpty(Path.Combine(c.Root,"_internal"));RemoveEmpty(Path.Combine(c.Root,"signal-ui-v7"));string uninstall=Path.Combine(c.Root,"Uninstall.exe");if(File.Exists(uninstall)&&Hash(uninstall)==owner.uninstaller)Retry(()=>File.Delete(uninstall));
  Console.WriteLine("削除しました。利用登録・設定・音源と変更されたファイルは保持しています。");}
 /// <summary>
 /// Unlike CheckMetadata, a missing key or missing values pass; only present values pointing
 /// elsewhere or naming another owner fail.
 /// </summary>
 static void CheckRemovalMetadata(Context c){using(var key=Registry.CurrentUser.OpenSubKey(c.Registry)){if(key!=null){object installed=key.GetValue("InstallLocation",null),owner=key.GetValue("InstallerOwner",null);if((installed!=null&&!Eq(installed as string,c.Root))||(owner!=null&&!Equals(owner,Product)))throw new IOException("別のアプリ登録が存在します");}}}
 /// <summary>
 /// Takes the first non-empty of the listed environment variables as the user name; fails if none
 /// is set or the session id cannot be read.
 /// </summary>
 static string MutexName(){string user=new[]{"LOGNAME","USER","LNAME","USERNAME"}.Select(Environment.GetEnvironmentVariable).FirstOrDefault(x=>!string.IsNullOrEmpty(x));if(user==null)throw new IOException("Windows user unavailable");uint session;if(!ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id,out session))throw new IOException("Windows session unavailable");
  // Name is a fixed prefix, the first 20 hex characters of the user name's SHA-256, and the
  // session id.
  return "Local\\SignalDesktopTrial_v1_"+Digest(Encoding.UTF8.GetBytes(user)).Substring(0,20)+"_"+session;}
 /// <summary>
 /// A process whose main module lies under the root blocks the operation. When the module cannot be
 /// read, only processes with the matching name prefix block it; processes that have exited are
 /// ignored.
 /// </summary>
 static void CheckRunning(Context c){foreach(var process in Process.GetProcesses())using(process){try{var module=process.MainModule;if(module==null)continue;if(Canon(module.FileName).StartsWith(c.Root+"\\",StringComparison.OrdinalIgnoreCase))throw new IOException("保存先のアプリが起動中です。終了してから再実行してください。");}catch(Win32Exception){try{if(process.ProcessName.StartsWith("LSSystem",StringComparison.OrdinalIgnoreCase))throw new IOException("LSSの実行状態を確認できません");}catch(InvalidOperationException){}}catch(InvalidOperationException){}}}
 /// <summary>
 /// Returns 0 on success and 2 on any failure after printing the message; args are operation, root,
 /// mode, then source and uninstaller for install.
 /// </summary>
 static int Main(string[] args){
  Context c=null;
  try{
   // The fixed mutex prefix contains exactly two underscores, so Split index 2 is the 20-character
   // user hash; the installer name thus ignores the session.
   if(args.Length==1&&args[0]=="mutex"){Console.WriteLine(MutexName());return 0;}if(args.Length==1&&args[0]=="installer-mutex"){Console.WriteLine("Global\\LSSInstaller_v1_"+MutexName().Split('_')[2]);return 0;}
   using(var payloadStream=typeof(SetupSupport).Assembly.GetManifestResourceStream("payload.json"))using(var payloadReader=new StreamReader(payloadStream))P=Json.Deserialize<Payload>(payloadReader.ReadToEnd());
   // The embedded manifest must name this product and version and pin the main executable hash
   // before any path is touched.
   if(P.Product!=Product||P.Version!="1.0.0"||P.Files["LSSystem.exe"]!="252bf0edcd3182390ae213de85be05a2d9cc5b7ba51a855e3eb4d4d1cc4af60d")throw new IOException("Invalid manifest");
   // A mode other than "test" or "auto" resolves to non-test and so requires the real per-user
   // root.
   c=GetContext(args[1],args[2]);
   // The optional pause writes a ready file with this helper's location, then waits up to 30
   // seconds for a release file before running Preflight.
   if(args[0]=="preflight"){if(TestFlag(c,"LSS_INSTALLER_PAUSE","1")){WriteJson(Path.Combine(c.Qa,"pause-ready.json"),new{ready=true,helper=typeof(SetupSupport).Assembly.Location});var gate=Stopwatch.StartNew();while(!File.Exists(Path.Combine(c.Qa,"release"))){if(gate.Elapsed.TotalSeconds>30)throw new IOException("QA pause timeout");Thread.Sleep(60);}}Preflight(c);}
   else if(args[0]=="install")Install(c,args[3],args[4]);
   else if(args[0]=="uninstall-check"){ReadOwner(c,true);CheckRemovalMetadata(c);}
   else if(args[0]=="uninstall")Uninstall(c);
   else throw new IOException("Unknown operation");
   // Test mode writes the uninstall result file only after every step succeeded.
   if(c.Test&&args[0]=="uninstall")WriteJson(Path.Combine(c.Qa,"uninstall-result.json"),new{ok=true,exit_code=0});
   return 0;
  }catch(Exception e){if(c!=null&&c.Test){try{WriteJson(Path.Combine(c.Qa,"failure.json"),new{operation=args[0],native_exception=e.ToString()});}catch(Exception){}}
   if(c!=null&&c.Test&&args.Length>0&&args[0]=="uninstall"){try{WriteJson(Path.Combine(c.Qa,"uninstall-result.json"),new{ok=false,exit_code=2,error=e.Message});}catch(Exception){}}
   // Any failure maps to exit code 2, with the message on standard error.
   Console.Error.WriteLine(e.Message);return 2;
  }
 }
}
