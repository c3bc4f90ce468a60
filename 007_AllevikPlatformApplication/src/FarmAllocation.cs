using System;

namespace Allevik.Platform.Application;

/// <summary>Çiftlik muhasebesinde bir hayvanın alış, doğum ve durum tarihleri.</summary>
public sealed record FarmAnimalPeriod(
    int Id,
    DateTime? Purchase,
    DateTime? Birth,
    int Status,
    DateTime? StatusDate
);

/// <summary>Bir hayvana düşen dönem, gün sayısı ve tutar.</summary>
public sealed record FarmAllocation(
    int AnimalId,
    DateTime Start,
    DateTime End,
    decimal Days,
    decimal Amount
);
