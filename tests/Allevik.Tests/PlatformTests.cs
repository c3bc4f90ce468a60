/*
 * Unit checks for small platform rules, each called directly with no server or database. They
 * cover masking of login-code destinations, the licence package catalogue, company card and user
 * card rules, and first-install value typing. They also cover account photo typing, automatic
 * update rights and policy, travel allowance totals and log workspace periods. Rule failures
 * surface as CardRuleException, ArgumentException or InvalidDataException, and each test asserts
 * which one is thrown.
 */
using System.Text.Json;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class PlatformTests
{
    [Fact]
    public void LoginCodeDestinationsAreMaskedByChannel()
    {
        // The eight-character local part keeps its first two characters and the other six become
        // stars, while the domain is shown unchanged.
        Assert.Equal("al******@firma.com", WebLoginSecurity.Mask("email", "ali.veli@firma.com"));
        // The spaces are dropped and the ten digits keep their last four, so six stars come first.
        Assert.Equal("******4567", WebLoginSecurity.Mask("sms", "532 123 45 67"));
        // A three-digit number is starred in full, with no digits left visible.
        Assert.Equal("***", WebLoginSecurity.Mask("sms", "567"));
    }

    [Fact]
    public void LicencePackagesOutsideTheCatalogAreRefused()
    {
        // A base of 1 with a known package resolves without throwing. A base of 3 or an unknown
        // package name is refused as invalid data, and a negative base gets an out-of-range error.
        WebLicensePackageCatalog.Resolve(new WebSoapLicenseSettings(1, ["crm"], null));
        Assert.Throws<InvalidDataException>(() => WebLicensePackageCatalog.Resolve(new WebSoapLicenseSettings(3, [], null)));
        Assert.Throws<InvalidDataException>(() => WebLicensePackageCatalog.Resolve(new WebSoapLicenseSettings(0, ["bilinmeyen"], null)));
        Assert.Throws<ArgumentOutOfRangeException>(() => WebLicensePackageCatalog.BaseModules(-1));
    }

    [Fact]
    public void NewCompanyCardNeedsCodeNameAndYearButAnUpdateOnlyWhatItSends()
    {
        // A new card (id 0) without a company code is refused, and the refusal carries status 400.
        var missingCode = Assert.Throws<CardRuleException>(() => CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["Adi"] = "A", ["Yıl"] = 2026 }, 0));
        Assert.Equal(400, missingCode.Status);
        // An update (id 5) is checked only on the fields it sends, so a blank name fails while a
        // card that sends only a tax number passes.
        Assert.Throws<CardRuleException>(() => CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["SirketKodu"] = "001", ["Adi"] = " " }, 5));
        CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["VNo"] = "1" }, 5);
        CompanyDefinitionRules.Validate(new Dictionary<string, object?> { ["SirketKodu"] = "001", ["Adi"] = "A", ["Yıl"] = 2026 }, 0);
    }

    [Fact]
    public void FirstInstallRowsBecomeTypedColumnValues()
    {
        using var row = JsonDocument.Parse("""{"DovizTuru":2,"Kur":1.5,"Adi":"USD","Aktif":true,"Not":null}""");
        // JSON integers come back as int, fractions as decimal, and strings, booleans and nulls as
        // their own values.
        var values = FirstInstallCatalog.Values(row.RootElement);
        Assert.Equal(2, values["DovizTuru"]);
        Assert.Equal(1.5m, values["Kur"]);
        Assert.Equal("USD", values["Adi"]);
        Assert.Equal(true, values["Aktif"]);
        Assert.Null(values["Not"]);
        // Q wraps a name in square brackets and doubles each closing bracket inside it.
        Assert.Equal("[a]]b]", FirstInstallCatalog.Q("a]b"));
    }

    [Fact]
    public void AccountPhotosAreTypedOnlyByKnownSignatures()
    {
        // The bytes given are typed as PNG.
        Assert.Equal("image/png", UserAccountEndpoints.ImageType([137, 80, 78, 71, 13, 10, 26, 10, 0]));
        Assert.Equal("image/webp", UserAccountEndpoints.ImageType("RIFF0000WEBP"u8.ToArray()));
        // A RIFF header one byte short of the WEBP tag is not typed, and neither are unknown
        // bytes, so the photo gets no content type.
        Assert.Null(UserAccountEndpoints.ImageType("RIFF0000WEB"u8.ToArray()));
        Assert.Null(UserAccountEndpoints.ImageType([1, 2, 3]));
    }

    [Fact]
    public void UpdatesPublishedAfterTheLicenceUpdatePeriodAreDenied()
    {
        var now = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // 22:30 UTC on 31 May is already 1 June in Istanbul.
        Assert.False(AutomaticUpdateVersionRights.Evaluate(new DateOnly(2026, 5, 31), now, new DateTimeOffset(2026, 5, 31, 22, 30, 0, TimeSpan.Zero), TimeSpan.Zero).Allowed);
        Assert.True(AutomaticUpdateVersionRights.Evaluate(new DateOnly(2026, 5, 31), now, new DateTimeOffset(2026, 5, 31, 20, 0, 0, TimeSpan.Zero), TimeSpan.Zero).Allowed);
        // Even with a licence period far ahead, an update published an hour after now is denied
        // when the tolerance is only five minutes.
        Assert.False(AutomaticUpdateVersionRights.Evaluate(new DateOnly(2027, 1, 1), now, now.AddHours(1), TimeSpan.FromMinutes(5)).Allowed);
    }

    [Fact]
    public void AnEnabledUpdatePolicyNeedsItsAddressKeyMailCompanyAndEveryActiveCalendar()
    {
        var off = new AutomaticUpdatePolicy(false, "", "", [new(1, 7)], null);
        // A disabled policy is still checked. A calendar for a company outside the active list (3
        // against 1 and 2) is refused, and so is this manifest address.
        AutomaticUpdatePolicyRules.Validate(off, [1, 2]);
        Assert.Throws<CardRuleException>(() => AutomaticUpdatePolicyRules.Validate(off with { Calendars = [new(3, 7)] }, [1, 2]));
        Assert.Throws<CardRuleException>(() => AutomaticUpdatePolicyRules.Validate(off with { ManifestUrl = "http://updates.example/m.json" }, [1, 2]));
        // Switching the policy on with an empty address and key is refused.
        Assert.Throws<CardRuleException>(() => AutomaticUpdatePolicyRules.Validate(off with { Enabled = true }, [1, 2]));
        using var key = System.Security.Cryptography.ECDsa.Create();
        var on = new AutomaticUpdatePolicy(true, "https://updates.example/m.json", key.ExportSubjectPublicKeyInfoPem(), [new(1, 7)], 1);
        // The enabled policy with a real public key passes against the third-argument list [1],
        // and the same policy is refused when that list is [1, 2].
        AutomaticUpdatePolicyRules.Validate(on, [1, 2], [1]);
        Assert.Throws<CardRuleException>(() => AutomaticUpdatePolicyRules.Validate(on, [1, 2], [1, 2]));
    }

    [Fact]
    public void TravelAllowanceAboveTheDailyLimitIsTaxableOnlyWhenTheLimitApplies()
    {
        var rows = new[] { new Dictionary<string, object?> { ["Tutar"] = 1000m, ["GunSayisi"] = 3 }, new Dictionary<string, object?> { ["Tutar"] = 200m, ["GunSayisi"] = null } };
        var columns = new HashSet<string> { "Tutar", "GunSayisi" };
        // With a limit of 300 a day, 1000 over 3 days gives 900 exempt and 100 taxable. The row
        // with no day count adds its 200 to the taxable part, so the totals are 900, 300 and 1200.
        Assert.Equal((900m, 300m, 1200m), PersonnelAllowanceRules.Totals(rows, 300, true, columns));
        // When the limit does not apply, the whole 1200 is exempt and nothing is taxable.
        Assert.Equal((1200m, 0m, 1200m), PersonnelAllowanceRules.Totals(rows, 300, false, columns));
    }

    [Fact]
    public void LogPeriodsRunForwardOverAMonthAtMostAndUnknownModesAreRefused()
    {
        // For passages the times are cut to whole days.
        Assert.Equal((new DateTime(2026, 1, 1), new DateTime(2026, 1, 31)), LogWorkspaceRules.Period("passages", new DateTime(2026, 1, 1, 10, 30, 0), new DateTime(2026, 1, 31, 8, 0, 0)));
        // A passages period that reaches the same day of the next month is refused.
        Assert.Throws<ArgumentException>(() => LogWorkspaceRules.Period("passages", new DateTime(2026, 1, 1), new DateTime(2026, 2, 1)));
        // For users, the same span is accepted with its end time kept.
        Assert.Equal(new DateTime(2026, 2, 1, 8, 0, 0), LogWorkspaceRules.Period("users", new DateTime(2026, 1, 1), new DateTime(2026, 2, 1, 8, 0, 0)).To);
        Assert.Throws<ArgumentException>(() => LogWorkspaceRules.Period("users", new DateTime(2026, 1, 2), new DateTime(2026, 1, 1)));
        // An unknown mode is refused even for a one-day period.
        Assert.Throws<ArgumentException>(() => LogWorkspaceRules.Period("webapp", new DateTime(2026, 1, 1), new DateTime(2026, 1, 1)));
    }

    [Fact]
    public void UserCardNeedsAPasswordWhenNewOrRenamedAndValuesFitTheirColumns()
    {
        // A new user (id 0) needs a password, and so does a user whose name is changed from the
        // stored one. A user who keeps the name may send none.
        Assert.Throws<CardRuleException>(() => UserManagementRules.Password(0, "ali", null, null));
        Assert.Throws<CardRuleException>(() => UserManagementRules.Password(5, "veli", "ali", ""));
        UserManagementRules.Password(5, "ali", "ali", null);
        Assert.Equal(7, UserManagementRules.Value("number", JsonDocument.Parse("7").RootElement, "Grup", -1));
        // A six-character text for a column limited to 5 is refused. A boolean column does not
        // accept the string "true", only a JSON boolean.
        Assert.Throws<CardRuleException>(() => UserManagementRules.Value("text", JsonDocument.Parse("\"abcdef\"").RootElement, "Tel", 5));
        Assert.Throws<CardRuleException>(() => UserManagementRules.Value("boolean", JsonDocument.Parse("\"true\"").RootElement, "Admin", -1));
    }
}
