/*
 * Builds a flat audit list linking each order to its dispatch notes and invoices, using only the
 * raw rows and header dictionaries passed in. Build first splits the link rows by document type
 * code into dispatch pieces and invoice pieces and sums their amounts. It then walks the orders
 * newest first and pairs each dispatch piece with unused invoice pieces that point at it, or at
 * the invoice named on the dispatch header. Invoice pieces are flagged as used once paired, and
 * the ones left over become invoice-only rows. SatirOlustur turns every pairing into one
 * BaglantiSatir with a status label and an amount difference.
 */
namespace Allevik.Platform.Application;

using System.Globalization;

/// <summary>
/// Sipariş bazlı sevk/fatura bağlantı denetimi için saf iş kuralları.
/// Veritabanı bilmez; ham satırları alır, satır listesi üretir.
/// </summary>
public static class OrderLinkAuditRules
{
  /// <summary>
  /// Raw order header row; its nullable text fields fall back to empty strings in SatirOlustur.
  /// </summary>
  public class SiparisHam
  {
    public int SiparisId { get; set; }
    public string No { get; set; } = "";
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public decimal? GenelToplam { get; set; }
    public string CariKodu { get; set; } = "";
    public string CariAdi { get; set; } = "";
    public int? CariId { get; set; }
    public short? Durumu { get; set; }
    public int? GerceklesmeDurumu { get; set; }
    public bool? ProformaInvoice { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string Ekleyen { get; set; } = "";
    public DateTime? DuzeltmeZamani { get; set; }
    public string Duzelten { get; set; } = "";
  }

  /// <summary>Sipariş ↔ belge satır ilişkisi.</summary>
  public class BagHam
  {
    public int SiparisId { get; set; }
    public int BelgeId { get; set; }
    /// <summary>
    /// Decides the bucket in Build: 1–10 go to invoice pieces, 11–13 and 15–19 go to dispatch
    /// pieces, and any other code is dropped.
    /// </summary>
    public short Turu { get; set; }
    /// <summary>
    /// Used only for invoice link rows; 0 means the row names no particular dispatch note, which
    /// the fallback match in Build accepts.
    /// </summary>
    public int IrsaliyeId { get; set; }
    public decimal Tutar { get; set; }
  }

  /// <summary>Sipariş × irsaliye satırı (sevk tutarı ayrı satır).</summary>
  public class IrsaliyeParca
  {
    public int SiparisId { get; set; }
    public int BelgeId { get; set; }
    public decimal Tutar { get; set; }
  }

  /// <summary>Sipariş × fatura satırı.</summary>
  public class FaturaParca
  {
    public int SiparisId { get; set; }
    public int BelgeId { get; set; }
    public int IrsaliyeId { get; set; } = 0;
    public decimal Tutar { get; set; }
    /// <summary>
    /// Set during Build so that a piece is paired or emitted only once; pieces are created fresh on
    /// each call.
    /// </summary>
    public bool Kullanildi { get; set; }
  }

  /// <summary>Fiş başlığı (irsaliye/fatura).</summary>
  public class FisBaslik
  {
    public int Id { get; set; }
    public string No { get; set; } = "";
    public DateTime? Tarih { get; set; }
    public short? Turu { get; set; }
    public decimal? GenelToplam { get; set; }
    public short? Durumu { get; set; }
    /// <summary>
    /// On a dispatch header, a value above 0 names the invoice used as the fallback match and as
    /// the invoice shown when no piece matches.
    /// </summary>
    public int FaturaId { get; set; } = 0;
    /// <summary>
    /// On an invoice header, changes the label of an invoice-only row to "İrsaliye yerine geçer".
    /// </summary>
    public bool IrsaliyeYerineGecer { get; set; }
  }

  public class BaglantiSatir
  {
    public string Baglanti { get; set; }
    public int SiparisId { get; set; }
    public string SiparisTuru { get; set; }
    public int SiparisTuruNo { get; set; }
    public string SiparisNo { get; set; }
    public DateTime? SiparisTarihi { get; set; }
    public string SiparisDurumu { get; set; }
    public string SevkDurumu { get; set; }
    public string CariKodu { get; set; }
    public string CariAdi { get; set; }
    public int IrsaliyeId { get; set; }
    public string IrsaliyeNo { get; set; }
    public DateTime? IrsaliyeTarihi { get; set; }
    public string IrsaliyeTuru { get; set; }
    public short IrsaliyeTuruNo { get; set; }
    public string IrsaliyeDurumu { get; set; }
    public int FaturaId { get; set; }
    public string FaturaNo { get; set; }
    public DateTime? FaturaTarihi { get; set; }
    public string FaturaTuru { get; set; }
    public short FaturaTuruNo { get; set; }
    public string FaturaDurumu { get; set; }
    public decimal? SiparisTutari { get; set; }
    public decimal? IrsaliyeTutari { get; set; }
    public decimal? FaturaTutari { get; set; }
    public decimal? BagliIrsaliyeTutari { get; set; }
    public decimal? BagliFaturaTutari { get; set; }
    public decimal? TutarFarki { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string Ekleyen { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public string Duzelten { get; set; }
  }

  /// <summary>
  /// Headers missing from either dictionary, or stored as null, are replaced by a stub carrying
  /// only the Id. Orders are emitted by Tarih descending, with null dates last, then by No.
  /// </summary>
  public static List<BaglantiSatir> Build(
    IReadOnlyList<SiparisHam> siparisler,
    IReadOnlyList<BagHam> baglar,
    Dictionary<int, FisBaslik> irsaliyeler,
    Dictionary<int, FisBaslik> faturalar)
  {
    var sonuc = new List<BaglantiSatir>();

    // Example: two link rows for order 5 and dispatch 40, with amounts 100 and 50, become one
    // piece with Tutar 150.
    List<IrsaliyeParca> irsaliyeParcalari = baglar
      .Where(b => IrsaliyeTuruMu(b.Turu))
      .GroupBy(b => new { b.SiparisId, b.BelgeId })
      .Select(g => new IrsaliyeParca
      {
        SiparisId = g.Key.SiparisId,
        BelgeId = g.Key.BelgeId,
        Tutar = g.Sum(x => x.Tutar)
      })
      .ToList();

    // IrsaliyeId is part of the key, so an invoice split across two dispatch notes yields one
    // piece per note, and each piece can match its own note.
    List<FaturaParca> faturaParcalari = baglar
      .Where(b => FaturaTuruMu(b.Turu))
      .GroupBy(b => new { b.SiparisId, b.BelgeId, b.IrsaliyeId })
      .Select(g => new FaturaParca
      {
        SiparisId = g.Key.SiparisId,
        BelgeId = g.Key.BelgeId,
        IrsaliyeId = g.Key.IrsaliyeId,
        Tutar = g.Sum(x => x.Tutar)
      })
      .ToList();

    Dictionary<int, List<IrsaliyeParca>> iPerSiparis = irsaliyeParcalari
      .GroupBy(x => x.SiparisId)
      .ToDictionary(g => g.Key, g => g.ToList());
    Dictionary<int, List<FaturaParca>> fPerSiparis = faturaParcalari
      .GroupBy(x => x.SiparisId)
      .ToDictionary(g => g.Key, g => g.ToList());

    foreach (SiparisHam siparis in siparisler.OrderByDescending(s => s.Tarih).ThenBy(s => s.No))
    {
      if (!iPerSiparis.TryGetValue(siparis.SiparisId, out List<IrsaliyeParca> irsaliyeList))
      {
        irsaliyeList = new();
      }

      if (!fPerSiparis.TryGetValue(siparis.SiparisId, out List<FaturaParca> faturaList))
      {
        faturaList = new();
      }

      // An order with no dispatch or invoice link still gets one row, labelled "Bağlantısız".
      if (irsaliyeList.Count == 0 && faturaList.Count == 0)
      {
        sonuc.Add(SatirOlustur(siparis, null, null, null, null, null));
        continue;
      }

      foreach (var irsaliye in irsaliyeList)
      {
        // A stub header has FaturaId 0, so the header-based fallback below is skipped for it.
        FisBaslik irsaliyeBaslik = irsaliyeler.TryGetValue(irsaliye.BelgeId, out FisBaslik found) && found != null ? found : new() { Id = irsaliye.BelgeId };

        // The first match is on the dispatch id carried by the invoice piece itself.
        var eslesenFaturalar = faturaList.Where(f => !f.Kullanildi && f.IrsaliyeId == irsaliye.BelgeId).ToList();
        // The fallback uses the invoice id on the dispatch header, but only for pieces that name
        // no dispatch note or name this same one.
        if (eslesenFaturalar.Count == 0 && irsaliyeBaslik.FaturaId > 0)
        {
          eslesenFaturalar = faturaList.Where(f => !f.Kullanildi && f.BelgeId == irsaliyeBaslik.FaturaId && (f.IrsaliyeId == 0 || f.IrsaliyeId == irsaliye.BelgeId)).ToList();
        }

        // No unused match was found. The row shows the dispatch note alone, or the header's
        // invoice if it exists in faturalar. In that case the linked invoice amount is forced to
        // 0, so TutarFarki equals the full dispatch amount.
        if (eslesenFaturalar.Count == 0)
        {
          FisBaslik faturaBaslik = null;
          if (irsaliyeBaslik.FaturaId > 0)
          {
            faturalar.TryGetValue(irsaliyeBaslik.FaturaId, out faturaBaslik);
          }

          sonuc.Add(SatirOlustur(siparis, irsaliyeBaslik, irsaliye.Tutar, faturaBaslik, faturaBaslik != null ? 0 : null, faturaBaslik != null ? "Fatura satır bağlantısı yok" : null));
          continue;
        }

        foreach (var fatura in eslesenFaturalar)
        {
          // Marking the piece here keeps later dispatch pieces of the same order and the leftover
          // loop from emitting it again.
          fatura.Kullanildi = true;
          FisBaslik faturaBaslik = faturalar.TryGetValue(fatura.BelgeId, out FisBaslik found2) && found2 != null ? found2 : new() { Id = fatura.BelgeId };
          var satir = SatirOlustur(siparis, irsaliyeBaslik, irsaliye.Tutar, faturaBaslik, fatura.Tutar, null);
          // The whole dispatch amount is repeated on every row. Example: a dispatch of 150 paired
          // with invoices of 100 and 50 would show differences of 50 and 100, so they are cleared.
          if (eslesenFaturalar.Count > 1)
          {
            satir.TutarFarki = null;
          }
          sonuc.Add(satir);
        }
      }

      // Invoice pieces that no dispatch piece of this order claimed. If one names a dispatch id
      // above 0, that note has no piece under this order, so the label is forced. Otherwise
      // SatirOlustur chooses between "İrsaliye yerine geçer" and "İrsaliyesi yok".
      foreach (var fatura in faturaList.Where(f => !f.Kullanildi))
      {
        fatura.Kullanildi = true;
        FisBaslik faturaBaslik = faturalar.TryGetValue(fatura.BelgeId, out FisBaslik f2) && f2 != null ? f2 : new() { Id = fatura.BelgeId };
        sonuc.Add(SatirOlustur(siparis, null, null, faturaBaslik, fatura.Tutar, fatura.IrsaliyeId > 0 ? "İrsaliye satırı siparişte yok" : null));
      }
    }

    return sonuc;
  }

  /// <summary>
  /// Codes outside 1–10, including the 0 used for a null type, give an empty string.
  /// </summary>
  private static string InvoiceLabel(int type)
  {
    return type switch
    {
      1 => "Alım Faturası",
      2 => "Müstahsil Makbuzu",
      3 => "Toptan Satış İade Faturası",
      4 => "Alınan Hizmet Faturası",
      5 => "Alınan Serbest Meslek Makbuzu",
      6 => "Alım İade faturası",
      7 => "Perakende Satış Fişi",
      8 => "Toptan Satış Faturası",
      9 => "Verilen Hizmet Faturası",
      10 => "Kesilen Serbest Meslek Makbuzu",
      _ => ""
    };
  }

  /// <summary>
  /// The label is derived only when zorlaBaglanti is null or empty. The checks run in order: no
  /// documents, then dispatch only, then a stand-alone invoice flagged IrsaliyeYerineGecer, then
  /// any other invoice only, and finally both documents.
  /// </summary>
  private static BaglantiSatir SatirOlustur(SiparisHam siparis, FisBaslik irsaliye, decimal? bagliIrsaliye, FisBaslik fatura, decimal? bagliFatura, string zorlaBaglanti)
  {
    string baglanti = zorlaBaglanti;
    if (string.IsNullOrEmpty(baglanti))
    {
      if (irsaliye == null && fatura == null)
      {
        baglanti = "Bağlantısız";
      }
      else if (irsaliye != null && fatura == null)
      {
        baglanti = "Faturası yok";
      }
      else if (irsaliye == null && fatura != null && fatura.IrsaliyeYerineGecer)
      {
        baglanti = "İrsaliye yerine geçer";
      }
      else if (irsaliye == null)
      {
        baglanti = "İrsaliyesi yok";
      }
      else
      {
        baglanti = "Bağlı";
      }
    }

    // Turu 2 means a received order, and only those can become "Proforma Invoice". Any other
    // value, including null, is labelled "Verilen Sipariş".
    string siparisTuru = siparis.Turu == 2 ? "Alınan Sipariş" : "Verilen Sipariş";
    if (siparis.Turu == 2 && siparis.ProformaInvoice == true)
    {
      siparisTuru = "Proforma Invoice";
    }

    // Set only when both linked amounts exist. Example: 150 − 100 gives 50, while a missing
    // invoice amount gives null.
    decimal? tutarFarki = (bagliIrsaliye.HasValue && bagliFatura.HasValue) ? bagliIrsaliye.Value - bagliFatura.Value : null;

    // A missing header gives an Id of 0 and empty texts. The dispatch type label is looked up only
    // for the same code set as IrsaliyeTuruMu, and any other code gets an empty label.
    return new BaglantiSatir
    {
      Baglanti = baglanti,
      SiparisId = siparis.SiparisId,
      SiparisTuru = siparisTuru,
      SiparisTuruNo = siparis.Turu ?? 0,
      SiparisNo = siparis.No,
      SiparisTarihi = siparis.Tarih,
      SiparisDurumu = DurumYazi(siparis.Durumu),
      SevkDurumu = SevkYazi(siparis.GerceklesmeDurumu),
      CariKodu = siparis.CariKodu ?? "",
      CariAdi = siparis.CariAdi ?? "",
      IrsaliyeId = irsaliye?.Id ?? 0,
      IrsaliyeNo = irsaliye?.No ?? "",
      IrsaliyeTarihi = irsaliye?.Tarih,
      IrsaliyeTuru = irsaliye != null && irsaliye.Turu is 11 or 12 or 13 or 15 or 16 or 17 or 18 or 19 ? DispatchDocumentTypes.Label(irsaliye.Turu.Value) : "",
      IrsaliyeTuruNo = irsaliye?.Turu ?? 0,
      IrsaliyeDurumu = irsaliye == null ? "" : DurumYazi(irsaliye.Durumu),
      FaturaId = fatura?.Id ?? 0,
      FaturaNo = fatura?.No ?? "",
      FaturaTarihi = fatura?.Tarih,
      FaturaTuru = fatura != null ? InvoiceLabel(fatura.Turu ?? 0) : "",
      FaturaTuruNo = fatura?.Turu ?? 0,
      FaturaDurumu = fatura == null ? "" : DurumYazi(fatura.Durumu),
      SiparisTutari = siparis.GenelToplam,
      IrsaliyeTutari = irsaliye?.GenelToplam,
      FaturaTutari = fatura?.GenelToplam,
      BagliIrsaliyeTutari = bagliIrsaliye,
      BagliFaturaTutari = bagliFatura,
      TutarFarki = tutarFarki,
      EklemeZamani = siparis.EklemeZamani,
      Ekleyen = siparis.Ekleyen ?? "",
      DuzeltmeZamani = siparis.DuzeltmeZamani,
      Duzelten = siparis.Duzelten ?? ""
    };
  }

  /// <summary>
  /// The dispatch code set; 14 is not part of it.
  /// </summary>
  private static bool IrsaliyeTuruMu(short turu)
  {
    return turu is 11 or 12 or 13 or 15 or 16 or 17 or 18 or 19;
  }

  private static bool FaturaTuruMu(short turu)
  {
    return turu is >= 1 and <= 10;
  }

  /// <summary>
  /// Example: null or 0 gives "Geçerli", 1 gives "İptal", and 3 gives "Durum 3".
  /// </summary>
  private static string DurumYazi(short? durum)
  {
    return durum switch
    {
      null or 0 => "Geçerli",
      1 => "İptal",
      _ => "Durum " + durum.Value.ToString(Tr)
    };
  }

  /// <summary>
  /// Any value other than 1 or 2, including null, is shown as waiting.
  /// </summary>
  private static string SevkYazi(int? durum)
  {
    return durum switch
    {
      1 => "Tamamı sevk edildi",
      2 => "Kısmen sevk edildi",
      _ => "Bekliyor"
    };
  }

  /// <summary>
  /// Used only to format the status number in DurumYazi.
  /// </summary>
  private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
