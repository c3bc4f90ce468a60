using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Pairs a local bank account with the live bank's account list. "vomsis" matches by integration
/// id alone; other providers also need the same non-blank bank id. Balance and date come along
/// only when the match is ready.
/// </summary>
internal static class BankLiveMatcher
{
    internal static BankLiveMatch Match(BankLiveBalanceRow account, IReadOnlyList<BankLiveAccount> remote, string provider)
    {
        var candidates = remote.Where(r => account.IntegrationId == r.Id && (provider == "vomsis" || !string.IsNullOrWhiteSpace(account.BankId) && account.BankId == r.BankId)).ToArray();
        // A mapping used by more than one card is ambiguous even when the bank returns one account.
        var copies = provider == "vomsis" ? account.MappingCopies : account.BankMappingCopies;
        var status = string.IsNullOrWhiteSpace(account.IntegrationId) ? "Hesap eşleştirilmemiş"
            : copies > 1 || candidates.Length > 1 ? "Birden fazla hesap eşleşiyor"
            : candidates.Length == 0 ? "Serviste hesap bulunamadı"
            : string.IsNullOrWhiteSpace(account.Currency) || BankLiveMatchingRules.NormalizeCurrency(account.Currency) != BankLiveMatchingRules.NormalizeCurrency(candidates[0].Currency) ? "Döviz türü uyuşmuyor"
            : candidates[0].BankDate < account.StoredDate ? "Banka veri tarihi eski"
            : "Hazır";
        var ready = status == "Hazır";
        return new(account, ready ? candidates[0].Balance : null, ready ? candidates[0].BankDate : null, status);
    }
}
