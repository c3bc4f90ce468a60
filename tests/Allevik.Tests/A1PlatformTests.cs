using System.Text.Json;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class A1PlatformTests
{
    [Fact]
    public void LoginCodeDestinationsAreMaskedByChannel()
    {
        Assert.Equal("al******@firma.com", WebLoginSecurity.Mask("email", "ali.veli@firma.com"));
        Assert.Equal("******4567", WebLoginSecurity.Mask("sms", "532 123 45 67"));
        Assert.Equal("***", WebLoginSecurity.Mask("sms", "567"));
    }

    [Fact]
    public void LicencePackagesOutsideTheCatalogAreRefused()
    {
        WebLicensePackageCatalog.Resolve(new WebSoapLicenseSettings(1, ["crm"], null));
        Assert.Throws<InvalidDataException>(() => WebLicensePackageCatalog.Resolve(new WebSoapLicenseSettings(3, [], null)));
        Assert.Throws<InvalidDataException>(() => WebLicensePackageCatalog.Resolve(new WebSoapLicenseSettings(0, ["bilinmeyen"], null)));
        Assert.Throws<ArgumentOutOfRangeException>(() => WebLicensePackageCatalog.BaseModules(-1));
    }

    [Fact]
    public void NewCompanyCardNeedsCodeNameAndYearButAnUpdateOnlyWhatItSends()
    {
        var missingCode = Assert.Throws<CardRuleException>(() => CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["Adi"] = "A", ["Yıl"] = 2026 }, 0));
        Assert.Equal(400, missingCode.Status);
        Assert.Throws<CardRuleException>(() => CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["SirketKodu"] = "001", ["Adi"] = " " }, 5));
        CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["VNo"] = "1" }, 5);
        CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["SirketKodu"] = "001", ["Adi"] = "A", ["Yıl"] = 2026 }, 0);
    }

    [Fact]
    public void FirstInstallRowsBecomeTypedColumnValues()
    {
        using var row = JsonDocument.Parse("""{"DovizTuru":2,"Kur":1.5,"Adi":"USD","Aktif":true,"Not":null}""");
        var values = FirstInstallCatalog.Values(row.RootElement);
        Assert.Equal(2, values["DovizTuru"]);
        Assert.Equal(1.5m, values["Kur"]);
        Assert.Equal("USD", values["Adi"]);
        Assert.Equal(true, values["Aktif"]);
        Assert.Null(values["Not"]);
        Assert.Equal("[a]]b]", FirstInstallCatalog.Q("a]b"));
    }
}
