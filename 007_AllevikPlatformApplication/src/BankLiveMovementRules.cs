/*
 * Guards state changes on a live bank movement. Restore always passes, and cancel is refused once
 * matched or linked. Mark and unmark need a movement that is not cancelled, linked or partial.
 * Violations throw CardRuleException with 400 for an unknown action and 409 for conflicts.
 */
namespace Allevik.Platform.Application;

public static class BankLiveMovementRules
{
    public static void ValidateStateChange(string action, bool matched, bool cancelled, bool linked, bool partial)
    {
        if (action is not ("mark" or "unmark" or "cancel" or "restore"))
        {
            throw new CardRuleException("Geçersiz canlı hareket komutu.", 400);
        }

        if (action == "restore")
        {
            return;
        }

        if (action == "cancel")
        {
            if (matched || linked)
            {
                throw new CardRuleException("Eşlenmiş hareket iptal edilemez. Önce eşlemeyi kaldırınız.", 409);
            }

            return;
        }

        // Only mark and unmark reach here.
        if (cancelled)
        {
            throw new CardRuleException("İptal edilmiş hareket entegre edilemez.", 409);
        }

        if (linked || partial)
        {
            throw new CardRuleException("Belgeye bağlı veya parçalı hareketin ilgili eşleştirme akışını kullanın.", 409);
        }
    }
}
