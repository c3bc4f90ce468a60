namespace Allevik.Platform.Server;

// Uyumsoft e-document services the server registers.
internal sealed class UyumsoftEInvoiceApi;
internal sealed class UyumsoftETransportApi;
internal sealed class UyumsoftMailbox;
