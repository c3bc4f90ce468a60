/*
 * Collects one company's personnel, payroll constants, work, shift and attendance records as
 * arrays. Each array starts empty rather than null.
 */
namespace Allevik.Platform.Application;

public sealed class PersonnelDailySnapshot : IDisposable
{
    public string Company { get; set; }
    public PersonnelPayrollModel.Personel[] Personel { get; set; } = [];
    public PersonnelPayrollModel.PersonelBordroSabitleri[] PersonelBordroSabitleri { get; set; } = [];
    public PersonnelDailyModel.PersonelCalismaMain[] PersonelCalismaMain { get; set; } = [];
    public PersonnelDailyModel.PersonelCalisma[] PersonelCalisma { get; set; } = [];
    public PersonnelDailyModel.PersonelVardiya[] PersonelVardiya { get; set; } = [];
    public PersonnelDailyModel.PersonelDevamKontrolMerkezKayitlari[] PersonelDevamKontrolMerkezKayitlari { get; set; } = [];
    public void Dispose() { }
}
