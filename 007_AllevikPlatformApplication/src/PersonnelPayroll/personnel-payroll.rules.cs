/*
 * Payroll helpers that each place one in-memory snapshot in PayrollScope.Slot for the length of
 * the call and restore the earlier value in a finally block. This lets PuantajHesaplayici read
 * that snapshot while nested callers keep their own. ConvertSalary turns a salary between gross
 * and net. Minimum derives the minimum wage for a month, day or hour.
 */
using System;
using System.Linq;
using Allevik.Platform.Application.PersonnelPayrollModel;

namespace Allevik.Platform.Application.PersonnelPayroll;

public static class PersonnelPayrollRules
{
    public static decimal ConvertSalary(Erp_EntitiyEntities snapshot, int id, decimal salary, int netGross, int month, int year)
    {
        // Saving the prior slot value first lets calls nest; without the finally restore, a thrown
        // calculation would leave this snapshot in place for later code on the same flow.
        var current = PayrollScope.Slot.Value;
        PayrollScope.Slot.Value = snapshot;
        decimal result;
        try
        {
            // netGross 0 calls BruttenNetTutarGetir, 1 calls NettenBrutTutarGetir, and any other
            // value throws before a calculation runs.
            decimal converted = netGross switch
            {
                0 => PuantajHesaplayici.BruttenNetTutarGetir(salary, month, year, id, 0),
                1 => PuantajHesaplayici.NettenBrutTutarGetir(salary, month, year, id, 0),
                _ => throw new ArgumentException("Net / Brüt seçimi geçersiz.")
            };
            // A zero or negative result counts as no answer, and the input salary is returned
            // unchanged.
            result = converted > 0 ? converted : salary;
        }
        finally
        {
            PayrollScope.Slot.Value = current;
        }
        return result;
    }

    public static decimal Minimum(Erp_EntitiyEntities snapshot, int id, int netGross, int kind)
    {
        // Takes the newest constants row, by year then month, for the snapshot's company that has
        // a minimum wage set; with no row, 33030, 30 days and 7.5 hours are used.
        PersonelBordroSabitleri? constant = snapshot.PersonelBordroSabitleri.Where(c => c.SirketKodu == snapshot.Company && c.AsgariUcret16YasBuyukler.HasValue)
            .OrderByDescending(c => c.Yil).ThenByDescending(c => c.Ay).FirstOrDefault();
        decimal month = constant?.AsgariUcret16YasBuyukler ?? 33030;
        decimal primDays = constant?.AylikPrimGunu ?? 30;
        decimal daySeconds = constant?.GunlukCalismaSaati ?? 7.5m;
        if (primDays <= 0) primDays = 30; if (daySeconds <= 0) daySeconds = 7.5m;
        // Monthly hours fall back to days times daily hours, 30 × 7.5 = 225 with the defaults.
        decimal monthSeconds = constant?.AylikCalismaSaati ?? primDays * daySeconds;
        if (monthSeconds <= 0) monthSeconds = primDays * daySeconds;
        // kind 0 keeps the monthly figure, 1 divides by days and 2 by monthly hours; for example,
        // 33030 / 30 = 1101 per day.
        decimal periodFactor = kind switch { 0 => 1, 1 => primDays, 2 => monthSeconds, _ => 1 };
        if (netGross == 1)
        {
            return month / periodFactor;
        }
        if (netGross != 0)
        {
            throw new ArgumentException("Net / Brüt seçimi geçersiz.");
        }
        // For a positive id the full payroll run supplies the net; Single throws if the id is
        // missing or repeated, and a net of zero or less falls through to the formula below.
        if (id > 0)
        {
            var current = PayrollScope.Slot.Value;
            PayrollScope.Slot.Value = snapshot;
            try
            {
                Personel personel = snapshot.Personel.Single(p => p.PersonelId == id);
                BordroHesaplamaSonucu result = PuantajHesaplayici.TamBordroHesapla(id, constant?.Ay ?? DateTime.Today.Month,
                    constant?.Yil ?? DateTime.Today.Year, month, 225, 0, 0, 0, 0, 0, 0, personel.KanunId ?? 0, 0, 0, 0, 0, 0);
                if (result.NetUcret > 0)
                {
                    return result.NetUcret / periodFactor;
                }
            }
            finally
            {
                PayrollScope.Slot.Value = current;
            }
        }
        // Rate-based net with default rates of 9, 5 and 1 percent: 33030 − 33030 × 14 / 100 =
        // 28405.8, less 330.3, gives 28075.5 for kind 0.
        decimal gross = month;
        decimal convertedGross = month;
        decimal sskRate = constant?.SigortaPrimOranMalYaslilikVeOlumIsci ?? 9;
        decimal hlRate = constant?.SigortaPrimOranGenelSaglikIsci ?? 5;
        decimal issizlikRate = constant?.SigortaPrimOranIssizlikSigortaIsci ?? 1;
        decimal fallbackNet = gross - convertedGross * (sskRate + hlRate) / 100;
        decimal taxBase = month;
        return (fallbackNet - taxBase * issizlikRate / 100) / periodFactor;
    }
}
