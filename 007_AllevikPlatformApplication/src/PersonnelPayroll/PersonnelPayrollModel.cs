using System;

namespace Allevik.Platform.Application.PersonnelPayrollModel
{
    /// <summary>
    /// The payroll tables as the server reads them (SELECT *); columns without a property here
    /// are skipped.
    /// </summary>
    public sealed class Personel { public int PersonelId { get; set; } public string? SirketKodu { get; set; } public int? KanunId { get; set; } public int? SigortaKoduId { get; set; } }
    /// <summary>
    /// A null rate or amount means the row does not set it, and the calculation takes the legal
    /// default.
    /// </summary>
    public sealed class PersonelBordroSabitleri
    {
        public int Id { get; set; }
        public string? SirketKodu { get; set; }
        public int Yil { get; set; }
        public int Ay { get; set; }
        public decimal? AsgariUcret16YasBuyukler { get; set; }
        public decimal? AylikPrimGunu { get; set; }
        public decimal? GunlukCalismaSaati { get; set; }
        public decimal? AylikCalismaSaati { get; set; }
        public decimal? SigortaPrimOranMalYaslilikVeOlumIsci { get; set; }
        public decimal? SigortaPrimOranGenelSaglikIsci { get; set; }
        public decimal? SigortaPrimOranIssizlikSigortaIsci { get; set; }
        public decimal? DamgaVergisiOrani { get; set; }
        public decimal? HarcirahYurtIciGunlukLimit { get; set; }
    }
    public sealed class PersonelKanunTanimlari { public int Id { get; set; } public string? Kodu { get; set; } public string? Adi { get; set; } }
    /// <summary>
    /// A month's timesheet of a person; GelirVergisiMatrahi is that month's income tax base, which
    /// the later months of the year add up.
    /// </summary>
    public sealed class PersonelPuantaj { public int Id { get; set; } public int PersonelId { get; set; } public int Yil { get; set; } public int Ay { get; set; } public decimal? GelirVergisiMatrahi { get; set; } }
    /// <summary>
    /// Worker's insurance rates of an insurance code (e.g. retired workers pay another rate).
    /// </summary>
    public sealed class PersonelSigortaKodlari { public int Id { get; set; } public string? Kodu { get; set; } public decimal? IsciPayiOrani { get; set; } public decimal? IssizlikIsciPayiOrani { get; set; } }
    public sealed class PersonelSSKGrupKodlari { public int Id { get; set; } public string? Kodu { get; set; } public string? Adi { get; set; } }
    public sealed class PersonelAile { public int Id { get; set; } public int PersonelId { get; set; } public string? Yakinlik { get; set; } }
}
