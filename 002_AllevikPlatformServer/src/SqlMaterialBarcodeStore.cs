/*
 * Reads and maintains material barcode rows for one company, which is fixed at construction
 * together with the ERP command timeout. Resolve and Candidates are lookups. Read, Duplicates,
 * Save and Delete run inside the caller's transaction. The first two take update range locks, so
 * the rows they return cannot change until that transaction ends. Save then checks the live table
 * schema before writing, and Delete requires exactly one affected row.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using System.Data;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class SqlMaterialBarcodeStore(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// Instance overload that supplies the constructor's company and the configured timeout.
    /// </summary>
    internal Task<Dictionary<string, object?>?> Resolve(SqlConnection c, string barcode, CancellationToken ct) =>
        Resolve(c, company, barcode, settings.CommandTimeoutSeconds, ct);
    internal static async Task<Dictionary<string, object?>?> Resolve(SqlConnection c, string company, string barcode, int timeout, CancellationToken ct)
    {
        // Rows without an Oncelik rank as priority 1 and ID breaks ties, so the first row is the
        // preferred barcode. The result is null when no barcode matches.
        const string q = "SELECT TOP(1) ID,MalzemeId,BirimSira FROM dbo.MalzemeBarkodlari WHERE SirketKodu=@company AND Barkod=@barcode ORDER BY ISNULL(Oncelik,1),ID";
        var r = await SqlRowReader.Read(c, null, q, timeout, ct, ("@company", company), ("@barcode", barcode.Trim()));
        return r.FirstOrDefault();
    }

    internal static async Task<List<Dictionary<string, object?>>> Candidates(SqlConnection c,
        SqlTransaction? t, string company, CustomerAccess access, string barcode, int timeout,
        CancellationToken ct)
    {
        // The access-scope predicate is spliced into the SQL text, and the access lists are sent
        // as JSON parameters next to it. Inactive materials, where a null Aktif counts as active,
        // and materials with Turu 5 are left out.
        var scope = await new SqlFinancialReportScope(c, t, access, timeout, null).Where("Malzemeler", "m", ct, false);
        return await SqlRowReader.Read(
            c,
            t,
            "SELECT b.ID id,m.MalzemeId materialId,m.Kodu code,m.Adi name,b.BirimSira sequence FROM dbo.MalzemeBarkodlari b JOIN dbo.Malzemeler m ON m.MalzemeId=b.MalzemeId AND m.SirketKodu=@company WHERE b.SirketKodu=@company AND b.Barkod=@barcode AND (" + scope + ") AND ISNULL(m.Aktif,1)=1 AND ISNULL(m.Turu,0)<>5 ORDER BY ISNULL(b.Oncelik,1),b.ID",
            timeout,
            ct,
            ("@company", company),
            ("@barcode", barcode.Trim()),
            ("@codes", JsonSerializer.Serialize(access.Codes)),
            ("@departments", JsonSerializer.Serialize(access.Departments)),
            ("@types", JsonSerializer.Serialize(access.HiddenTypes)));
    }

    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps these rows and their key range locked until the transaction
    /// ends, so a concurrent writer cannot add or change a barcode between this read and a later
    /// save.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction t, int material, CancellationToken ct) =>
        SqlRowReader.Read(
            c,
            t,
            "SELECT ID,Barkod,BirimSira,Fiyat,Oncelik FROM dbo.MalzemeBarkodlari WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company ORDER BY ID",
            settings.CommandTimeoutSeconds,
            ct,
            ("@id", material),
            ("@company", company));

    /// <summary>
    /// Lists other materials of this company that already use the barcode, locked the same way so
    /// no new match can appear before the transaction ends.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Duplicates(
        SqlConnection c,
        SqlTransaction t,
        int material,
        string barcode,
        CancellationToken ct) =>
        SqlRowReader.Read(
            c,
            t,
            "SELECT ID,MalzemeId FROM dbo.MalzemeBarkodlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Barkod=@barcode AND MalzemeId<>@material ORDER BY ID",
            settings.CommandTimeoutSeconds,
            ct,
            ("@company", company),
            ("@barcode", barcode),
            ("@material", material));

    internal async Task Save(SqlConnection c, SqlTransaction t, int material, MaterialBarcodeSave input,
        CancellationToken ct)
    {
        var columns = await SqlRowReader.Read(
            c,
            t,
            "SELECT name,TYPE_NAME(system_type_id) AS type,max_length,scale FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.MalzemeBarkodlari') AND name IN(N'Barkod',N'Fiyat')",
            settings.CommandTimeoutSeconds,
            ct);
        var barcode = columns.SingleOrDefault(r => Equals(r["name"], "Barkod"));
        var price = columns.SingleOrDefault(r => Equals(r["name"], "Fiyat"));
        // Both columns must exist and Fiyat must have a decimal-like type; otherwise the schema is
        // reported as unsupported with status 409.
        if (barcode is null || price is null ||
            Convert.ToString(price["type"]) is not ("decimal" or "numeric" or "money" or "smallmoney"))
        {
            throw new CardRuleException("ERP barkod şeması desteklenmiyor.", 409);
        }
        var textMax = Convert.ToInt32(barcode["max_length"]);
        // max_length is given in bytes and is -1 for MAX types, which are capped here at 4000.
        // Types starting with n use two bytes per character, so nvarchar(50) reports 100 and
        // allows 50 characters.
        var maxLength = textMax < 0 ? 4_000 : textMax / (Convert.ToString(barcode["type"])!.StartsWith('n') ? 2 : 1);
        if (input.Barcode.Length > maxLength)
        {
            throw new CardRuleException($"Barkod en fazla {maxLength} karakter olabilir.", 400);
        }
        await SqlRecordWriter.Write(
            c,
            t,
            "MalzemeBarkodlari",
            "ID",
            input.Id,
            new Dictionary<string, object?>
            {
                ["MalzemeId"] = material,
                ["SirketKodu"] = company,
                ["Barkod"] = input.Barcode,
                ["BirimSira"] = input.Unit,
                ["Fiyat"] = input.Price,
                ["Oncelik"] = input.Priority
            },
            settings.CommandTimeoutSeconds,
            ct);
    }

    internal async Task Delete(SqlConnection c, SqlTransaction t, int material, int id,
        CancellationToken ct)
    {
        using var cmd = new SqlCommand(
            "DELETE dbo.MalzemeBarkodlari WHERE ID=@id AND MalzemeId=@material AND SirketKodu=@company",
            c,
            t)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@material", material);
        cmd.Parameters.AddWithValue("@company", company);
        // Any result other than one deleted row is reported as a 409 conflict, for example an id
        // that is already gone or belongs to another material.
        if (await cmd.ExecuteNonQueryAsync(ct) != 1)
        {
            throw new CardRuleException("Barkod değişti; işlem geri alındı.", 409);
        }
    }
}
