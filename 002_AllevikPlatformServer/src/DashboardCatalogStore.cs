using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
/// <summary>
/// Holds one connection for one user; every command and write made while Atomic is running enlists
/// in its transaction through the transaction field.
/// </summary>
internal sealed class DashboardCatalogStore(SqlConnection connection, ErpIdentity user, int timeout)
{
  internal const string Allowed = "(@admin=1 OR EXISTS(SELECT 1 FROM dbo.DashboardYetkileri y WHERE y.DashboardId=d.ID AND y.KullaniciId=@user AND y.YetkisiVar=1))";
  SqlConnection connection = connection;
  ErpIdentity currentUser = user;
  int timeout = timeout;
  /// <summary>
  /// Builds a SQL expression, not a value: the uppercase 64-character hex SHA-256 of the current
  /// row's chosen columns as one JSON object. For example, a folder aliased d hashes d.[Id],
  /// d.[KlasorAdi] and the other four folder columns.
  /// </summary>
  internal static string VersionSql(bool folder,string alias="d"){
    var columns=(folder?"Id,KlasorAdi,ParentKlasorId,Silindi,SilenKullanici,SilmeZamani":"ID,Adi,Modul,Tur,Aciklama,KayitTarihi,DuzenlemeTarihi,KlasorId,YuklemeYolu,GenelDashboard,Silindi,SilenKullanici,SilmeZamani").Split(',').Select(field=>$"{alias}.[{field}]").ToList();
    // The Report blob is hashed on its own and added as contentHash, so a content change alters
    // the version without putting the blob into the JSON.
    if(!folder)columns.Add($"CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),{alias}.Report)),2) contentHash");
    // FOR JSON on a subquery with no FROM serializes just the outer row; INCLUDE_NULL_VALUES keeps
    // null columns as keys, so a value becoming null still changes the digest.
    return $"CONVERT(varchar(64),HASHBYTES('SHA2_256',(SELECT {string.Join(',',columns)} FOR JSON PATH,WITHOUT_ARRAY_WRAPPER,INCLUDE_NULL_VALUES)),2)";
  }
  /// <summary>
  /// Null outside Atomic; Command passes it to every SqlCommand so reads inside an action see and
  /// lock within the same transaction.
  /// </summary>
  SqlTransaction? transaction;
  SqlCommand Command(string sql){var command=new SqlCommand(sql,connection,transaction){CommandTimeout=timeout};command.Parameters.AddWithValue("@admin",currentUser.Admin);command.Parameters.AddWithValue("@user",currentUser.Id);return command;}
  /// <summary>
  /// Null parameter values are sent as DBNull. Each row becomes a case-insensitive dictionary keyed
  /// by column name, with database nulls stored as null; a repeated column name keeps its last
  /// value. The whole result is read into memory.
  /// </summary>
  async Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params (string Name,object? Value)[]parameters){using var q=Command(sql);foreach(var p in parameters)q.Parameters.AddWithValue(p.Name,p.Value??DBNull.Value);using var r=await q.ExecuteReaderAsync(ct);var result=new List<Dictionary<string,object?>>();while(await r.ReadAsync(ct)){var x=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<r.FieldCount;i++)x[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);result.Add(x);}return result;}
  static string S(Dictionary<string,object?> r,string key)=>Convert.ToString(r.GetValueOrDefault(key))??"";static int I(Dictionary<string,object?> r,string key)=>Convert.ToInt32(r.GetValueOrDefault(key)??0);static int? N(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)is null?null:I(r,key);
  /// <summary>
  /// Folders are all non-deleted folders, while dashboards are only non-deleted ones passing
  /// Allowed, with hasContent true when Report has bytes. Ordering by id keeps both lists stable,
  /// so the revision from DashboardCatalogEditing.Revision only moves when this data moves.
  /// </summary>
  async Task<(List<DashboardCatalogFolder>Folders,List<DashboardCatalogItem>Items,string Revision)> Snapshot(CancellationToken ct){var folders=(await Rows($"SELECT d.*,{VersionSql(true)} version FROM dbo.DasboardLayoutKlasorleri d WHERE ISNULL(d.Silindi,0)=0 ORDER BY d.Id",ct)).Select(r=>new DashboardCatalogFolder(I(r,"Id"),N(r,"ParentKlasorId"),S(r,"KlasorAdi"),S(r,"version"))).ToList();var rows=await Rows($"SELECT d.ID,d.KlasorId,d.Adi,d.Aciklama,d.DuzenlemeTarihi,CONVERT(bit,CASE WHEN DATALENGTH(d.Report)>0 THEN 1 ELSE 0 END) hasContent,{VersionSql(false)} version FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND {Allowed} ORDER BY d.ID",ct);var items=rows.Select(r=>new DashboardCatalogItem(I(r,"ID"),N(r,"KlasorId"),S(r,"Adi"),S(r,"Aciklama"),r.GetValueOrDefault("DuzenlemeTarihi")as DateTime?,r["hasContent"]is bool value&&value,S(r,"version"))).ToList();return(folders,items,DashboardCatalogEditing.Revision(new{folders,items}));}
  /// <summary>
  /// Builds the tree with DashboardCatalogRules.Tree, collects every node key recursively, and
  /// returns only items keyed "dashboard-&lt;id&gt;" and folders keyed "folder-&lt;id&gt;" that
  /// appear in it. The revision still covers the whole snapshot.
  /// </summary>
  internal async Task<object> List(string scope,CancellationToken ct,object? permissions=null){var snapshot=await Snapshot(ct);var tree=DashboardCatalogRules.Tree(snapshot.Folders,snapshot.Items,currentUser.Admin);var visible=new HashSet<string>();void mark(IReadOnlyList<DashboardCatalogNode>nodes){foreach(var n in nodes){visible.Add(n.Key);mark(n.Children);}}mark(tree);return new{scope,nodes=tree,items=snapshot.Items.Where(i=>visible.Contains("dashboard-"+i.Id)),folders=snapshot.Folders.Where(f=>visible.Contains("folder-"+f.Id)),revision=snapshot.Revision,replace=false,permissions,note="ERP dashboard kataloğu · Aktif kullanıcı ve şirket kapsamında görüntüleme, dizayn ve yönetim."};}
  /// <summary>
  /// Loads one non-deleted folder or dashboard with its version. The locked flag holds the row
  /// until commit when called inside Atomic. Dashboards also pass Allowed unless ownedNewSession is
  /// set. No row gives ErpAccessDeniedException, so missing and forbidden records look the same.
  /// </summary>
  internal async Task<Dictionary<string,object?>> Record(int id,bool folder,CancellationToken ct,bool locked=false,bool ownedNewSession=false){var table=folder?"DasboardLayoutKlasorleri":"DasboardLayout";var rows=await Rows($"SELECT d.*,{VersionSql(folder)} version FROM dbo.{table} d {(locked?"WITH(UPDLOCK,HOLDLOCK) ":"")}WHERE d.Id=@id AND ISNULL(d.Silindi,0)=0{(folder||ownedNewSession?"":$" AND {Allowed}")}",ct,("@id",id));return rows.SingleOrDefault()??throw new ErpAccessDeniedException();}
  /// <summary>
  /// hasContent is true only when Report is a non-empty byte array; the version lets a later save
  /// or edit check for concurrent changes.
  /// </summary>
  internal async Task<object> Detail(int id,string scope,CancellationToken ct){var row=await Record(id,false,ct);return new{scope,id,name=row["Adi"],description=row["Aciklama"],folderId=row["KlasorId"],createdAt=row["KayitTarihi"],updatedAt=row["DuzenlemeTarihi"],module=row["Modul"],type=row["Tur"],generalState=row["GenelDashboard"],hasContent=row["Report"]is byte[] xml&&xml.Length>0,version=row["version"],note="ERP dashboard kataloğu · Aktif kullanıcı ve şirket kapsamında görüntüleme, dizayn ve yönetim."};}
  /// <summary>
  /// Returns every user with a tv flag (ISNULL makes a null TvPanelKullanicisi read as 0) and the
  /// distinct non-empty shortcut group names, with no permission filter.
  /// </summary>
  internal async Task<object> Options(CancellationToken ct){var users=await Rows("SELECT ID id,KullaniciAdi name,ISNULL(TvPanelKullanicisi,0) tv FROM dbo.Kullanicilar ORDER BY KullaniciAdi,ID",ct);var groups=await Rows("SELECT DISTINCT GrupAdi name FROM dbo.Kisayollar WHERE GrupAdi IS NOT NULL AND GrupAdi<>'' ORDER BY GrupAdi",ct);return new{users,groups};}
  /// <summary>
  /// The tv flag picks TvPanel rows, otherwise dashboard shortcuts owned by the user or generic
  /// (-1). CROSS APPLY keeps a link only if it matches a visible non-deleted dashboard, taking the
  /// lowest ID when several match. The Replace puts the whole-row version digest right after the
  /// outer SELECT, because only the outer query begins with "SELECT p.Id id,".
  /// </summary>
  internal async Task<object> Links(bool tv,CancellationToken ct){var digest="CONVERT(varchar(64),HASHBYTES('SHA2_256',(SELECT p.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER,INCLUDE_NULL_VALUES)),2) version,";var sql=tv?"SELECT p.Id id,p.PanelAdi name,p.KullaniciId userId,p.KullaniciAdi userName,p.Ondeger isDefault,d.ID dashboardId,d.Adi dashboardName FROM dbo.TvPanel p CROSS APPLY(SELECT TOP(1) d.* FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND (d.YuklemeYolu=p.DosyaYolu OR d.Adi=p.DosyaYolu) AND (@admin=1 OR EXISTS(SELECT 1 FROM dbo.DashboardYetkileri y WHERE y.DashboardId=d.ID AND y.KullaniciId=@user AND y.YetkisiVar=1)) ORDER BY d.ID)d ORDER BY p.Id":"SELECT p.Id id,p.Name name,p.GrupAdi groupName,p.KullaniciId userId,p.BoyutTuru size,p.ArkaplanRengi background,p.YaziRengi foreground,d.ID dashboardId,d.Adi dashboardName FROM dbo.Kisayollar p CROSS APPLY(SELECT TOP(1) d.* FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND (d.YuklemeYolu=p.DosyaKonumu OR d.Adi=p.DosyaKonumu OR p.NameProgram=N'DashBoard '+d.Adi) AND (@admin=1 OR EXISTS(SELECT 1 FROM dbo.DashboardYetkileri y WHERE y.DashboardId=d.ID AND y.KullaniciId=@user AND y.YetkisiVar=1)) ORDER BY d.ID)d WHERE p.Dasboard=1 AND (p.KullaniciId=@user OR p.KullaniciId=-1 ) ORDER BY p.GrupAdi,p.Id";sql=sql.Replace("SELECT p.Id id,","SELECT "+digest+"p.Id id,");var rows=await Rows(sql,ct);return new{rows,userId=currentUser.Id};}
  /// <summary>
  /// Same revision as List, so a client can poll for catalog changes without loading the full
  /// catalog.
  /// </summary>
  internal async Task<string> WidgetRevision(CancellationToken ct) => (await Snapshot(ct)).Revision;
  /// <summary>
  /// Each shortcut is matched to a visible dashboard in three steps, all case-insensitive. First,
  /// DosyaKonumu equals YuklemeYolu or Adi. Next, file names without extension are compared, with
  /// backslashes turned into slashes ("Reports\Sales.xml" becomes "Sales"). Last, the text after
  /// the ten-character "DashBoard " prefix of NameProgram is tried. Unmatched shortcuts are
  /// dropped. canDelete lets admins delete only generic shortcuts and others only their own.
  /// Non-admins also get every visible dashboard no shortcut reached, in Turkish name order.
  /// </summary>
  internal async Task<object> Widget(CancellationToken ct){var dashboards=await Rows($"SELECT d.ID,d.Adi,d.YuklemeYolu FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND {Allowed} ORDER BY d.ID",ct);var rows=await Rows($"SELECT p.Id,p.Name,p.NameProgram,p.DosyaKonumu,p.KullaniciId,CONVERT(varchar(64),HASHBYTES('SHA2_256',(SELECT p.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER,INCLUDE_NULL_VALUES)),2) version FROM dbo.Kisayollar p WHERE p.Dasboard=1 AND (p.KullaniciId=@user OR p.KullaniciId=-1) ORDER BY p.Id",ct);var list=new List<object>();var seen=new HashSet<int>();static bool eq(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);static string clean(string value)=>Path.GetFileNameWithoutExtension(value.Replace('\\','/'));foreach(var r in rows){var path=S(r,"DosyaKonumu");var program=S(r,"NameProgram");var d=string.IsNullOrWhiteSpace(path)?null:dashboards.FirstOrDefault(d=>eq(S(d,"YuklemeYolu"),path)||eq(S(d,"Adi"),path));if(d is null&&!string.IsNullOrWhiteSpace(clean(path)))d=dashboards.FirstOrDefault(d=>eq(S(d,"Adi"),clean(path))||eq(clean(S(d,"YuklemeYolu")),clean(path)));if(d is null&&program.StartsWith("DashBoard ",StringComparison.OrdinalIgnoreCase)){var key=program[10..].Trim();if(key.Length>0)d=dashboards.FirstOrDefault(d=>eq(S(d,"YuklemeYolu"),key)||eq(S(d,"Adi"),key)||eq(clean(S(d,"YuklemeYolu")),clean(key)));}if(d is null)continue;var generic=I(r,"KullaniciId")==-1;seen.Add(I(d,"ID"));list.Add(new{name=S(r,"Name"),dashboard=I(d,"ID"),link=I(r,"Id"),version=S(r,"version"),generic,canDelete=currentUser.Admin?generic:I(r,"KullaniciId")==currentUser.Id});}if(!currentUser.Admin)foreach(var d in dashboards.OrderBy(d=>S(d,"Adi"),StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"),false)))if(!seen.Contains(I(d,"ID")))list.Add(new{name=string.IsNullOrWhiteSpace(S(d,"Adi"))?S(d,"YuklemeYolu"):S(d,"Adi"),dashboard=I(d,"ID")});return list;}
  /// <summary>
  /// A null id means the root and is accepted; otherwise Folder's visibility and lock checks apply.
  /// </summary>
  internal Task ValidateFolder(int? id,CancellationToken ct)=>Folder(id,ct);
  /// <summary>
  /// Runs the action in a serializable transaction and commits only when the action completes. An
  /// exception leaves it uncommitted, so disposal rolls it back. The finally clears the field so
  /// later calls run without a transaction.
  /// </summary>
  async Task<T> Atomic<T>(Func<Task<T>> action,CancellationToken ct)
  {await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{transaction=tx;var result=await action();await tx.CommitAsync(ct);return result;}finally{transaction=null;}}
  /// <summary>
  /// Checks values against the table schema read inside the transaction, with id 0 meaning insert.
  /// The key column is "ID" for DasboardLayout and "Id" for other tables. The returned int is used
  /// by callers as the new record's id.
  /// </summary>
  async Task<int> Write(string table,int id,Dictionary<string,object?>values,CancellationToken ct){SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,transaction,table,timeout,ct),values,id==0);return await SqlRecordWriter.Write(connection,transaction,table,table=="DasboardLayout"?"ID":"Id",id,values,timeout,ct);}
  /// <summary>
  /// Same parameter handling as Rows, for statements that return no rows.
  /// </summary>
  async Task Execute(string sql,CancellationToken ct,params (string name,object?value)[]parameters){using var q=Command(sql);foreach(var p in parameters)q.Parameters.AddWithValue(p.name,p.value??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
  /// <summary>
  /// An empty client version is always rejected; any other must equal the version just recomputed
  /// from the locked row.
  /// </summary>
  static void Version(Dictionary<string,object?>row,string version){if(string.IsNullOrEmpty(version)||S(row,"version")!=version)throw new CardRuleException("Dashboard kaydı başka bir işlemde değişti. Kataloğu yenileyin.");}
  /// <summary>
  /// A null id (root) passes. Otherwise the folder must appear as a non-dashboard node in a tree
  /// freshly built for this user, or access is denied. It is then re-read with locks so it cannot
  /// change before commit.
  /// </summary>
  async Task Folder(int? id,CancellationToken ct){if(id is null)return;var snap=await Snapshot(ct);bool found=false;void find(IReadOnlyList<DashboardCatalogNode>nodes){foreach(var n in nodes){if(!n.IsDashboard&&n.Id==id)found=true;find(n.Children);}}find(DashboardCatalogRules.Tree(snap.Folders,snap.Items,currentUser.Admin));if(!found)throw new ErpAccessDeniedException();await Record(id.Value,true,ct,true);}
  /// <summary>
  /// Rejects a non-deleted sibling with the same name under the same parent, ignoring the record
  /// being edited (0 for new ones). A null parent needs the IS NULL branch because = NULL never
  /// matches. The locked range makes a concurrent insert of that name wait.
  /// </summary>
  async Task Unique(string name,int? parent,int exclude,bool folder,CancellationToken ct){var table=folder?"DasboardLayoutKlasorleri":"DasboardLayout";var column=folder?"KlasorAdi":"Adi";var parentColumn=folder?"ParentKlasorId":"KlasorId";var rows=await Rows($"SELECT TOP(1) Id FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND Id<>@id AND {column}=@name AND ({parentColumn}=@parent OR {parentColumn} IS NULL AND @parent IS NULL)",ct,("@id",exclude),("@name",name),("@parent",parent));if(rows.Count>0)throw new CardRuleException("Aynı klasörde/seviyede bu isimde kayıt zaten var.");}
  /// <summary>
  /// Permissions of the copied dashboard are cloned first, one row per user because of GROUP BY, so
  /// the later existence check sees them and the creator's row is added only if not already copied.
  /// </summary>
  async Task GrantCreator(int id,int? copyFrom,CancellationToken ct){if(copyFrom.HasValue)await Execute("INSERT dbo.DashboardYetkileri(DashboardId,KullaniciId,YetkisiVar) SELECT @id,KullaniciId,1 FROM dbo.DashboardYetkileri WHERE DashboardId=@source AND YetkisiVar=1 GROUP BY KullaniciId",ct,("@id",id),("@source",copyFrom));await Execute("IF NOT EXISTS(SELECT 1 FROM dbo.DashboardYetkileri WITH(UPDLOCK,HOLDLOCK) WHERE DashboardId=@id AND KullaniciId=@user AND YetkisiVar=1) INSERT dbo.DashboardYetkileri(DashboardId,KullaniciId,YetkisiVar) VALUES(@id,@user,1)",ct,("@id",id));}
  /// <summary>
  /// Walks up the parent chain, prepending each name, and joins with backslashes; folder 7 "B"
  /// whose parent is 3 "A" gives "A\B", and null gives "". A repeated folder or more than 50 levels
  /// throws; a deleted folder in the chain gives access denied.
  /// </summary>
  async Task<string> FolderPath(int? id,CancellationToken ct){var parts=new List<string>();var seen=new HashSet<int>();while(id is not null){if(!seen.Add(id.Value)||seen.Count>50)throw new CardRuleException("Klasör yolu döngülü veya çok derin.");var row=await Record(id.Value,true,ct);parts.Insert(0,S(row,"KlasorAdi"));id=N(row,"ParentKlasorId");}return string.Join('\\',parts);}
  /// <summary>
  /// Breadth-first walk from root over the given folders, mapping each descendant to its depth with
  /// root at 1; root 5, child 8 and grandchild 9 give {5:1, 8:2, 9:3}. Reaching a folder twice
  /// means a cycle and throws.
  /// </summary>
  static Dictionary<int,int> FolderSubtree(IEnumerable<DashboardCatalogFolder>folders,int root){var children=folders.Where(folder=>folder.ParentId.HasValue).ToLookup(folder=>folder.ParentId!.Value);var levels=new Dictionary<int,int>{[root]=1};var queue=new Queue<int>();queue.Enqueue(root);while(queue.TryDequeue(out var parent))foreach(var folder in children[parent])if(!levels.TryAdd(folder.Id,levels[parent]+1))throw new CardRuleException("Dashboard klasör yolu döngülü.");else queue.Enqueue(folder.Id);return levels;}
  /// <summary>
  /// Stops a folder move or delete from carrying dashboards the user cannot see; only dashboards
  /// directly in this folder are checked, so callers loop over the subtree.
  /// </summary>
  async Task RequireVisibleFolderContents(int folder,CancellationToken ct)
  {
    var reachable=await Rows(
      $"SELECT TOP(1) d.ID FROM dbo.DasboardLayout d WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(d.Silindi,0)=0 AND d.KlasorId=@folder AND NOT {Allowed}",
      ct,("@folder",folder));
    // A single hidden dashboard denies the whole operation, and the locked scan keeps one from
    // being added before commit.
    if(reachable.Count>0)throw new ErpAccessDeniedException();
  }
  /// <summary>
  /// Validates the folder and name, then inserts with equal created and edited times and returns
  /// the new id. Write needs the transaction, so this runs only inside Change.
  /// </summary>
  async Task<int> Import(string name,int? folder,byte[]bytes,string path,CancellationToken ct){await Folder(folder,ct);await Unique(name,folder,0,false,ct);var now=DateTime.Now;return await Write("DasboardLayout",0,new(){["Adi"]=name,["KlasorId"]=folder,["KayitTarihi"]=now,["DuzenlemeTarihi"]=now,["YuklemeYolu"]=path,["GenelDashboard"]=true,["Silindi"]=false,["Report"]=bytes},ct);}
  /// <summary>
  /// Every action and all its checks run in one serializable transaction, so any failure leaves the
  /// catalog unchanged.
  /// </summary>
  internal Task<object> Change(DashboardCatalogChange input,CancellationToken ct)=>Atomic(async()=>{
    // The revision is recomputed from current data, so any visible catalog change since the client
    // loaded it rejects the command, even for shortcut and TV actions.
    DashboardCatalogEditing.Validate(input);var snap=await Snapshot(ct);if(snap.Revision!=input.Revision)throw new CardRuleException("Dashboard kataloğu değişti. Kataloğu yenileyip tekrar deneyin.");
    // Actions on an existing record lock it and check its version; folders must also be visible in
    // the tree and only allow rename, move and delete. id starts as the input id and is replaced
    // by a new id when something is created.
    Dictionary<string,object?>? row=null;if(input.Action is "rename" or "move" or "copy" or "delete" or "shortcut" or "tv"){if(input.Folder)await Folder(input.Id,ct);row=await Record(input.Id,input.Folder,ct,true);Version(row,input.Version);if(input.Folder&&input.Action is not ("rename" or "move" or "delete"))throw new ArgumentException("Bu komut için dashboard seçin.");}var id=input.Id;var name=input.Name is null?"":DashboardCatalogEditing.Name(input.Name);
    // Creates a folder under input.FolderId after checking that parent and the name among its
    // siblings.
    if(input.Action=="folder"){await Folder(input.FolderId,ct);await Unique(name,input.FolderId,0,true,ct);id=await Write("DasboardLayoutKlasorleri",0,new(){["KlasorAdi"]=name,["ParentKlasorId"]=input.FolderId,["Silindi"]=false},ct);}
    // Uniqueness is checked in the record's current parent. A dashboard with content gets
    // YuklemeYolu name+".xml", otherwise it keeps its old path. Shortcuts and TV panels pointing
    // at the old path or name are repointed, and "DashBoard <old name>" in NameProgram becomes the
    // new name; renaming "Sales" with content gives "Sales2.xml" and "DashBoard Sales2". The
    // @oldPath<>N'' guard keeps links with empty paths from all matching.
    if(input.Action=="rename"){var container=N(row!,input.Folder?"ParentKlasorId":"KlasorId");await Unique(name,container,id,input.Folder,ct);if(input.Folder)await Write("DasboardLayoutKlasorleri",id,new(){["KlasorAdi"]=name},ct);else{var oldName=S(row!,"Adi");var oldPath=S(row!,"YuklemeYolu");var path=(row!["Report"]is byte[]xml&&xml.Length>0?name+".xml":oldPath);await Write("DasboardLayout",id,new(){["Adi"]=name,["YuklemeYolu"]=path,["DuzenlemeTarihi"]=DateTime.Now},ct);await Execute("UPDATE dbo.Kisayollar SET DosyaKonumu=CASE WHEN (DosyaKonumu=@oldPath AND @oldPath<>N'') OR DosyaKonumu=@oldName THEN @path ELSE DosyaKonumu END,NameProgram=CASE WHEN NameProgram=N'DashBoard '+@oldName THEN N'DashBoard '+@name ELSE NameProgram END WHERE Dasboard=1 AND ((DosyaKonumu=@oldPath AND @oldPath<>N'') OR DosyaKonumu=@oldName OR NameProgram=N'DashBoard '+@oldName); UPDATE dbo.TvPanel SET DosyaYolu=@path WHERE (DosyaYolu=@oldPath AND @oldPath<>N'') OR DosyaYolu=@oldName",ct,("@oldName",oldName),("@oldPath",oldPath),("@path",path),("@name",name));}
    }
    // Walks up from the target through the snapshot folders; meeting the moved folder or a repeat
    // means it would go under itself, and a target missing from the snapshot is denied. Moving
    // folder 4 into 9, whose parent is 4, fails on the second step.
    if(input.Action=="move"){await Folder(input.FolderId,ct);if(input.Folder){var all=snap.Folders.ToDictionary(g=>g.Id);var ancestors=new HashSet<int>();for(int? current=input.FolderId;current.HasValue;current=all[current.Value].ParentId){if(current==id||!ancestors.Add(current.Value))throw new CardRuleException("Bir klasör kendi altına taşınamaz.");if(!all.TryGetValue(current.Value,out var parent))throw new ErpAccessDeniedException();}
      // Collected ancestors plus the subtree's deepest level must not exceed 50; a target with 3
      // ancestors and a subtree two levels deep gives 5. Every folder in the subtree must hold
      // only visible dashboards before the parent changes.
      var subtree=FolderSubtree(snap.Folders,id);if(ancestors.Count+subtree.Values.Max()>50)throw new CardRuleException("Dashboard klasör yolu 50 düzeyi aşamaz.");foreach(var affectedFolder in subtree.Keys)await RequireVisibleFolderContents(affectedFolder,ct);await Unique(S(row!,"KlasorAdi"),input.FolderId,id,true,ct);await Write("DasboardLayoutKlasorleri",id,new(){["ParentKlasorId"]=input.FolderId},ct);}
      else{await Unique(S(row!,"Adi"),input.FolderId,id,false,ct);await Write("DasboardLayout",id,new(){["KlasorId"]=input.FolderId,["DuzenlemeTarihi"]=DateTime.Now},ct);}}
    // Needs non-empty content. The name starts as "<Adi> (Kopya)" and becomes "(Kopya) 2",
    // "(Kopya) 3" and so on while a non-deleted dashboard in the same folder has it; the loop has
    // an empty body because the condition queries and the step renames.
    if(input.Action=="copy"){var bytes=row!["Report"]is byte[]old&&old.Length>0?old:throw new CardRuleException("Dashboard içeriği bulunamadı.");var parent=N(row!,"KlasorId");name=S(row!,"Adi")+" (Kopya)";for(int count=2;(await Rows("SELECT ID FROM dbo.DasboardLayout WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND Adi=@name AND (KlasorId=@parent OR KlasorId IS NULL AND @parent IS NULL)",ct,("@name",name),("@parent",parent))).Count>0;name=$"{S(row!,"Adi")} (Kopya) {count++}"){}
      // The file name gets ".xml" unless it already ends so and sits in the source path's
      // directory. Module, type, description and GenelDashboard are copied, then the source's
      // permissions and the creator's are granted.
      var dir=Path.GetDirectoryName(S(row!,"YuklemeYolu"));var file=name.EndsWith(".xml",StringComparison.OrdinalIgnoreCase)?name:name+".xml";id=await Write("DasboardLayout",0,new(){["Adi"]=name,["Modul"]=row!["Modul"],["Tur"]=row["Tur"],["Aciklama"]=row["Aciklama"],["Report"]=bytes,["KlasorId"]=parent,["GenelDashboard"]=row["GenelDashboard"],["Silindi"]=false,["KayitTarihi"]=DateTime.Now,["DuzenlemeTarihi"]=DateTime.Now,["YuklemeYolu"]=string.IsNullOrEmpty(dir)?file:Path.Combine(dir,file)},ct);await GrantCreator(id,input.Id,ct);}
    // Deletion is soft, stamping Silindi, the user label and time. For a folder, each subtree
    // folder in breadth-first order is checked, then its snapshot dashboards and the folder itself
    // are marked. A later check failing rolls back earlier marks.
    if(input.Action=="delete"){var values=new Dictionary<string,object?>{["Silindi"]=true,["SilenKullanici"]=WebAppAudit.UserLabel(currentUser.DisplayName),["SilmeZamani"]=DateTime.Now};if(!input.Folder)await Write("DasboardLayout",id,values,ct);else foreach(var folder in FolderSubtree(snap.Folders,id).Keys){await RequireVisibleFolderContents(folder,ct);foreach(var item in snap.Items.Where(x=>x.FolderId==folder))await Write("DasboardLayout",item.Id,values,ct);await Write("DasboardLayoutKlasorleri",folder,values,ct);}}
    // An imported dashboard's YuklemeYolu is the folder path plus its name, or the bare name at
    // root. import-tree returns ImportTree's own result and skips the rest.
    if(input.Action=="import"){var folderPath=await FolderPath(input.FolderId,ct);id=await Import(name,input.FolderId,DashboardCatalogEditing.Xml(input.Xml),string.IsNullOrEmpty(folderPath)?name:folderPath+"\\"+name,ct);}if(input.Action=="import-tree")return await ImportTree(input,ct);
    // Target -1 means all users and skips the lookup; otherwise the user must exist, and for TV
    // its TvPanelKullanicisi must read as true.
    if(input.Action is "shortcut" or "tv"){var target=input.Action=="tv"?input.Tv!.UserId:input.Shortcut!.UserId;var users=target==-1?[]:await Rows("SELECT KullaniciAdi,ISNULL(TvPanelKullanicisi,0) tv FROM dbo.Kullanicilar WHERE ID=@target",ct,("@target",target));if(target!=-1&&(users.Count!=1||(input.Action=="tv"&&users[0]["tv"]is not true)))throw new ArgumentException("Geçerli bir kullanıcı seçin; TV için TV panel kullanıcısı gerekir.");
      // TV panels and shortcuts point at the dashboard's YuklemeYolu, and shortcuts also get
      // NameProgram "DashBoard <Adi>", the forms Links and Widget resolve. A bad base64 image
      // makes Convert.FromBase64String throw.
      if(input.Action=="tv")id=await Write("TvPanel",0,new(){["DosyaYolu"]=row!["YuklemeYolu"],["KullaniciId"]=target,["KullaniciAdi"]=target==-1?"Tüm Kullanıcı":users[0]["KullaniciAdi"],["Ondeger"]=input.Tv!.Default,["PanelAdi"]=input.Tv.Name},ct);
      else{var shortcut=input.Shortcut!;id=await Write("Kisayollar",0,new(){["GrupAdi"]=shortcut.Group,["Image"]=shortcut.Image is null?null:Convert.FromBase64String(shortcut.Image),["ArkaplanRengi"]=shortcut.Background,["YaziRengi"]=shortcut.Foreground,["BoyutTuru"]=shortcut.Size,["ModuleNo"]="DashBoard",["Name"]=shortcut.Name,["NameProgram"]="DashBoard "+S(row!,"Adi"),["Excel"]=false,["Dasboard"]=true,["DosyaKonumu"]=row!["YuklemeYolu"],["KullaniciId"]=target},ct);}}
    // The link's version hashes the whole row, the same as in Links. Admins may delete only
    // generic shortcuts (user -1), and other users only their own. The link must also resolve to a
    // dashboard the user may see; a shortcut resolves by the same rules as in Widget.
    if(input.Action is "tv-delete" or "shortcut-delete"){bool tv=input.Action=="tv-delete";var table=tv?"TvPanel":"Kisayollar";var existing=await Rows($"SELECT p.*,CONVERT(varchar(64),HASHBYTES('SHA2_256',(SELECT p.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER,INCLUDE_NULL_VALUES)),2) version FROM dbo.{table} p WITH(UPDLOCK,HOLDLOCK) WHERE p.Id=@id{(tv?"":" AND p.Dasboard=1 AND (p.KullaniciId=@user OR p.KullaniciId=-1 )")}",ct,("@id",id));var link=existing.SingleOrDefault()??throw new ErpAccessDeniedException();Version(link,input.Version);if(!tv&&(currentUser.Admin?I(link,"KullaniciId")!=-1:I(link,"KullaniciId")!=currentUser.Id))throw new ErpAccessDeniedException();var path=S(link,tv?"DosyaYolu":"DosyaKonumu");var allowed=await Rows($"SELECT TOP(1) d.ID FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND (d.YuklemeYolu=@path OR d.Adi=@path) AND {Allowed}",ct,("@path",path));if(allowed.Count!=1&&!tv){static bool eq(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);static string clean(string value)=>Path.GetFileNameWithoutExtension(value.Replace('\\','/'));var program=S(link,"NameProgram");var key=program.StartsWith("DashBoard ",StringComparison.OrdinalIgnoreCase)?program[10..].Trim():"";allowed=(await Rows($"SELECT d.ID,d.Adi,d.YuklemeYolu FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND {Allowed}",ct)).Where(d=>!string.IsNullOrWhiteSpace(clean(path))&&(eq(S(d,"Adi"),clean(path))||eq(clean(S(d,"YuklemeYolu")),clean(path)))||key.Length>0&&(eq(S(d,"YuklemeYolu"),key)||eq(S(d,"Adi"),key)||eq(clean(S(d,"YuklemeYolu")),clean(key)))).Take(1).ToList();}if(allowed.Count!=1)throw new ErpAccessDeniedException();await Execute($"DELETE FROM dbo.{table} WHERE Id=@id",ct,("@id",id));}
    // id is the created record for create actions and the input id otherwise.
    return new{id,ok=true};
  },ct);
  /// <summary>
  /// Files go in Turkish-culture path order. Every backslash segment but the last is an existing
  /// folder under the current parent or a new one, and more than one match aborts. The last segment
  /// is the dashboard name, skipped if taken in that folder. "A\B\Sales" at root finds or creates A
  /// and B, then inserts Sales with YuklemeYolu "A\B\Sales". Counts and new ids are returned.
  /// </summary>
  async Task<object> ImportTree(DashboardCatalogChange input,CancellationToken ct){await Folder(input.FolderId,ct);var folders=0;var imported=0;var skipped=0;var ids=new List<int>();foreach(var file in input.Files.OrderBy(f=>f.Path,StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"),false))){var path=DashboardCatalogEditing.RelativePath(file.Path);var parts=path.Split('\\');int? parent=input.FolderId;foreach(var part in parts.SkipLast(1)){var existing=await Rows("SELECT Id FROM dbo.DasboardLayoutKlasorleri WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND KlasorAdi=@name AND (ParentKlasorId=@parent OR ParentKlasorId IS NULL AND @parent IS NULL)",ct,("@name",part),("@parent",parent));if(existing.Count>1)throw new CardRuleException("Klasör adı belirsiz; aktarım durduruldu.");if(existing.Count==0){parent=await Write("DasboardLayoutKlasorleri",0,new(){["KlasorAdi"]=part,["ParentKlasorId"]=parent,["Silindi"]=false},ct);folders++;}else parent=I(existing[0],"Id");}var name=parts[^1];var rows=await Rows("SELECT ID FROM dbo.DasboardLayout WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND Adi=@name AND (KlasorId=@parent OR KlasorId IS NULL AND @parent IS NULL)",ct,("@name",name),("@parent",parent));if(rows.Count>0){skipped++;continue;}var folderPath=await FolderPath(input.FolderId,ct);var fullPath=string.IsNullOrEmpty(folderPath)
 ?path:folderPath+"\\"+path;ids.Add(await Write("DasboardLayout",0,new(){["Adi"]=name,["KlasorId"]=parent,["Report"]=DashboardCatalogEditing.Xml(file.Xml),["YuklemeYolu"]=fullPath,["KayitTarihi"]=DateTime.Now,["DuzenlemeTarihi"]=DateTime.Now,["GenelDashboard"]=true,["Silindi"]=false},ct));imported++;}return new{ok=true,folders,imported,skipped,ids};}
  /// <summary>
  /// Id 0 inserts into a checked folder with YuklemeYolu name+".xml"; otherwise the locked record's
  /// version is checked and only Report and the edit time change. The final read skips Allowed for
  /// a new row, since no permission row is written here and a non-admin would otherwise be denied.
  /// It returns the new version for the next save.
  /// </summary>
  internal Task<object> SaveLayout(int id,int? folder,string name,string version,byte[]xml,CancellationToken ct,bool ownedNewSession=false)=>Atomic<object>(async()=>{var added=id==0;if(added){await Folder(folder,ct);id=await Write("DasboardLayout",0,new(){["Adi"]=DashboardCatalogEditing.Name(name),["KlasorId"]=folder,["KayitTarihi"]=DateTime.Now,["DuzenlemeTarihi"]=DateTime.Now,["YuklemeYolu"]=name+".xml",["GenelDashboard"]=true,["Silindi"]=false,["Report"]=xml},ct);}else{var old=await Record(id,false,ct,true,ownedNewSession);Version(old,version);await Write("DasboardLayout",id,new(){["Report"]=xml,["DuzenlemeTarihi"]=DateTime.Now},ct);}var row=await Record(id,false,ct,false,added||ownedNewSession);return new{id,version=S(row,"version"),ok=true};},ct);
}
