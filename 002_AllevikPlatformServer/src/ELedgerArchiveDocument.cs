/*
 * Validates an uploaded zipped electronic-ledger package and renders its main XML as HTML. Read
 * parses the file name with ParseName, checks the company tax number and size limits, then checks
 * each zip entry's path, name and XML content against that parsed name before hashing the archive.
 * ValidateXml reads each XML as a stream and checks its root element, document type, tax
 * identifiers and covered period. Xml later reopens the stored zip to pull out the main entry, and
 * Render runs an XSLT template over it and adds page-layout styles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Xsl;

namespace Allevik.Platform.Server;

/// <summary>
/// Content keeps the original zip bytes, not the extracted XML. XmlName is the full path of the
/// main entry inside that zip, and Hash is the SHA-256 of Content.
/// </summary>
internal sealed record ELedgerArchiveDocument(ELedgerArchiveName Name, string FileName, string XmlName, string Hash, byte[] Content)
{
    /// <summary>
    /// MaxZip limits the compressed upload. MaxXml limits each entry's declared length and the
    /// character count of any XML read through Reader.
    /// </summary>
    internal const long MaxZip = 64L*1024*1024, MaxXml = 256L*1024*1024;
    private const string Edefter = "http://www.edefter.gov.tr", Cor = "http://www.xbrl.org/int/gl/cor/2006-10-25", Xbrli = "http://www.xbrl.org/2003/instance";
    /// <summary>
    /// Example: "GIB-1234567890-202401-YB-000001.zip" gives tax 1234567890, period 202401, kind YB,
    /// part 000001 and approved true. The period is checked by appending "01" and parsing it as a
    /// date, so month 13 fails. Names over 240 characters fail even when they match.
    /// </summary>
    internal static ELedgerArchiveName ParseName(string name, string extension = "zip")
    {var match = Regex.Match(name, $@"^(?<gib>GIB-)?(?<tax>[0-9]{{10,11}})-(?<period>[0-9]{{6}})-(?<kind>Y|K|DR|YB|KB)-(?<part>[0-9]{{6}}(?:-[0-9]{{4}})?)\.{extension}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);if(!match.Success || name.Length>240)throw new ArgumentException("Dosya adı desteklenen e-Defter biçiminde değil: "+name);var period=match.Groups["period"].Value;if(!DateOnly.TryParseExact(period+"01","yyyyMMdd",out _))throw new ArgumentException("Dosya dönem bilgisi geçersiz.");var kind=match.Groups["kind"].Value.ToUpperInvariant();var approved=match.Groups["gib"].Success;if(approved && kind is not("YB" or "KB"))throw new ArgumentException("GIB- öneki yalnız berat dosyalarında kullanılabilir.");return new(match.Groups["tax"].Value,period,match.Groups["part"].Value,kind,approved,Path.GetFileNameWithoutExtension(name).ToUpperInvariant());}
    /// <summary>
    /// DTDs are prohibited and no resolver is set, so external entities are never fetched. This one
    /// reader is used for ledger XML and for XSLT templates.
    /// </summary>
    internal static XmlReader Reader(Stream stream)=>XmlReader.Create(stream,new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxXml,IgnoreWhitespace=true});
    /// <summary>
    /// The tax check trims companyTax and is skipped when allowForeignCompany is true. The size
    /// check applies to the compressed bytes.
    /// </summary>
    internal static ELedgerArchiveDocument Read(string fileName,byte[] bytes,string companyTax,bool allowForeignCompany=false)
    {var name=ParseName(fileName);if(!allowForeignCompany && companyTax.Trim()!=name.TaxNumber)throw new ArgumentException("Dosyanın VKN/TCKN bilgisi seçili şirkete ait değil.");if(bytes.Length==0 || bytes.Length>MaxZip)throw new ArgumentException("ZIP dosyası boş veya 64 MiB sınırını aşıyor.");
 // Rejects zips with no entries, more than 32 entries, or a declared uncompressed total over 512
 // MiB.
 try
 {using var stream=new MemoryStream(bytes,false);using var zip=new ZipArchive(stream,ZipArchiveMode.Read);if(zip.Entries.Count is >32 or 0 || zip.Entries.Sum(e=>e.Length)>1024L*1024*512)throw new ArgumentException("ZIP açılmış içerik sınırını aşıyor.");
  // The main XML is the entry whose name equals the upload name with an xml extension, compared
  // without case. The names set rejects the same file name used in two folders.
  var entry=Path.ChangeExtension(fileName,"xml");ZipArchiveEntry? found=null;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Directory entries are skipped. Backslashes and empty, "." or ".." path segments are rejected.
  foreach(var item in zip.Entries.Where(e=>!e.FullName.EndsWith('/')))
  {if(item.FullName.Contains('\\') || item.FullName.Split('/').Any(p=>p is ".." or "." or "") || !names.Add(item.Name))throw new ArgumentException("ZIP içindeki dosya yolu veya tekrarlanan dosya adı geçersiz.");
   // XSLT entries are allowed but not read.
   if(item.Name.EndsWith(".xslt",StringComparison.OrdinalIgnoreCase))continue;
   if(!item.Name.EndsWith(".xml",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("ZIP içinde desteklenmeyen dosya var: "+item.Name);
   // Each XML must share the tax number, period, part and approval flag. An unapproved YB zip may
   // also carry Y XML, and a KB zip may carry K XML. For example, 1234567890-202401-YB-000001.zip
   // may hold 1234567890-202401-Y-000001.xml.
   var sibling=ParseName(item.Name,"xml");if(sibling.TaxNumber!=name.TaxNumber || sibling.Period!=name.Period || sibling.Part!=name.Part || sibling.Approved!=name.Approved || (sibling.Kind!=name.Kind && !(!name.Approved && ((name.Kind=="YB" && sibling.Kind=="Y") || (name.Kind=="KB" && sibling.Kind=="K")))))throw new ArgumentException("ZIP içeriği dosya adıyla aynı belge kümesine ait değil.");
   // Every XML is validated, not only the main one. Unique names mean at most one entry can match
   // the main name.
   if(item.Length>MaxXml)throw new ArgumentException("XML 256 MiB sınırını aşıyor.");using var content=item.Open();ValidateXml(content,sibling);if(item.Name.Equals(entry,StringComparison.OrdinalIgnoreCase))found=item;}
  // The hash is uppercase hex of the whole zip.
  if(found is null)throw new ArgumentException("ZIP içinde dosya adıyla eşleşen esas XML bulunamadı.");return new(name,fileName,found.FullName,Convert.ToHexString(SHA256.HashData(bytes)),bytes);}
 catch(InvalidDataException){throw new ArgumentException("ZIP dosyasının sıkıştırması geçersiz.");}catch(XmlException){throw new ArgumentException("XML geçersiz veya dış kaynak/DTD içeriyor.");}
}
 /// <summary>
 /// The root must be berat for YB and KB, defterraporu for DR, and defter otherwise.
 /// </summary>
 private static void ValidateXml(Stream stream,ELedgerArchiveName name){using var reader=Reader(stream);reader.MoveToContent();var root=name.Kind is "YB" or "KB"?"berat":name.Kind=="DR"?"defterraporu":"defter";if(reader.NamespaceURI!=Edefter || reader.LocalName!=root)throw new ArgumentException("XML kökü dosya türüyle eşleşmiyor.");
  // Only documentInfo and identifier subtrees are loaded into memory, so large ledgers are read as
  // a stream. A second documentInfo is rejected.
  XElement? info=null;var taxes=new List<string>();while(reader.Read())if(reader.NodeType==XmlNodeType.Element)
  {if(reader.NamespaceURI==Cor && reader.LocalName=="documentInfo"){using var subtree=reader.ReadSubtree();var item=XElement.Load(subtree);if(info is not null)throw new ArgumentException("XML birden fazla belge bilgisi içeriyor.");info=item;}
   else if(reader.NamespaceURI==Xbrli && reader.LocalName=="identifier"){using var subtree=reader.ReadSubtree();taxes.Add(XElement.Load(subtree).Value.Trim());}}
  // The entriesType must be journal for Y and YB, ledger for K and KB, and trialbalance for DR. A
  // missing documentInfo also fails here, and every identifier must equal the tax number.
  XNamespace ns=Cor;var kind=name.Kind is "Y" or "YB"?"journal":name.Kind is "K" or "KB"?"ledger":"trialbalance";if(info?.Element(ns+"entriesType")?.Value!=kind || taxes.Count==0 || taxes.Any(t=>t!=name.TaxNumber))throw new ArgumentException("XML belge türü veya VKN/TCKN dosya adıyla eşleşmiyor.");
  // Both dates must fall in the period month; for period 202401, 2024-01-01 and 2024-01-31 pass.
  foreach(var date in new[]{"periodCoveredStart","periodCoveredEnd"})if(!DateOnly.TryParseExact(info!.Element(ns+date)?.Value,"yyyy-MM-dd",out var value) || value.ToString("yyyyMM")!=name.Period)throw new ArgumentException("XML dönemi dosya adıyla eşleşmiyor.");}
    /// <summary>
    /// The stored zip is decompressed again on each call.
    /// </summary>
    internal byte[] Xml(){using var archive=new MemoryStream(Content,false);using var zip=new ZipArchive(archive,ZipArchiveMode.Read);using var output=zip.GetEntry(XmlName)!.Open();using var copy=new MemoryStream();output.CopyTo(copy);return copy.ToArray();}
    /// <summary>
    /// The template comes from the file Name.Template under templateRoot, with script and
    /// document() disabled. The styles go before every "&lt;/head&gt;", matched without case; if
    /// there is none, the output is left unchanged.
    /// </summary>
    internal string Render(string templateRoot){var transform=new XslCompiledTransform();using(var script=File.OpenRead(Path.Combine(templateRoot,Name.Template))){using var reader=Reader(script);transform.Load(reader,new(enableScript:false,enableDocumentFunction:false),null);}using var input=new MemoryStream(Xml(),false);using var xml=Reader(input);using var writer=new StringWriter();using(var output=XmlWriter.Create(writer,transform.OutputSettings))transform.Transform(xml,null,output);return writer.ToString().Replace("</head>", """
<style data-allevik-ledger-page>
@page { size: A4 portrait; margin: 8mm; }
html { background: #e6e9ed; }
body { box-sizing: border-box; width: 210mm !important; min-height: 297mm; margin: 12px auto !important; padding: 8mm; background: white; box-shadow: 0 1px 6px #0003; overflow-wrap: anywhere; }
table { max-width: 100%; } td, th { overflow-wrap: anywhere; }
table[cellpadding="5"] th, table[cellpadding="5"] td { padding: 3px; }
table[cellpadding="5"] th:first-child { width: 85px !important; white-space: nowrap; }
table[cellpadding="5"] td[style*="text-align:right"] { white-space: nowrap; }
table[cellpadding="5"]:has(tr > td:nth-child(6)) { table-layout: fixed; }
table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(1), table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(4) { width: 18%; }
table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(2), table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(5) { width: 2%; }
table[style*="font-size:12pt"] { font-size: 8pt !important; }
table[style*="font-size:12pt"] td { padding: 3px !important; }
table[style*="font-size:12pt"] tr:nth-child(n+3) > td:not(:nth-child(2)) { white-space: nowrap; }
body > div > div > div[style*="margin-bottom:50px"] { margin-bottom: 18px !important; }
img { max-width: 100%; }
@media print {
 html { background: white; }
 body { width: auto !important; min-height: 0; margin: 0 !important; padding: 0; box-shadow: none; }
 thead { display: table-header-group; } tr { break-inside: avoid; }
 div[style*="border-color:#aca899"] { font-size: 8pt; break-inside: avoid; overflow: visible !important; }
 div[style*="text-align:center"]:has(+ p + div[style*="border-color:#aca899"]), div[style*="text-align:center"]:has(+ div[style*="border-color:#aca899"]) { break-after: avoid; }
}
</style></head>
""", StringComparison.OrdinalIgnoreCase);
}
}
