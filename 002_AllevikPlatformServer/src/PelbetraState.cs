/*
 * Groups thirteen values in one positional record: key-value maps with nullable values, material
 * and barcode map lists, match strings, an account code and number options; record equality
 * compares these collections by reference.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record PelbetraState(
    Dictionary<string, object?> Customer,
    Dictionary<string, object?> Branch,
    Dictionary<string, object?> Sales,
    Dictionary<string, object?> Warehouse,
    Dictionary<string, object?> Project,
    Dictionary<string, object?> Existing,
    List<Dictionary<string, object?>> Materials,
    List<string> Matches,
    List<Dictionary<string, object?>> Barcodes,
    Dictionary<string, object?> Account,
    string AccountCode,
    Dictionary<string, object?> Payment,
    ErpNumberOption[] Numbers);
