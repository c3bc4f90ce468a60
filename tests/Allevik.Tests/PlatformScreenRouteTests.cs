/*
 * Drives the user management, log workspace, company definition, farm, personnel and journal
 * numbering groups through the running server, and builds the services separately where a test
 * needs one directly. The Call helper turns each answer into its status and one readable message,
 * so most checks compare exact pairs. Most tests pair a request refused by its own validation
 * (400) with one that passes validation and stops at the missing database, the demo guard (409) or
 * the missing ERP session (403). The last test works on the e-document number rule alone.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

// The platform screens' groups through the real Main, signed in without an ERP user or a database.
public class PlatformScreenRouteTests
{
    // The status and the problem's detail, message or title (or the whole body when it has none).
    static async Task<(int, string?)> Call(HttpClient client, HttpMethod method, string path, string? json = null)
    {
        // An empty body is parsed as the JSON literal null, so that no-content answers do not make
        // JsonDocument throw.
        var (status, body) = await ServerStartTests.Send(client, method, path, json);
        using var document = JsonDocument.Parse(body == "" ? "null" : body);
        var root = document.RootElement;
        // Non-object bodies are returned whole. For an object, the first of detail, message and
        // title that is present is returned, and the whole body when none is.
        return (status, root.ValueKind != JsonValueKind.Object ? body
            : new[] { "detail", "message", "title" }.Select(k => root.TryGetProperty(k, out var v) ? v.GetString() : null).FirstOrDefault(v => v is not null) ?? body);
    }

    [Fact]
    public async Task UserManagementRefusesWithoutTheDatabaseAndItsGridHasTheCheckedPrograms()
    {
        var client = await ServerStartTests.SignedIn();
        Assert.Equal((409, "Kullanıcı yönetimi ERP bağlantısı ve yönetici girişi gerektirir."), await Call(client, HttpMethod.Get, "/api/users/groups"));
        Assert.Equal(409, (await Call(client, HttpMethod.Post, "/api/users/permissions/paste", """{"sourceId":1,"targetId":2,"scope":"1:1"}""")).Item1);
        // A second host is built only for its service provider, so UserManagementService can be
        // resolved and its program catalogue read without any HTTP call.
        ServerStartTests.Start(false, "test-key", out var services);
        using var scope = services.CreateScope();
        var programs = scope.ServiceProvider.GetRequiredService<UserManagementService>().Programs().Select(p => p.Code).ToArray();
        Assert.Contains("7-1-1", programs);
        Assert.Contains("13-2-3", programs);
        // Duplicate program codes would make the permission grid show a row twice, so the count of
        // distinct codes must equal the count of codes.
        Assert.Equal(programs.Distinct().Count(), programs.Length);
    }

    [Fact]
    public async Task LogWorkspaceAnswersByModeAndRefusesBadModesAndPeriods()
    {
        var client = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(client, HttpMethod.Get, "/api/log-workspace/navigation/options");
        Assert.Equal(200, status);
        // The options answer carries titles per language and is served without a database.
        Assert.Equal("Gezinme Logları", JsonDocument.Parse(body).RootElement.GetProperty("tr").GetProperty("title").GetString());
        Assert.Equal((400, "Geçersiz log ekranı."), await Call(client, HttpMethod.Get, "/api/log-workspace/bogus/options"));
        // A list period whose start falls after its end is refused with 400.
        Assert.Equal(400, (await Call(client, HttpMethod.Post, "/api/log-workspace/users/list", """{"scope":"x","from":"2026-01-02","to":"2026-01-01"}""")).Item1);
        Assert.Equal(400, (await Call(client, HttpMethod.Post, "/api/log-workspace/navigation/detail", """{"id":1,"scope":"x"}""")).Item1);
        // Without an ERP session the navigation unlock is refused before the password is looked at.
        Assert.Equal(403, (await Call(client, HttpMethod.Post, "/api/log-workspace/navigation/unlock", """{"password":"x"}""")).Item1);
    }

    [Fact]
    public async Task CompanyDefinitionRefusesWithoutTheDatabaseAndFieldsOutsideItsCatalogue()
    {
        var client = await ServerStartTests.SignedIn();
        // Reading a company card needs the ERP connection and an admin sign-in, and without them
        // the answer is 409.
        Assert.Equal((409, "Şirket tanımı ERP bağlantısı ve yönetici girişi gerektirir."), await Call(client, HttpMethod.Get, "/api/company-definition/1"));
        var save = """{"companyId":1,"version":"","company":{"SirketKodu":"X"},"divisions":[],"bankAccounts":[]}""";
        // Field names are checked against the company catalogue first, so an unknown field is
        // named in the refusal.
        Assert.Equal((400, "Bilinmeyen şirket alanı: SirketKodu"), await Call(client, HttpMethod.Post, "/api/company-definition/save", save));
        // Swapping the unknown field for a blank Adi moves the request past the catalogue check to
        // the name rule, which refuses a name that is only whitespace.
        Assert.Equal((400, "Şirket adı boş olamaz."), await Call(client, HttpMethod.Post, "/api/company-definition/save", save.Replace("SirketKodu\":\"X", "Adi\":\" ")));
    }

    [Fact]
    public async Task FarmPersonnelAndJournalNumberingAnswerFromTheirOwnCode()
    {
        var client = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(client, HttpMethod.Get, "/api/farm/species");
        Assert.Equal(200, status);
        // The species list answers 200 in demo form, while an animal card finds no record in the
        // demo and answers 409.
        Assert.True(JsonDocument.Parse(body).RootElement.GetProperty("demo").GetBoolean());
        Assert.Equal((400, "Çiftlik modu geçersiz."), await Call(client, HttpMethod.Get, "/api/farm/bogus"));
        Assert.Equal((409, "Örnek ortamda çiftlik kaydı bulunmuyor."), await Call(client, HttpMethod.Get, "/api/farm/animals/card?id=1"));
        Assert.Equal((409, "Örnek ortamda personel kayıtları kapalıdır."), await Call(client, HttpMethod.Get, "/api/personnel"));
        var card = """{"id":0,"version":"","scope":"x","values":{"Bogus":"1"},"family":[]}""";
        // Personnel values are checked by name and then by type. An unknown field is named in the
        // refusal, and a non-numeric salary is refused by the salary field's type check.
        Assert.Equal((400, "Personel alanı geçersiz: Bogus"), await Call(client, HttpMethod.Post, "/api/personnel", card));
        Assert.Equal((400, "Maaşı değeri geçersiz."), await Call(client, HttpMethod.Post, "/api/personnel", card.Replace("Bogus\":\"1", "Maasi\":\"x")));
        // An unknown personnel sub-route is answered 400.
        Assert.Equal(400, (await Call(client, HttpMethod.Get, "/api/personnel/1/bogus")).Item1);
        var range = """{"start":"2024-02-01","end":"2024-01-01","lastNumber":0}""";
        Assert.Equal((400, "Başlangıç ve bitiş tarihlerini kontrol edin."), await Call(client, HttpMethod.Post, "/api/accounting/journal-numbering/preview", range));
        // Changing the start to match the end makes the range valid, so the same preview then
        // stops at the demo's accounting guard with 409.
        Assert.Equal((409, "Örnek ortamda muhasebe kayıtları kapalıdır."), await Call(client, HttpMethod.Post, "/api/accounting/journal-numbering/preview", range.Replace("02-01", "01-01")));
    }

    [Fact]
    public void TheNextEDocumentNumberContinuesTheSeriesAfterTheTemplatesPrefix()
    {
        var template = new ErpNumberOption(1, "standard", "E-Fatura", "ABC2024000000005", 0, "ABC2024");
        // The template's prefix matches the last e-document's number, so that number's counter
        // goes up by one, from 123 to 124, with its padding kept.
        Assert.Equal("ABC2024000000124", InvoiceEditorService.NextElectronicNumber(template, new(9, "ABC2024000000123", null, 6)));
        // Another year's number, no e-document yet, or a full counter: the template's number stands.
        Assert.Null(InvoiceEditorService.NextElectronicNumber(template, new(9, "ABC2023000000123", null, 6)));
        Assert.Null(InvoiceEditorService.NextElectronicNumber(template, null));
        // Under this prefix the last number's counter is already all nines, so no next number is
        // formed and null is returned.
        Assert.Null(InvoiceEditorService.NextElectronicNumber(template with { Prefix = "ABC2024999" }, new(9, "ABC2024999999999", null, 6)));
    }
}
