using Microsoft.AspNetCore.DataProtection;
using System.Security.Cryptography;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class LantekNewEditorStore
{
    /// <summary>
    /// The net amount sealed by Calculate for this line. The proof must open under the protector,
    /// be unexpired, name this session, quote, line, key and stored line version, and carry the
    /// line's saved inputs and rates; otherwise the line must be calculated again (409).
    /// </summary>
    decimal VerifiedAmount(int id, LantekNewEditorLine line, Dictionary<string, object?> merged, Dictionary<string, object?>? old)
    {
        LantekNewCalculationProof? proof;
        try { proof = System.Text.Json.JsonSerializer.Deserialize<LantekNewCalculationProof>(protector.Unprotect(line.Calculation)); }
        catch (Exception e) when (e is CryptographicException or System.Text.Json.JsonException or FormatException) { proof = null; }
        var inputs = new LantekNewPriceInputs(N(merged, "Miktar"), N(merged, "NetKg"), N(merged, "ToplamSureDk"), N(merged, "BirimFiyat"),
            N(merged, "BirimFiyatKesim"), N(merged, "BirimFiyatBukum"), N(merged, "BirimFiyatPlazma"), N(merged, "BirimFiyatFire"));
        if (proof is null || proof.Expires < DateTime.UtcNow || proof.Scope != context.Scope || proof.JobId != id || proof.LineId != Math.Max(0, line.Id)
            || proof.Key != line.Key || proof.LineVersion != (old is null ? "" : Hash(old)) || proof.Inputs != inputs
            || proof.VatRate != N(merged, "KdvOrani") || proof.WithholdingRate != N(merged, "TevkifatOran"))
            throw new CardRuleException("İş kalemi hesabı doğrulanamadı veya süresi doldu. Kalemi yeniden hesaplayın.", 409);
        return proof.Net;
    }
}
