namespace Allevik.Platform.Server;

/// <summary>
/// A request for a new CRM payment link: OperationId makes a resend reuse the same central key;
/// Amount is the invariant text the user entered.
/// </summary>
internal sealed record CrmPaymentCreate(Guid OperationId, string Scope, int CustomerId, string Amount, string Description, string Note);

/// <summary>
/// A payment link as the central CRM service returns it. The service spells the link click time
/// both ways; either is taken.
/// </summary>
internal sealed class CrmPaymentRemote
{
    public int Id { get; set; }
    public string? Anahtar { get; set; }
    public string? Link { get; set; }
    public string? SirketNo { get; set; }
    public int? CariId { get; set; }
    public string? CariAdi { get; set; }
    public decimal Tutar { get; set; }
    public string? Aciklama { get; set; }
    public string? EkNot { get; set; }
    public bool? Yapildi { get; set; }
    public bool? Basarili { get; set; }
    public DateTime? BasariliZamani { get; set; }
    public string? OdemeTipi { get; set; }
    public string? AuthNo { get; set; }
    public string? KartNo { get; set; }
    public string? KartSahibi { get; set; }
    public DateTime? LinkeTiklamaZamani { get; set; }
    public DateTime? LinkeTiklanmazamani { get; set; }
}
