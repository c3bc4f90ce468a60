using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>One pasted Liper line: its line number, personnel code, day and entry/exit times.</summary>
internal sealed record LiperLine(int Row, string Code, DateTime Date, string In, string Out, string Raw);

/// <summary>
/// The Liper import. The checkout names only the program (7-2-9, in the personnel module 7) and the
/// create/edit rights, so the rest is a guess: Liper is taken as an attendance device whose pasted
/// export lines ("personnel code; dd.MM.yyyy; HH:mm[; HH:mm]", tab or semicolon separated) become
/// the personnel attendance rows (PersonelDevamKontrolMerkezKayitlari, one per person and day).
/// A missing row is created, a row with other times is edited. Preview returns a protected
/// version; execute needs it, confirmed, unchanged.
/// </summary>
internal sealed class LiperImportStore(SqlConnection db, int timeout, string company, int companyId, int userId,
    string userName, IDataProtector protector)
{
    const string Table = "PersonelDevamKontrolMerkezKayitlari";
    string Scope => $"{userId}:{companyId}:{company}:7-2-9";

    internal static List<LiperLine> Parse(string? text, DateTime today)
    {
        var lines = new List<LiperLine>();
        var rows = (text ?? "").Replace("\r", "").Split('\n');
        if (rows.Length > 10000) throw new ArgumentException("En fazla 10000 Liper satırı aktarılabilir.");
        for (var i = 0; i < rows.Length; i++)
        {
            if (rows[i].Trim() == "") continue;
            var f = rows[i].Split('\t', ';').Select(v => v.Trim()).ToArray();
            static bool Time(string v) => v == "" || TimeSpan.TryParseExact(v, @"hh\:mm", CultureInfo.InvariantCulture, out _);
            // A future day cannot have been worked, so it is refused with the line's number.
            if (f.Length is < 3 or > 4 || f[0] == "" || f[0].Length > 50 ||
                !DateTime.TryParseExact(f[1], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
                date > today || f[2] == "" || !Time(f[2]) || f.Length == 4 && !Time(f[3]))
                throw new ArgumentException($"Liper satırı {i + 1} geçersiz.");
            lines.Add(new LiperLine(i + 1, f[0], date, f[2], f.Length == 4 ? f[3] : "", rows[i].Trim()));
        }
        // One row per person and day: a repeated pair would edit the row it just created.
        if (lines.Count == 0 || lines.DistinctBy(l => (l.Code, l.Date)).Count() != lines.Count)
            throw new ArgumentException("Liper metni boş veya aynı personel ve gün birden fazla satırda.");
        return lines;
    }

    internal async Task<object> Run(LiperImportCommand input, bool execute, DateTime today, CancellationToken ct, bool create, bool edit)
    {
        var lines = Parse(input?.Text, today);
        using var tx = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var plan = new List<(LiperLine Line, Dictionary<string, object?>? Person, Dictionary<string, object?>? Existing, string Action)>();
        foreach (var line in lines)
        {
            var person = (await SqlRowReader.Read(db, tx, "SELECT TOP(1) PersonelId,Kodu,Adi,Soyad FROM dbo.Personel WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY PersonelId", timeout, ct, ("@company", company), ("@code", line.Code))).SingleOrDefault();
            var existing = person is null ? null : (await SqlRowReader.Read(db, tx, $"SELECT TOP(1) * FROM dbo.{Table} WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PersonelId=@person AND Tarih=@date ORDER BY Id", timeout, ct, ("@company", company), ("@person", person["PersonelId"]), ("@date", line.Date))).SingleOrDefault();
            var action = person is null ? "Personel bulunamadı" : existing is null ? "create"
                : OrderImportService.Text(existing, "GirisSaati") == line.In && OrderImportService.Text(existing, "CikisSaati") == line.Out ? "same" : "edit";
            plan.Add((line, person, existing, action));
        }
        var version = EvrimImportStore.Hash(new { scope = Scope, lines, plan = plan.Select(p => new { p.Action, p.Existing }) });
        int created = plan.Count(p => p.Action == "create"), edited = plan.Count(p => p.Action == "edit"), errors = plan.Count(p => p.Action is not ("create" or "edit" or "same"));
        if (!execute)
        {
            await tx.CommitAsync(ct);
            return new
            {
                scope = Scope, version = protector.Protect(version), created, edited, errors,
                rows = plan.Select(p => new { p.Line.Row, p.Line.Code, name = p.Person is null ? "" : OrderImportService.Text(p.Person, "Adi") + " " + OrderImportService.Text(p.Person, "Soyad"), p.Line.Date, p.Line.In, p.Line.Out, p.Action })
            };
        }
        string? old = null;
        try { old = protector.Unprotect(input!.Version ?? ""); } catch (CryptographicException) { }
        if (!input!.Confirmed || old != version) throw new CardRuleException("Liper verisi, kullanıcı/şirket veya önizleme değişti. Yeniden önizleyin.", 409);
        if (errors > 0) throw new CardRuleException("Liper satırlarında bulunamayan personel var.", 409);
        if (created > 0 && !create || edited > 0 && !edit) throw new ErpAccessDeniedException();
        var schema = await SqlRecordSchema.Read(db, tx, Table, timeout, ct);
        foreach (var (line, person, existing, action) in plan.Where(p => p.Action is "create" or "edit"))
        {
            var values = new Dictionary<string, object?>
            {
                ["SirketKodu"] = company, ["PersonelId"] = person!["PersonelId"], ["Tarih"] = line.Date,
                ["GirisSaati"] = line.In, ["CikisSaati"] = line.Out == "" ? null : line.Out,
                ["GirisSaatiDt"] = line.Date + TimeSpan.Parse(line.In, CultureInfo.InvariantCulture),
                ["CikisSaatiDt"] = line.Out == "" ? null : line.Date + TimeSpan.Parse(line.Out, CultureInfo.InvariantCulture),
                ["DeviceData"] = "Liper: " + line.Raw
            };
            var id = existing is null ? 0 : OrderImportService.Int(existing, "Id");
            SqlRecordSchema.Validate(schema, values, id == 0);
            await SqlRecordWriter.Write(db, tx, Table, "Id", id, values, timeout, ct);
        }
        if (created + edited > 0)
            await ErpBusinessLog.Write(db, tx, timeout, company, userId, userName, 7, 2, 0, "Liper devam kontrol aktarımı", created > 0, ct, false, null, $"{created} yeni, {edited} düzeltilen satır.");
        await tx.CommitAsync(ct);
        return new { created, edited, message = $"{created} satır eklendi, {edited} satır düzeltildi." };
    }
}
