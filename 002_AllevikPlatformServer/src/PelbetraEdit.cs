/*
 * Defines two immutable records with value equality: a ticket paired with a record number, and a
 * document snapshot with its options and metadata.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record PelbetraEdit(string Ticket, string RecordNumber);

internal sealed record PelbetraSnapshot(
    PelbetraDocument Document,
    PelbetraOptions Options,
    PelbetraCariSatir Auxiliary,
    string State,
    string Authority,
    long Expiry,
    string Nonce);
