/*
 * Changes the type of a material movement's whole source document, either an invoice or a material
 * voucher, inside one serializable transaction. A call without input only locks and checks the
 * detail row, header, every line, their materials and any linked customer movements. It then
 * returns a SHA-256 version of them and the target type. A call with input repeats those checks
 * and requires the same version. Only then does it write the new type to lines, customer movements
 * and header, and add a log entry.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed class MaterialMovementConversionStore(SqlConnection connection, MaterialMovementAdminContext context, int timeout)
{
    /// <summary>
    /// A materialId of 0 or less skips the material match. When expectedType is given, a detail row
    /// whose type differs fails with 409.
    /// </summary>
    internal async Task<object> Convert(int detail, int materialId, string action, MaterialVoucherCommand? input, CancellationToken ct, int? expectedType = null)
    {
        // Serializable isolation plus the UPDLOCK/HOLDLOCK hints keep every row read here locked
        // until commit. The version hash therefore describes exactly the rows that get rewritten.
        var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // A missing row and a row of another company both end as access denied, so the caller
            // cannot tell them apart.
            var d = (await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", [("@id", detail), ("@company", context.Company)])).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            Scope(d);
            if (materialId > 0 && I(d, "MalzemeId") != materialId) throw new ErpAccessDeniedException();
            var type = I(d, "Turu");
            if (expectedType is { } expected && type != expected) throw new CardRuleException("Hareket türü yetki kontrolü sırasında değişmiş. İşlemi yeniden açın.", 409);
            var target = MaterialMovementDocuments.Conversion(type, action);
            // Module 3 marks an invoice, whose header lives in Belgeler keyed by BelgeId;
            // otherwise the header is in MalzemeFisleri keyed by Id.
            var invoice = MaterialMovementDocuments.Module(type) == 3;
            var id = I(d, "BelgeId");
            var table = invoice ? "Belgeler" : "MalzemeFisleri";
            var key = invoice ? "BelgeId" : "Id";
            var h = (await Rows($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@company", [("@id", id), ("@company", context.Company)])).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            Scope(h);
            if (I(h, "Turu") != type) throw new CardRuleException("Kaynak belge türü hareketle uyuşmuyor.", 409);
            // All lines of the document with the same type are converted together. Any line or its
            // material failing the scope check aborts the whole call.
            var lines = await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=@type ORDER BY ID", [("@id", id), ("@type", type)]);
            foreach (var row in lines)
            {
                Scope(row);
                var item = (await Rows("SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", [("@id", I(row, "MalzemeId")), ("@company", context.Company)])).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                Scope(item);
            }
            // Customer movements carry the document type plus 20, so for a document of type 1 the
            // rows with Turu 21 are loaded. Vouchers have none.
            var customers = invoice
                ? await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketBelgeId=@id AND HareketModul=3 AND Turu=@type ORDER BY ID", [("@id", id), ("@type", type + 20)])
                : [];
            foreach (var row in customers)
            {
                Scope(row);
                var c = (await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", [("@id", I(row, "CariId")), ("@company", context.Company)])).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                Scope(c);
                // Restricted users may not convert documents whose customer has a hidden customer
                // type.
                if (!context.Access.Unrestricted && context.Access.HiddenTypes.Contains((short)I(c, "Turu"))) throw new ErpAccessDeniedException();
            }
            // Any changed column in the header, a line or a customer movement changes this hash. A
            // preview taken earlier then no longer matches.
            var version = System.Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { header = h, lines, customers })));
            var title = target switch
            {
                3 => "Toptan Satış İade Faturası",
                6 => "Alım İade Faturası",
                13 => "Toptan Satış İade İrsaliyesi",
                16 => "Alım İade İrsaliyesi",
                _ => ""
            };

            // The preview commits at once, only to release the locks, since nothing was written.
            if (input is null)
            {
                await t.CommitAsync(ct);
                return new { context.Scope, version, target, title, count = lines.Count };
            }
            if (input.Scope != context.Scope || !input.Confirmed) throw new ArgumentException("Dönüşüm onayı veya oturum kapsamı geçersiz.");
            if (input.Version != version) throw new CardRuleException("Belge veya bağlı hareketler değişmiş. İşlemi yeniden açın.", 409);
            // The blacklist demand runs against the header's customer only when the rules block
            // the target type.
            var blocked = invoice ? CustomerBlacklistRules.InvoiceBlocked(target) : CustomerBlacklistRules.DispatchBlocked(target);
            if (blocked) await CustomerBlacklistGuard.Demand(connection, t, context.Company, I(h, "CariId"), timeout, ct);
            // Customer movements receive the target type plus 20, keeping the same offset they
            // were selected by.
            foreach (var row in lines) await W("BelgeDetaylari", "ID", I(row, "ID"), Edit(target));
            foreach (var row in customers) await W("CariHareketleri", "ID", I(row, "ID"), new Dictionary<string, object?> { ["Turu"] = target + 20 });
            await W(table, key, id, Edit(target));
            await W("Log", "ID", 0, new Dictionary<string, object?>
            {
                ["Tarih"] = DateTime.Now,
                ["Header"] = "Web App · Malzeme Hareketleri · Belge Türü Değiştirdi",
                ["Details"] = $"Web App · {S(h, "No")} · {type} → {target}",
                ["KullaniciId"] = context.UserId,
                ["KullaniciAdiSoyadi"] = WebAppAudit.UserLabel(context.UserName),
                ["SirketKodu"] = context.Company,
                ["ModuleNo"] = 3,
                ["ProgramNo"] = 0,
                ["KayitId"] = id,
                ["Ekleme"] = false,
                ["Degistirme"] = true,
                ["Silme"] = false,
                ["OncekiHaliHtml"] = RecordAuditHtml.Create("Belge türü değişimi önceki hali", h, [.. lines, .. customers], context.Company, WebAppAudit.UserLabel(context.UserName))
            });
            await t.CommitAsync(ct);
            return new { ok = true, id, target };
        }
        finally { t.Dispose(); }

        Task<List<Dictionary<string, object?>>> Rows(string sql, (string Name, object Value)[] values) => SqlRowReader.Read(connection, t, sql, timeout, ct, values);
        static int I(Dictionary<string, object?> r, string k) => MaterialVoucherStore.I(r, k);
        static string S(Dictionary<string, object?> r, string k) => MaterialVoucherStore.S(r, k);
        // The company must always match. For restricted users, a non-empty department or authority
        // code must be in their allowed sets, while an empty code places no limit.
        void Scope(Dictionary<string, object?> row)
        {
            if (S(row, "SirketKodu") != context.Company || (!context.Access.Unrestricted && (S(row, "BolumKodu") != "" && !context.Access.Departments.Contains(S(row, "BolumKodu")) || S(row, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(row, "YetkiKodu"))))) throw new ErpAccessDeniedException();
        }
        Task W(string name, string idKey, int id, Dictionary<string, object?> values) => SqlRecordWriter.Write(connection, t, name, idKey, id, values, timeout, ct);
        // Each converted row also records the editing user and the time of the change.
        Dictionary<string, object?> Edit(int newType) => new() { ["Turu"] = newType, ["DuzeltenKullaniciId"] = context.UserId, ["DuzeltenKullaniciAdiSoyadi"] = WebAppAudit.UserLabel(context.UserName), ["DuzeltmeZamani"] = DateTime.Now };
    }
}
