namespace Allevik.Platform.Server;

/// <summary>An order as read for editing and printing: header row, line rows and linked documents.</summary>
internal sealed record OrderGraph(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines,
    List<Dictionary<string, object?>> Documents);

/// <summary>A quote as its editor read it; Version is compared when the converted order is saved.</summary>
internal sealed record QuoteEditorGraph(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, string Version);

/// <summary>The quote an order draft was converted from, with the quote lines it took.</summary>
internal sealed record QuoteOrderReference(int QuoteId, string Version, int[] LineIds);
