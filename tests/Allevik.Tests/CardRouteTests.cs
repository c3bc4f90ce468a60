using System.Text.Json;
using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

// The customer map, lot card, sectoral definition and customer tab groups, through the real Main.
public class CardRouteTests
{
    // The map's edition gate stays in force: the unlicensed server refuses every map route before the database.
    [Fact]
    public async Task CustomerMapNeedsTheProfessionalEdition()
    {
        var http = await ServerStartTests.SignedIn();
        foreach (var (method, path, json) in new[] { (HttpMethod.Get, "/api/customer-cards/map?search=a", null), (HttpMethod.Get, "/api/customer-cards/map/location/5?branch=2", null),
            (HttpMethod.Post, "/api/customer-cards/map/location", """{"customerId":5,"branchId":0,"latitude":41,"longitude":29,"version":"v"}"""), (HttpMethod.Get, "/api/customer-cards/map/risk/5", null) })
        {
            var (status, body) = await ServerStartTests.Send(http, method, path, json);
            Assert.True(status == 403 && body.Contains("Professional"), path + " " + body);
        }
    }

    // A kind the lot guide has no type for and a field outside the card are refused before access; valid calls reach the
    // access check, which refuses a user without ERP rights.
    [Fact]
    public async Task LotCardsAndMovementsAnswerFromTheirOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        var (status, body) = await Send(HttpMethod.Get, "/api/lots/movements");
        Assert.True(status == 400 && body.Contains("Lot rehber türü geçersiz"), body);
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/lots/pallets/5")).Item1);
        (status, body) = await Send(HttpMethod.Post, "/api/lots/products/save", """{"id":0,"values":{"LOTNO":"L1","TURU":1,"Renk":"x"}}""");
        Assert.True(status == 400 && body.Contains("tanınmayan alan"), body);
        Assert.Equal(403, (await Send(HttpMethod.Get, "/api/lots/raw?search=L")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/lots/raw/save", """{"id":0,"values":{"LOTNO":"L1","TURU":2,"Agirlik":"2.5"}}""")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/lots/movements", """{"lotId":5,"date":"2025-01-02","incoming":10,"outgoing":4}""")).Item1);
        (status, body) = await Send(HttpMethod.Post, "/api/lots/movements", """{"lotId":5,"incoming":79228162514264337593543950335,"outgoing":-1}""");
        Assert.True(status == 400 && body.Contains("decimal sınırını"), body);
        Assert.Equal(403, (await Send(HttpMethod.Get, "/api/lots/movements/5")).Item1);
    }

    // The card's typed fields, its lot number and type, and the net movement with its direction.
    [Fact]
    public void LotCardRulesNormalizeTheCardAndNetTheMovement()
    {
        Dictionary<string, JsonElement> Card(string json) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
        var values = LotCardRules.Normalize(Card("""{"LOTNO":"L1","TURU":2,"Agirlik":"2.5","ACIKLAMA":null,"SKTDATE":"2025-03-04T10:00:00"}"""));
        Assert.Equal((2.5m, "", new DateTime(2025, 3, 4)), ((decimal)values["Agirlik"]!, values["ACIKLAMA"], (DateTime)values["SKTDATE"]!));
        Assert.Throws<ArgumentException>(() => LotCardRules.Normalize(Card("""{"LOTNO":" ","TURU":1}""")));
        Assert.Throws<ArgumentException>(() => LotCardRules.Normalize(Card("""{"LOTNO":"L1"}""")));
        Assert.Throws<ArgumentException>(() => LotCardRules.Normalize(Card("""{"LOTNO":"L1","TURU":1,"BELGETARIHI":"1700-01-01"}""")));
        Assert.Equal((6m, 1), LotCardRules.Movement(10m, 4m));
        Assert.Equal((4m, -1), LotCardRules.Movement(0m, 4m));
    }

    // An unknown definition kind, a value of the wrong type and a read-only field are refused before access; without a
    // database the screens refuse as their neighbours do.
    [Fact]
    public async Task SectoralDefinitionsAnswerFromTheirOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/sectoral/definitions/farm-breeds")).Item1);
        var (status, body) = await Send(HttpMethod.Post, "/api/sectoral/definitions/slaughter-species/save", """{"id":0,"values":{"code":"K","Kucukbas":"yes"}}""");
        Assert.True(status == 400 && body.Contains("Küçükbaş değerini kontrol edin"), body);
        (status, body) = await Send(HttpMethod.Post, "/api/sectoral/definitions/slaughter-species/save", """{"id":3,"version":"v","values":{"OnTanimliKantarId":2}}""");
        Assert.True(status == 400 && body.Contains("OnTanimliKantarId"), body);
        Assert.Equal(403, (await Send(HttpMethod.Get, "/api/sectoral/definitions/dental-treatments")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/sectoral/definitions/construction-types/save", """{"id":0,"values":{"code":"B","name":"Beton","Birim":"m3"}}""")).Item1);
    }

    // The fields become their table's columns: name is Name for dental treatments and Adi elsewhere; absent fields stay out.
    [Fact]
    public void SectoralDefinitionFieldsBecomeTheirTablesColumns()
    {
        Dictionary<string, JsonElement> Values(string json) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
        var dental = SectoralDefinitions.Parse(SectoralDefinitions.Mode("dental-treatments"), Values("""{"name":"Dolgu","Fiyat":"1.5e2"}"""));
        Assert.Equal(new Dictionary<string, object?> { ["Name"] = "Dolgu", ["Fiyat"] = 150m }, dental);
        var types = SectoralDefinitions.Parse(SectoralDefinitions.Mode("construction-types"), Values("""{"code":"B","name":null}"""));
        Assert.Equal(new Dictionary<string, object?> { ["Kodu"] = "B", ["Adi"] = "" }, types);
        Assert.Throws<ArgumentException>(() => SectoralDefinitions.Parse(SectoralDefinitions.Mode("dental-treatments"), Values("""{"Fiyat":"1,5"}""")));
    }

    // The tabs' field rules refuse before the card's access; the access refuses an unsaved card and, without a database,
    // answers the demo's refusal for a demo card.
    [Fact]
    public async Task CustomerBranchAndBankTabsAnswerFromTheirOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        var (status, body) = await Send(HttpMethod.Post, "/api/customer-cards/branches/save", """{"customerId":1,"id":0,"changes":{"CariSubeId":"4"}}""");
        Assert.True(status == 400 && body.Contains("korumalı şube alanı"), body);
        (status, body) = await Send(HttpMethod.Post, "/api/customer-cards/bank-accounts/save", """{"customerId":1,"id":0,"changes":{"SwiftCode":"X"}}""");
        Assert.True(status == 400 && body.Contains("Korumalı"), body);
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/customer-cards/branches/0")).Item1);
        (status, body) = await Send(HttpMethod.Get, "/api/customer-cards/bank-accounts/1");
        Assert.True(status == 409 && body.Contains("Örnek ortamda cari şube"), body);
        Assert.Equal(409, (await Send(HttpMethod.Post, "/api/customer-cards/branches/save", """{"customerId":1,"id":0,"changes":{"Kodu":"S1","EfaturaSenaryo":"1"}}""")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/customer-cards/branches/1/3")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Post, "/api/customer-cards/bank-accounts/delete", """{"customerId":1,"id":3,"version":"v"}""")).Item1);
    }

    // Branch values are typed as the card stores them; a scenario outside the list, a negative bank and a blank IBAN are refused.
    [Fact]
    public void CustomerBranchAndBankRulesCheckAndTypeTheirFields()
    {
        Assert.Equal(new Dictionary<string, object?> { ["KonumLatitude"] = 0m, ["EfaturaSenaryo"] = 1, ["Adi"] = "Merkez" },
            CustomerBranchRules.WriteValues(new Dictionary<string, string> { ["KonumLatitude"] = " ", ["EfaturaSenaryo"] = "1", ["Adi"] = "Merkez" }));
        Assert.Throws<CardRuleException>(() => CustomerBranchRules.ValidateChanges(new Dictionary<string, string> { ["EIrsaliyeSenaryo"] = "1" }));
        Assert.Throws<CardRuleException>(() => CustomerBankRules.Validate(new Dictionary<string, string> { ["BankaId"] = "-2" }));
        Assert.Throws<CardRuleException>(() => CustomerBankRules.Required(new Dictionary<string, object?> { ["BankaIban"] = " " }));
    }
}
