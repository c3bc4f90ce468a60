/*
 * Validates document-library input: trimmed file and folder names, descriptions, folder visibility
 * along parent chains, folder moves, and file types. Folder checks treat id 0 as the library root
 * and walk Parent links upward, so a folder is reachable only when its whole ancestor chain is.
 * Moves reuse the folder check for the source, the target and every descendant.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Allevik.Platform.Application;

public sealed record DocumentManagementCommand(string Action, int Id = 0, int Folder = 0, string Version="", string Name="", string Description="", int Target = 0, string UploadId="");
public static class DocumentManagementRules{
 public const int MaxFileBytes=20971520;
 /// <summary>
 /// Length is checked after trimming, and "." or ".." are refused alongside path and reserved
 /// characters.
 /// </summary>
 public static string Name(string? value){var s=value?.Trim()??""; if(s.Length<1||s.Length>255||s=="."||s==".."||s.IndexOfAny(['/','\\',':','*','?','"','<','>','|']) >= 0||s.Any(char.IsControl))throw new ArgumentException("Ad 1–255 karakter olmalı; dosya yolu veya geçersiz karakter içermemelidir."); return s;}
 /// <summary>
 /// Null is refused but an empty text passes, and the text is not trimmed.
 /// </summary>
 public static string Description(string? value){if(value==null||value.Length>4000)throw new ArgumentException("Açıklama en fazla 4.000 karakter olabilir."); return value;}
 /// <summary>
 /// Walks up through parents until root 0. For 5→3→0 it checks folders 5 and 3. An unknown id, a
 /// repeated id (cycle) or another user's private folder denies access.
 /// </summary>
 public static bool CanAccess(IEnumerable<ManagedFolder> folders,int id,int user){var map=folders.ToDictionary(f=>f.Id);var seen=new HashSet<int>(); while(id!=0){if(!seen.Add(id)||!map.TryGetValue(id,out var f)||(f.Private&&f.Owner!=user))return false;id=f.Parent;}return true;}
 public static void DemandFolder(IEnumerable<ManagedFolder> folders,int id,int user){if(id<0||!CanAccess(folders,id,user))throw new ArgumentException("Klasör bulunamadı veya kullanıcıya özel içeriğe erişilemiyor.");}
 /// <summary>
 /// Descendants are gathered by repeated passes until no pass adds a folder, so deep trees need
 /// several passes.
 /// </summary>
 public static void DemandMove(IReadOnlyList<ManagedFolder> folders,int id,int target,int user){DemandFolder(folders,id,user);DemandFolder(folders,target,user); if(id==0)throw new ArgumentException("Kütüphane kökü taşınamaz."); var set=new HashSet<int>{id};bool ch;do{ch=false;foreach(var f in folders)if(set.Contains(f.Parent)) ch|=set.Add(f.Id);}while(ch); if(set.Contains(target))throw new ArgumentException("Klasör kendisinin veya alt klasörünün içine taşınamaz.");foreach(var f in set)DemandFolder(folders,f,user);}
 public static string Mime(string name)=>Path.GetExtension(name).ToLowerInvariant() switch {".pdf"=>"application/pdf",".png"=>"image/png",".jpg"or".jpeg"=>"image/jpeg",".gif"=>"image/gif",".txt"=>"text/plain",".doc"=>"application/msword",".docx"=>"application/vnd.openxmlformats-officedocument.wordprocessingml.document",".xls"=>"application/vnd.ms-excel",".xlsx"=>"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",".zip"=>"application/zip",".rar"=>"application/vnd.rar",_=>"application/octet-stream"};
 /// <summary>
 /// A type is returned for preview only when a PDF, PNG, JPEG or GIF extension is matched by that
 /// format's leading bytes; otherwise null.
 /// </summary>
 public static string? PreviewMime(string name,byte[] bytes){var t=Mime(name);return t=="application/pdf"&&bytes.AsSpan().StartsWith("%PDF-"u8)||t=="image/png"&&bytes.AsSpan().StartsWith(new byte[]{137,80,78,71,13,10,26,10})||t=="image/jpeg"&&bytes.AsSpan().StartsWith(new byte[]{255,216,255})||t=="image/gif"&&(bytes.AsSpan().StartsWith("GIF89a"u8)||bytes.AsSpan().StartsWith("GIF87a"u8))?t:null;}
}
