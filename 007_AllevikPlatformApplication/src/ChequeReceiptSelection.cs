/*
 * Builds the card selection setup for a receipt. Opening types 1/11 and 2/12 get a fixed status
 * list of 0, with selection disabled for 1/11. Operation types take their statuses, card types and
 * guide title from ChequeOperationMode.
 */
namespace Allevik.Platform.Application
{
    // Çek ve senet işlem bordrolarının açılış ve durum listelerinin ortak kuralı.
    public sealed record ChequeReceiptSelection(bool Enabled,
        int InlineType, int[] InlineStatuses, int GuideType, int[] GuideStatuses,
        string GuideTitle = "")
    {
        public static ChequeReceiptSelection For(int type, int operation)
        {
            // These types are handled before Get, which would throw for them.
            if (type is 1 or 11) return new(false, 1, new[] { 0 }, 1, new[] { 0 });
            if (type is 2 or 12) return new(true, 1, new[] { 0 }, 1, new[] { 0 },
                type == 2 ? "Portföydeki Çekler" : "Portföydeki Senetler");
            var o = ChequeOperationMode.Get(type, operation);
            // The title depends on the type first, then the operation; for example, type 13
            // operation 7 gives "Ciro Edilen Senetler".
            var title = type == 4 ? "Borç Çekler"
                : type == 14 ? "Senetler"
                : operation is 1 or 2 or 3 ? "Portföydeki " + (o.Note ? "Senetler" : "Çekler")
                : operation == 7 ? "Ciro Edilen " + (o.Note ? "Senetler" : "Çekler")
                : o.Note ? "Tahsile Verilen Senetler" : "Tahsile, Teminata Verilen Çekler";
            return new(true, o.CardType, o.InlineStatuses, o.GuideCardType, o.GuideStatuses, title);
        }
    }
}
