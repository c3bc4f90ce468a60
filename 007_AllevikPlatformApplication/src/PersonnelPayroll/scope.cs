/*
 * Holds one company's payroll data in memory and exposes it to calculation code through an
 * AsyncLocal slot, so the value a caller sets flows with its async context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Allevik.Platform.Application.PersonnelPayrollModel;

namespace Allevik.Platform.Application.PersonnelPayroll;

public sealed class Erp_EntitiyEntities : IDisposable
{
    public string Company { get; init; } = "";
    public List<Personel> Personel { get; init; } = [];
    public List<PersonelKanunTanimlari> PersonelKanunTanimlari { get; init; } = [];
    public List<PersonelBordroSabitleri> PersonelBordroSabitleri { get; init; } = [];
    public List<PersonelPuantaj> PersonelPuantaj { get; init; } = [];
    public List<PersonelSigortaKodlari> PersonelSigortaKodlari { get; init; } = [];
    public List<PersonelSSKGrupKodlari> PersonelSSKGrupKodlari { get; init; } = [];
    public List<PersonelAile> PersonelAile { get; init; } = [];
    /// <summary>
    /// Two sets of allowance totals are kept; Allowances returns the recalculated set only while
    /// UseRecalculatedAllowances is true, and the persisted set otherwise.
    /// </summary>
    public (decimal Eksi, decimal Fazla, decimal Ucretli) PersistedAllowances { get; init; }
    public (decimal Eksi, decimal Fazla, decimal Ucretli) RecalculatedAllowances { get; init; }
    internal bool UseRecalculatedAllowances { get; set; }
    internal (decimal Eksi, decimal Fazla, decimal Ucretli) Allowances =>
        UseRecalculatedAllowances ? RecalculatedAllowances : PersistedAllowances;
    public void Dispose()
    {
    }
}

internal static class PayrollScope
{
    internal static readonly AsyncLocal<Erp_EntitiyEntities?> Slot = new();
    /// <summary>
    /// Reading Current before a snapshot is placed in the slot throws InvalidOperationException
    /// rather than returning null.
    /// </summary>
    internal static Erp_EntitiyEntities Current => Slot.Value ?? throw new InvalidOperationException("Personel hesaplama verisi yüklenmedi.");
}

internal static class FormMenu
{
    /// <summary>
    /// Resolves the company through the current scope, so it throws outside a call that set the
    /// slot.
    /// </summary>
    internal static string SirketNo => PayrollScope.Current.Company;
}
