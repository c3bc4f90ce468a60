/*
 * Reads and writes the customer card's sub-lists on one connection and transaction supplied by the
 * caller, who owns the commit or rollback. Read lists deposit, installment, open payment or open
 * debt rows, filtered by the user's department access and, unless allowed, by hidden documents,
 * and stamps each row with a version fingerprint. Write re-reads a row through Read and compares
 * the client's version before it updates a note or deletes a deposit. It adds deposits, while
 * RecordPayment applies a cash payment to an installment and CreateB2b creates a B2B user. Inserts
 * and updates go through Save, which validates the values against the table's schema first.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class CustomerMenuStore
{
    private readonly Microsoft.Data.SqlClient.SqlConnection connection;
    private readonly Microsoft.Data.SqlClient.SqlTransaction tx;
    private readonly string company;
    private readonly int timeout;
    private readonly CustomerAccess access;
    /// <summary>
    /// When false, Read drops rows that belong to hidden documents.
    /// </summary>
    private readonly bool canHidden;
    /// <summary>
    /// Set only by the deposit-delete path of Write and left null otherwise, for the caller to log.
    /// </summary>
    internal string? AuditDetails { get; private set; }
    public CustomerMenuStore(Microsoft.Data.SqlClient.SqlConnection connection, Microsoft.Data.SqlClient.SqlTransaction tx, string company, int timeout, CustomerAccess access, bool canHidden = false) =>
        (this.connection, this.tx, this.company, this.timeout, this.access, this.canHidden) = (connection, tx, company, timeout, access, canHidden);
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, tx, sql, timeout, ct, args.Concat([("@company", company)]).ToArray());
    /// <summary>
    /// HOLDLOCK keeps the read customer row locked until the caller's transaction ends; a customer
    /// missing from this company is reported as access denied rather than not found.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Customer(int id, CancellationToken ct) => (await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    internal async Task<List<Dictionary<string, object?>>> Warehouses(CancellationToken ct) => await Rows("SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct);
    /// <summary>
    /// The mode picks the query: "deposits" reads BelgeDetayDepozito, "debts" reads open debit
    /// movements, "installments" reads installment payment rows, and any other value reads unclosed
    /// payment rows that come from debit movements.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Read(int customer, string mode, CancellationToken ct)
    {
        using var q = new Microsoft.Data.SqlClient.SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@customer", customer);
        var deposits = mode == "deposits";
        // The department scope from SqlAccessScope targets alias D for deposits and H otherwise.
        // It also requires the row's department to still exist in Bolumler.
        var department = SqlAccessScope.Department(q, access, deposits ? "D" : "H") + $" AND EXISTS(SELECT 1 FROM dbo.Bolumler B WHERE B.SirketKodu={(deposits ? "D" : "H")}.SirketKodu AND B.BolumKodu={(deposits ? "D" : "H")}.BolumKodu)";
        // Deposits are hidden through their linked document's GizliBelge flag; the other modes use
        // the movement's own flag, where null counts as not hidden.
        if (!canHidden) department += deposits ? " AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler B WHERE B.BelgeId=D.BelgeId AND B.SirketKodu=D.SirketKodu AND B.GizliBelge=1)" : " AND COALESCE(H.GizliBelge,0)=0";
        // Giren and Cikan split Miktar by direction: a row with GirisCikisKodu 1 and Miktar 4
        // shows Giren 4 and Cikan 0. KalanTutar is the amount minus the closed amount.
        q.CommandText = deposits
            ? "SELECT D.Id id,D.*,M.Kodu MKodu,M.Adi MAdi,COALESCE(M.Brm1,N'') MBrm1,C.Kodu CKodu,C.Adi CAdi,\r\n CASE WHEN D.GirisCikisKodu=1 THEN D.Miktar ELSE 0 END Giren,\r\n CASE WHEN D.GirisCikisKodu=-1 THEN D.Miktar ELSE 0 END Cikan,\r\n CASE D.Turu WHEN 1 THEN N'Giriş' WHEN 2 THEN N'Çıkış' ELSE N'' END TuruSozel\r\nFROM dbo.BelgeDetayDepozito D\r\nLEFT JOIN dbo.Malzemeler M ON M.MalzemeId=D.MalzemeId AND M.SirketKodu=D.SirketKodu\r\nJOIN dbo.Cariler C ON C.CariId=D.CariId AND C.SirketKodu=D.SirketKodu\r\nWHERE D.SirketKodu=@company AND D.CariId=@customer AND " + department + " ORDER BY D.Tarih,D.Id"
            : $"SELECT O.Id id,O.*,H.No,H.Tarih,H.BolumKodu,H.Borc,H.Alacak,H.DovizKuru,H.Aciklama,H.BelgeNo,H.AmbarId,H.PlasiyerId,\r\n H.HareketModul,H.HareketBelgeId,H.Turu,H.KayitTarihi,H.GizliBelge,\r\n O.Tutar-O.KapananTutar KalanTutar,O.DovizTutari-O.KapananDovizTutar KalanDovizTutar,\r\n D.MerkezBankasıKodu DovizTuruYazi,P.Kodu PKodu,P.Adi PAdi\r\nFROM dbo.OdemeHareketleri O JOIN dbo.CariHareketleri H ON H.ID=O.CariHareketId AND H.SirketKodu=O.SirketKodu AND H.CariId=O.CariId\r\nLEFT JOIN dbo.Dovizturleri D ON D.DovizTuru=H.DovizTuru LEFT JOIN dbo.Plasiyer P ON P.PlasiyerId=H.PlasiyerId\r\nWHERE O.SirketKodu=@company AND O.CariId=@customer AND {department}\r\n AND {(mode == "installments" ? "O.Taksit=1" : "H.Borc>0 AND O.Tutar>COALESCE(O.KapananTutar,0)")}\r\nORDER BY {(mode == "installments" ? "H.Tarih" : "O.Vade")},O.Id";
        // Replaces the text built above but keeps its parameters and department condition, which
        // was built on alias H because the mode is not "deposits".
        if (mode == "debts") q.CommandText = "SELECT H.ID id,H.ID CariHareketId,H.No,H.Tarih,H.Vade,H.BolumKodu,H.Borc,H.Alacak,H.DovizKuru,H.Aciklama,H.BelgeNo,H.HareketModul,H.HareketBelgeId,H.Turu,H.KayitTarihi,\r\n H.Tutar,H.Tutar-H.AcikTutar KapananTutar,H.AcikTutar KalanTutar,H.DovizTutar DovizTutari,\r\n D.MerkezBankasıKodu DovizTuruYazi,P.Kodu PKodu,P.Adi PAdi\r\nFROM dbo.CariHareketleri H LEFT JOIN dbo.Dovizturleri D ON D.DovizTuru=H.DovizTuru LEFT JOIN dbo.Plasiyer P ON P.PlasiyerId=H.PlasiyerId\r\nWHERE H.SirketKodu=@company AND H.CariId=@customer AND H.Borc>0 AND H.AcikTutar>0 AND " + department + " ORDER BY H.Vade,H.ID";
        var rows = new List<Dictionary<string, object?>>();
        using var reader = await q.ExecuteReaderAsync(ct);
        // Keys are case-insensitive and database nulls become null. The version is computed before
        // the "version" key is added, so it does not cover itself.
        while (await reader.ReadAsync(ct)) { var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase); for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); row["version"] = Fingerprint(row); rows.Add(row); }
        return rows;
    }
    /// <summary>
    /// Dates use the round-trip "O" format and other values use the invariant culture, so the same
    /// row gives the same fingerprint under any thread culture.
    /// </summary>
    internal static string Fingerprint(Dictionary<string, object?> row) => CustomerCardRules.Fingerprint(row.ToDictionary(p => p.Key, p => p.Value is DateTime d ? d.ToString("O") : Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)));
    /// <summary>
    /// Runs three updates in one batch. It adds the amounts to the installment's closed totals and
    /// links the cash receipt, links the receipt back to the installment, then rewrites the
    /// receipt's customer movements of types 1 and 10. For local 250, a type 10 movement gets Borc
    /// 250 and Alacak 0, and a type 1 movement gets Alacak 250 and Borc 0.
    /// </summary>
    internal async Task RecordPayment(int installment, int cash, decimal foreign, decimal local, int warehouse, CancellationToken ct)
    {
        using var q = new Microsoft.Data.SqlClient.SqlCommand("UPDATE dbo.OdemeHareketleri SET KapananTutar=COALESCE(KapananTutar,0)+@local,KapananDovizTutar=COALESCE(KapananDovizTutar,0)+@foreign,TaksitOdemeKasaFisId=@cash WHERE Id=@id AND SirketKodu=@company;\r\nUPDATE dbo.KasaFisleri SET TaksitOdemeId=@id WHERE ID=@cash AND SirketKodu=@company;\r\nUPDATE dbo.CariHareketleri SET AmbarId=@warehouse,\r\n Borc=CASE WHEN Turu=10 THEN @local ELSE 0 END,Alacak=CASE WHEN Turu=1 THEN @local ELSE 0 END,\r\n Tutar=@local,AcikTutar=@local,DovizTutar=@foreign\r\nWHERE HareketModul=4 AND HareketBelgeId=@cash AND SirketKodu=@company AND Turu IN(1,10);", connection, tx) { CommandTimeout = timeout };
        // The affected row count is not read, so ids that match nothing leave the tables unchanged
        // without an error; each call adds its amounts again.
        foreach (var (n,v) in new (string,object)[] { ("@id",installment),("@cash",cash),("@local",local),("@foreign",foreign),("@warehouse",warehouse),("@company",company) }) q.Parameters.AddWithValue(n, v);
        await q.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// "deposit-add" inserts a deposit and returns its new Id; "note" updates an installment's
    /// note; any other action deletes a deposit row. The last two both need a matching version.
    /// </summary>
    internal async Task<int> Write(CustomerMenuWrite input, string department, CancellationToken ct)
    {
        // The date needs Year 1753 or later, the lower bound of SQL Server datetime. The
        // department must be in the user's access unless that access is unrestricted, and it must
        // exist in Bolumler; the material must pass SqlAccessScope.Material. With Incoming 5 and
        // Outgoing 2 the row stores quantity 3, GirisCikisKodu 1 and Turu 1. With 2 and 5 it
        // stores 3, -1 and Turu 2. Equal amounts such as 3 and 3 pass the sum check and store
        // quantity 0 as outgoing.
        if (input.Action == "deposit-add") { if (input.MaterialId <= 0) throw new ArgumentException("Malzeme Seçimi Yapınız!"); if (input.Incoming + input.Outgoing <= 0) throw new ArgumentException("Giriş Yada Çıkış Miktarı Giriniz!"); if (input.Date is not { Year: >= 1753 }) throw new ArgumentException("Geçerli bir tarih girin."); if (!access.Unrestricted && !access.Departments.Contains(department)) throw new ErpAccessDeniedException(); if ((await Rows("SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department", ct, ("@department", department))).Count != 1) throw new CardRuleException("Geçerli bir şirket bölümü seçin.", 400); using var materialQuery = new Microsoft.Data.SqlClient.SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout }; materialQuery.Parameters.AddWithValue("@company", company); materialQuery.Parameters.AddWithValue("@id", input.MaterialId); materialQuery.CommandText = "SELECT M.MalzemeId FROM dbo.Malzemeler M WHERE M.SirketKodu=@company AND M.MalzemeId=@id AND " + SqlAccessScope.Material(materialQuery, access, "M"); if (await materialQuery.ExecuteScalarAsync(ct) is null) throw new ErpAccessDeniedException(); var receipt=input.Incoming>input.Outgoing; var quantity=receipt?input.Incoming-input.Outgoing:input.Outgoing-input.Incoming; var values=new Dictionary<string,object?>{["Aciklama"]=input.Text??"",["BelgeId"]=0,["BolumKodu"]=department,["CariId"]=input.CustomerId,["Fiyat"]=0m,["GirisCikisKodu"]=receipt?1:-1,["Miktar"]=quantity,["Turu"]=receipt?1:2,["No"]="Serbest",["SirketKodu"]=company,["Tarih"]=input.Date,["ToplamTutar"]=0m,["MalzemeId"]=input.MaterialId}; return await Save("BelgeDetayDepozito","Id",0,values,ct); }
        // Reading through Read applies the same access and hidden filters, so a row outside the
        // user's scope is reported as access denied; a stale version gives 409.
        var mode = input.Action == "note" ? "installments" : "deposits"; var current = (await Read(input.CustomerId, mode, ct)).SingleOrDefault(r => Convert.ToInt32(r["id"]) == input.Id) ?? throw new ErpAccessDeniedException(); if (input.Version != Convert.ToString(current["version"])) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yenileyip tekrar deneyin.", 409);
        // Only DetayAciklama is written, and a null text is stored as an empty string.
        if (input.Action == "note") return await Save("OdemeHareketleri","Id",input.Id,new Dictionary<string,object?>{["DetayAciklama"]=input.Text??""},ct);
        // The audit text is built from the row as read, before the delete removes it.
        AuditDetails = ErpBusinessLog.Document(current["Tarih"],current["No"],current["TuruSozel"],Convert.ToDecimal(current["ToplamTutar"]??0m),null,null,null,current["Aciklama"],"Tutar (TL)")+" · "+ErpBusinessLog.Fields(("Malzeme",ErpBusinessLog.RecordName(current["MKodu"],current["MAdi"])),("Miktar",current["Miktar"]));
        using var q = new Microsoft.Data.SqlClient.SqlCommand("DELETE dbo.BelgeDetayDepozito WHERE Id=@id AND CariId=@customer AND SirketKodu=@company", connection, tx) { CommandTimeout = timeout };
        // Any result other than exactly one deleted row, for example a row already removed, gives
        // 409.
        q.Parameters.AddWithValue("@id", input.Id); q.Parameters.AddWithValue("@customer", input.CustomerId); q.Parameters.AddWithValue("@company", company); if (await q.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Hareket silinemedi.", 409); return input.Id;
    }
    internal async Task<int> CreateB2b(CustomerB2bCreate input, string encoded, Dictionary<string,object?> customer, CancellationToken ct)
    {
        // UPDLOCK with HOLDLOCK keeps the code's key range locked until the transaction ends, so a
        // concurrent insert of the same code waits rather than slipping past this check.
        if ((await Rows("SELECT Id FROM dbo.B2bUsers WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BayiKullaniciKodu=@code", ct, ("@code", input.Code))).Count > 0)
            throw new CardRuleException("Bu kodlu B2B kullanıcısı zaten kayıtlı. Kodunu değiştirin.", 409);
        // The warehouse must be one of this company's warehouses, otherwise access is denied.
        var wareHousesForAccess = await Warehouses(ct); if (!wareHousesForAccess.Any(r => Convert.ToString(r["code"]) == input.Warehouse)) throw new ErpAccessDeniedException();
        // VergiNo joins the customer's VergiNo and TckNo, and the price right starts at 0.
        var values=new Dictionary<string,object?>{["BayiKullaniciKodu"]=input.Code,["CariHesapKodu"]=customer["Kodu"],["Aktif"]=true,["SirketKodu"]=company,["VergiNo"]=Convert.ToString(customer["VergiNo"])+Convert.ToString(customer["TckNo"]),["Unvan"]=input.Name,["DepoKodu"]=input.Warehouse,["FiyatSira"]=input.PriceOrder,["StokGoruntulemeTipi"]=input.StockView,["FiyatYetkisi"]=0,["Sifre"]=encoded};
        // Sets the six discount rights, Isk1Yetki to Isk6Yetki, to 0.
        for (var i=1;i<=6;i++) values["Isk"+i+"Yetki"]=0; return await Save("B2bUsers","Id",0,values,ct);
    }
    private async Task<int> Save(string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // The schema is read on every call; an id of 0 validates the values as an insert, any
        // other id as an update.
        var schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct); SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    }
}
