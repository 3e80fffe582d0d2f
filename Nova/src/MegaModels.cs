/*
 * Parses and validates public MEGA folder links in both the "#F!" fragment form and the "/folder/"
 * path form, and defines records for nodes, saved files and folder listings. Parse accepts only
 * links that Recognizes allows and pulls out the share handle, key and an optional selected
 * subfolder or file. MegaFile.Validate reuses the same HandleOK check for saved entries.
 * MegaListing.Files filters the flat node list by following parent ids.
 */
using System.Text.RegularExpressions;
#nullable enable
namespace Nova;
public sealed record MegaFolderLink(string Handle, string Key, string? Selected = null, bool IsFile = false)
{
 public string Canonical => $"https://mega.nz/folder/{Handle}#{Key}";
 public static bool HandleOK(string h)=>Regex.IsMatch(h,"^[A-Za-z0-9_-]{8}$");
 public static bool IsMega(string s){if(Uri.TryCreate(s,UriKind.Absolute,out var u)){var host=u.Host.ToLowerInvariant();return new[]{"mega.nz","www.mega.nz","mega.co.nz","www.mega.co.nz"}.Contains(host);}return false;}
 public static bool Recognizes(string s)=>IsMega(s)&&Uri.TryCreate(s,UriKind.Absolute,out var u)&&(u.AbsolutePath.StartsWith("/folder/")||u.Fragment.StartsWith("#F!"));
 public static MegaFolderLink Parse(string s)
 {
  if(!Recognizes(s))throw new Exception("Paste a complete public MEGA folder link.");
  var u=new Uri(s); string handle,key;string? selected=null;bool isFile=false;
  var frag=Uri.UnescapeDataString(u.Fragment.TrimStart('#'));
  // In the "F!" form the fragment is F!handle!key with an optional third "!" part, which becomes
  // the selected id.
  if(frag.StartsWith("F!"))
  {var p=frag.Split('!');if(p.Length is not 3 and not 4)throw new Exception("Invalid folder link.");handle=p[1];key=p[2];if(p.Length==4)selected=p[3];}
  else
  {var folderParts=u.AbsolutePath.Split('/',StringSplitOptions.RemoveEmptyEntries);var keyParts=frag.Split('/');
   // Accepts "#key" alone or "#key/folder/id" or "#key/file/id"; for example,
   // "/folder/AbCdEfGh#key/file/XyZ12345" sets selected to XyZ12345 and isFile to true.
   if(folderParts.Length!=2||(keyParts.Length!=1&&(keyParts.Length!=3||(keyParts[1]!="folder"&&keyParts[1]!="file"))))throw new Exception("Invalid subfolder link.");
   handle=folderParts[1];key=keyParts[0];if(keyParts.Length==3){selected=keyParts[2];isFile=keyParts[1]=="file";}}
  // Every handle must be 8 URL-safe characters, and the key must be 22 characters that decode to
  // 16 bytes.
  if(!HandleOK(handle)||(selected!=null&&!HandleOK(selected))||key.Length!=22||MegaCrypto.Decode(key).Length!=16)throw new Exception("The folder identifier or decryption key is invalid.");
  return new MegaFolderLink(handle,key,selected,isFile);
 }
}
public sealed record MegaNode(string Id,string? Parent,string Name,bool IsFolder,long Size,string? Key)
{public bool IsVideo=>Array.Exists(new[]{".mp4",".mkv",".mov",".m4v",".webm",".avi",".wmv",".flv",".mpg",".mpeg",".3gp",".3g2",".mts",".m2ts",".ts",".vob",".ogv",".mxf",".m2v",".f4v"},x=>x==Path.GetExtension(Name).ToLowerInvariant());}
public sealed record MegaFile(string ShareHandle,string NodeHandle,string FileKey,string Name,long Size)
{
 public string Identity=>$"{ShareHandle}:{NodeHandle}";
 /// <summary>
 /// A file key must decode to 32 bytes, unlike the 16-byte folder key.
 /// </summary>
 public void Validate(){if(!MegaFolderLink.HandleOK(ShareHandle)||!MegaFolderLink.HandleOK(NodeHandle)||MegaCrypto.Decode(FileKey).Length!=32||Size<0)throw new Exception("Invalid saved MEGA file. Fetch the folder again.");}
}
public sealed record MegaListing(string SourceUrl,string ShareHandle,string RootId,string? InitialFolderId,string? InitialFileId,List<MegaNode> Nodes,int Skipped)
{
 public IEnumerable<MegaNode> Files(string folder,bool recursive,bool videos,string query)
 {
  // Parentless nodes are grouped under "", so passing "" as the folder lists top-level nodes. The
  // seen set stops a parent cycle from looping forever.
  var children=Nodes.ToLookup(n=>n.Parent??"");var seen=new HashSet<string>();var stack=new Stack<string>();stack.Push(folder);
  // When recursive is false, subfolders are skipped and only direct children are yielded. An empty
  // query matches every name.
  while(stack.TryPop(out var id)){if(!seen.Add(id))continue;foreach(var n in children[id]){if(n.IsFolder){if(recursive)stack.Push(n.Id);}else if(!videos||n.IsVideo)if(query.Length==0||n.Name.Contains(query,StringComparison.OrdinalIgnoreCase))yield return n;}}
 }
}
