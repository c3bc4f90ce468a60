/*
 * Inserts a material card built from an incoming invoice line, renames the card's code using the
 * new key, and writes an insert entry to the log table. All three writes use the caller's
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Creates a Material card from a reviewed e-fatura line within the active ERP company and department.</summary>
internal static class ErpMaterialCardCreator
{
    internal static async Task<int> Create(SqlConnection c, SqlTransaction t, string company, string department, string customerCode,
        IncomingInvoiceLine line, int type, string origin, string user, int userId, int timeout, CancellationToken ct)
    {
        // Known unit codes map to names (C62 to Adet, BX to Koli, KGM to Kg); any other code is
        // kept as is, and a null unit becomes empty.
        var unit = line.Unit switch { "C62" => "Adet", "BX" => "Koli", "KGM" => "Kg", _ => line.Unit } ?? string.Empty;
        if (unit.Length > 50 || string.IsNullOrWhiteSpace(line.Name)) throw new ArgumentException("Malzeme adı zorunludur; birim adı en fazla 50 karakter olabilir.");
        // One timestamp serves both the card and the log row; the weight default is 1 only for a
        // Kg unit.
        var now = DateTime.Now; var weight = unit.Equals("Kg", StringComparison.OrdinalIgnoreCase) ? 1m : 0m;
        // The first code is a random unique value because the final code needs the generated key.
        // Names longer than 499 characters are cut to 499, and any type other than 4 is stored as
        // 0.
        var values = new Dictionary<string, object?>
        {
            ["SirketKodu"] = company,
            ["BolumKodu"] = department,
            ["Kodu"] = "EFOTO_" + Guid.NewGuid().ToString("N"),
            ["Adi"] = line.Name.Length > 499 ? line.Name[..499] : line.Name,
            ["Turu"] = type == 4 ? 4 : 0,
            ["Aktif"] = true,
            ["DisProgramFiziksel"] = "",
            ["StokDurmaGunSayisi"] = 0,
            ["Kategorikodu"] = "",
            ["AltKategorikodu"] = "",
            ["GrupKodu"] = "",
            ["Ozelkod1"] = "EFATURAOTO",
            ["Ozelkod2"] = customerCode,
            ["Ozelkod3"] = origin,
            ["Kdv"] = line.Vat,
            ["AlisKdv"] = line.Vat,
            ["EklemeZamani"] = now,
            ["EkleyenKullaniciId"] = userId,
            ["EkleyenKullaniciAdiSoyadi"] = user
        };
        // Unit defaults are applied last, so they override any field of the same name set above.
        foreach (var unitDefault in ErpMaterialUnitDefaults.Values(unit, weight)) values[unitDefault.Key] = unitDefault.Value;
        var id = await SqlRecordWriter.Write(c, t, "Malzemeler", "MalzemeId", 0, values, timeout, ct);
        // The code becomes EfatOto_ plus the key; for example, key 1234 gives EfatOto_1234.
        await SqlRecordWriter.Write(c, t, "Malzemeler", "MalzemeId", id, new Dictionary<string, object?> { ["Kodu"] = "EfatOto_" + id }, timeout, ct);
        await SqlRecordWriter.Write(c, t, "Log", "ID", 0, new Dictionary<string, object?> { ["Tarih"]=now,
            ["Header"]="Web App · Gelen e-faturadan malzeme kartı açtı", ["Details"]="Web App · Malzeme: EfatOto_"+id, ["KullaniciId"]=userId,
            ["KullaniciAdiSoyadi"]=user, ["SirketKodu"]=company, ["ModuleNo"]=1, ["ProgramNo"]=1, ["KayitId"]=id, ["Ekleme"]=true, ["Degistirme"]=false, ["Silme"]=false }, timeout, ct);
        return id;
    }
}
