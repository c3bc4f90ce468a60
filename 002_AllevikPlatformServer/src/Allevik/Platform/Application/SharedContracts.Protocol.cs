using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

[JsonSerializable(typeof(CrmVisitData))]
[JsonSerializable(typeof(CurrencyTypeSave))]
[JsonSerializable(typeof(CurrencyTypeCommand))]
[JsonSerializable(typeof(CurrencyTypeDocumentRequest))]
internal sealed partial class AllevikJsonContext : JsonSerializerContext;
