using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// SQL of the user and permission-group screens, run on the caller's connection and transaction.
/// </summary>
internal sealed class UserManagementStore(ErpDatabaseSettings settings)
{
    internal Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args)
        => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);

    /// <summary>
    /// Returns the number of rows the command changed.
    /// </summary>
    internal async Task<int> Execute(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args)
    {
        using var command = new SqlCommand(sql, c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The version of a state: a SHA-256 hex over its JSON.</summary>
    internal static string Version(Dictionary<string, object?> state) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state)));

    /// <summary>The columns of dbo.Kullanicilar with their type and max_length in bytes (-1 for max).</summary>
    internal Task<List<Dictionary<string, object?>>> Schema(SqlConnection c, SqlTransaction? t, CancellationToken ct) =>
        Read(c, t, "SELECT name,TYPE_NAME(system_type_id) type,CAST(max_length AS int) length FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Kullanicilar')", ct);

    internal async Task<Dictionary<string, object?>?> Row(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct) =>
        (await Read(c, t, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", id))).SingleOrDefault();

    /// <summary>
    /// A user's row, own program rights and division rights, locked until the transaction ends so
    /// the version stays true while it is saved.
    /// </summary>
    internal async Task<Dictionary<string, object?>> State(SqlConnection c, SqlTransaction t, int id, CancellationToken ct) => new()
    {
        ["user"] = (await Read(c, t, "SELECT * FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Kullanıcı bulunamadı.", 404),
        ["programs"] = await Read(c, t, "SELECT * FROM dbo.KullaniciYetkileri WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@id ORDER BY Program,Id", ct, ("@id", id)),
        ["departments"] = await Read(c, t, "SELECT * FROM dbo.KullaniciBolumYetki WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@id ORDER BY BolumId", ct, ("@id", id))
    };

    /// <summary>The user's division rights (division ID to right), as the card saves them back.</summary>
    internal async Task<object> RelationLists(SqlConnection c, SqlTransaction t, int id, CancellationToken ct) => new
    {
        departments = (await Read(c, t, "SELECT BolumId,YetkiVar FROM dbo.KullaniciBolumYetki WHERE KullaniciId=@id", ct, ("@id", id)))
            .GroupBy(r => Convert.ToString(r["BolumId"])!).ToDictionary(g => g.Key, g => g.First()["YetkiVar"] as bool?)
    };

    /// <summary>Guess: the personnel departments table dbo.Departmanlar (Id, Adi).</summary>
    internal Task<List<Dictionary<string, object?>>> Departments(SqlConnection c, SqlTransaction t, CancellationToken ct) =>
        Read(c, t, "SELECT Id id,Adi label FROM dbo.Departmanlar ORDER BY Adi,Id", ct);

    /// <summary>Writes the division rights; a division that no longer exists is refused.</summary>
    internal async Task SaveRelations(SqlConnection c, SqlTransaction t, int id, Dictionary<string, Dictionary<string, bool?>> relations, CancellationToken ct)
    {
        if (relations.Keys.Any(k => k != "departments")) throw new CardRuleException("Bilinmeyen kullanıcı ilişkisi.");
        foreach (var (division, allowed) in relations.GetValueOrDefault("departments") ?? [])
        {
            if (!int.TryParse(division, out var divisionId)) throw new CardRuleException("Bölüm yetkisi geçersiz.");
            if (await Execute(c, t, "UPDATE dbo.KullaniciBolumYetki SET YetkiVar=@allowed WHERE KullaniciId=@user AND BolumId=@division; IF @@ROWCOUNT=0 INSERT dbo.KullaniciBolumYetki(KullaniciId,BolumId,SirketNo,BolumNo,YetkiVar) SELECT @user,ID,SirketKodu,BolumKodu,@allowed FROM dbo.Bolumler WHERE ID=@division", ct,
                ("@user", id), ("@division", divisionId), ("@allowed", allowed == true)) == 0) throw new CardRuleException("Bölüm bulunamadı.", 409);
        }
    }

    /// <summary>Replaces the target's own program rights with the source's.</summary>
    internal async Task CopyPrograms(SqlConnection c, SqlTransaction t, int source, int target, CancellationToken ct)
    {
        if (source == target) return;
        await Execute(c, t, "DELETE dbo.KullaniciYetkileri WHERE KullaniciId=@target; INSERT dbo.KullaniciYetkileri(KullaniciId,Program,Oku,Ekle,Duzenle,Cikar) SELECT @target,Program,Oku,Ekle,Duzenle,Cikar FROM dbo.KullaniciYetkileri WHERE KullaniciId=@source", ct,
            ("@source", source), ("@target", target));
    }

    /// <summary>
    /// Writes a user card change to the ERP activity log (module 99, program 1, as the group
    /// changes) in the business database, in the caller's transaction.
    /// </summary>
    internal async Task Audit(SqlConnection c, SqlTransaction t, ErpIdentity actor, string? company, string database, int id, bool added, CancellationToken ct, string action = "Kullanıcı kaydedildi", bool deleted = false)
    {
        var user = await Row(c, t, id, ct) ?? throw new CardRuleException("Kullanıcı bulunamadı.", 404);
        var detail = "Web App · " + action + " · " + BusinessAuditText.Fields(("Kullanıcı", BusinessAuditText.RecordName(user.GetValueOrDefault("KullaniciAdi"), user.GetValueOrDefault("AdiSoyadi"))));
        await Execute(c, t, "INSERT [" + database.Replace("]", "]]") + "].dbo.Log(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,@header,@detail,@actor,@name,99,1,@id,@company,@add,@edit,@delete)", ct,
            ("@date", DateTime.Now), ("@header", "Web App · " + action), ("@detail", detail), ("@actor", actor.Id), ("@name", actor.DisplayName + " · Web App"), ("@id", id), ("@company", company),
            ("@add", added), ("@edit", !added && !deleted), ("@delete", deleted));
    }
}
