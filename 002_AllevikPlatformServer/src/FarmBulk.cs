/*
 * Immutable record grouping a bulk entry's location, range, count, species, status and purchase
 * costs.
 */
using System;

namespace Allevik.Platform.Server;
internal sealed record FarmBulk(
    string Country,
    string Province,
    string Start,
    int Length,
    int Count,
    string Name,
    int SpeciesId,
    int Status,
    DateTime Purchase,
    decimal Price,
    decimal Taxes);
