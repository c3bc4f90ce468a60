namespace Allevik.Platform.Server;

/// <summary>A layout to copy or make default: its name, bytes, direct-copy and standard flags and copies.</summary>
internal sealed record ReportLayoutSource(string Name, byte[] Bytes, bool DirectCopy, bool Standard, int Copies);
