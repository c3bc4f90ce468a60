/*
 * Describes one cheque/note operation receipt: the type picks cheque versus note and receivable
 * versus debt, and the operation picks the step. Get validates the pair before building the
 * record. The properties then decide which customer and bank fields are shown, required or posted,
 * which card statuses and card types may be chosen, and the status a line moves to. Demand checks
 * an input receipt against the mode, and CustomerPosting returns the customer movement code and
 * its sign.
 */
using System;
using System.Linq;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application
{
    public sealed record ChequeOperationMode(int Type, int Operation)
    {
        /// <summary>
        /// Among supported types, 13 and 14 are notes and 3 and 4 are cheques.
        /// </summary>
        public bool Note => Type > 10;
        public bool Debt => Type is 4 or 14;
        public string Cards => Note ? "Senetler" : "Cekler";
        public int CardType => Debt ? 2 : 1;
        public bool CustomerPostingEnabled => Operation is 2 or 7;
        public bool CustomerSelected => CustomerPostingEnabled || Type == 13 && Operation == 8;
        public bool CustomerRequired => !Debt && CustomerPostingEnabled;
        public bool BankSelected => Debt ? Operation == 1 : Operation is 3 or 4 or 6;
        public bool BankRequired => Debt ? Operation == 1 : Operation == 3;
        public bool BankPosting => Debt ? Operation == 1 : Operation == 4;

        /// <summary>
        /// Cheques get 61 or 62 and notes get 63 or 64, with the second of each pair for debt.
        /// </summary>
        public int BankMovementType => !this.Note
            ? (Debt ? 62 : 61)
            : (Debt ? 64 : 63);

        /// <summary>
        /// Notes use the selected bank only for type 13 operation 3. Cheques use it when NextStatus
        /// yields 2 or 3, which happens for operation 3; other cases use the line's bank.
        /// </summary>
        public int HistoryBank(int selectedBank, int collectionBank, int lineBank, bool collateral)
            => Note
                ? Type == 13 && Operation == 3 ? selectedBank : lineBank
                : NextStatus(collateral) is 2 or 3
                    ? Operation == 3 ? selectedBank : collectionBank
                    : lineBank;

        /// <summary>
        /// Debt types allow status 1. Operations 1–3 allow 0, operation 7 allows 1, and the rest
        /// allow 3 for notes or 2 and 3 for cheques.
        /// </summary>
        public int[] InlineStatuses => Debt
            ? new[] { 1 }
            : Operation is 1 or 2 or 3
                ? new[] { 0 }
                : Operation == 7
                    ? new[] { 1 }
                    : Note ? new[] { 3 } : new[] { 2, 3 };

        public int[] GuideStatuses => InlineStatuses;
        public int GuideCardType => Type == 14 ? 1 : CardType;
        /// <summary>
        /// GuideStatuses equals InlineStatuses, so this is InlineStatuses with duplicates removed.
        /// </summary>
        public int[] AllowedStatuses => InlineStatuses.Concat(GuideStatuses).Distinct().ToArray();
        /// <summary>
        /// Type 14 accepts both card types; every other type accepts only CardType.
        /// </summary>
        public int[] AllowedCardTypes => Type == 14 ? new[] { 1, 2 } : new[] { CardType };

        /// <summary>
        /// Operation 3 yields 2 only for a cheque with collateral. Operation 8 is valid only for
        /// notes, and any other unmatched value throws.
        /// </summary>
        public int NextStatus(bool collateral) => Operation switch
        {
            1 or 4 => 8,
            2 => 9,
            3 when !Note && collateral => 2,
            3 => 3,
            5 => 4,
            6 or 7 => 0,
            8 when Note => 7,
            _ => throw new ArgumentException("İşlem türü geçersiz.")
        };

        public static bool Supported(int type) => type is 3 or 4 or 13 or 14;

        public static ChequeOperationMode Get(int type, int operation)
        {
            // The upper bound on operation is 2 for debt types 4 and 14, 8 for type 13 and 7 for
            // type 3.
            if (!Supported(type) || operation < 1 || operation > (type is 4 or 14 ? 2 : type == 13 ? 8 : 7))
                throw new ArgumentException("Çek/senet işlem bordrosu alt türü geçersiz.");
            return new(type, operation);
        }

        public void Demand(ChequeReceiptInput input)
        {
            // The header must match this mode. Status must be 0 or 1, the year at most 9998, and
            // there must be between 1 and 1000 lines.
            if (input.Type != Type || input.Operation != Operation || input.Id < 0
                || string.IsNullOrWhiteSpace(input.Number) || input.Number.Length > 50
                || string.IsNullOrWhiteSpace(input.Department)
                || CustomerRequired && input.CustomerId == 0
                || BankRequired && input.BankId == 0
                || input.CustomerId < 0 || input.BankId < 0
                || input.Status is < 0 or > 1
                || input.Date < new DateTime(1753, 1, 1) || input.Date.Year > 9998
                || input.NumberMode is not ("manual" or "standard" or "dynamic")
                || input.Lines is not { Length: > 0 and <= 1000 })
                throw new ArgumentException("İşlem bordrosunun başlık, hesap veya kalem bilgileri eksik.");
            // Lines must be non-null, with positive and distinct card ids, before each one is
            // checked on its own.
            if (input.Lines.Any(l => l is null || l.CardId <= 0) || input.Lines.GroupBy(l => l.CardId).Any(g => g.Count() > 1))
                throw new ArgumentException("İşlem bordrosuna kayıtlı kartlar birer kez seçilmelidir.");
            foreach (var line in input.Lines) ChequeReceiptRules.DemandLine(line);
        }

        /// <summary>
        /// Returns the movement type, debit flag and sign. Type 13 operation 2 gives (67, true, 1),
        /// while type 3 operation 2 gives (63, true, -1). The detailed flag matters only for cheque
        /// operation 7, which then gives 69.
        /// </summary>
        public (int CustomerType, bool CustomerDebit, int CustomerSign) CustomerPosting(bool detailed)
        {
            if (Note)
                return (Operation == 7 ? 60 : Debt ? 68 : 67, !Debt && Operation != 7, !Debt && Operation != 7 ? 1 : -1);
            return (Debt ? 64 : Operation == 7 && detailed ? 69 : 63,
                !Debt && Operation == 2,
                !Debt && Operation == 2 ? -1 : 1);
        }
    }
}
