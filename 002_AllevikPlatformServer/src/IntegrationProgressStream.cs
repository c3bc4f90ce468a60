/*
 * Streams an integration action's progress to the HTTP client as newline-delimited JSON. The
 * action gets a writer callback for emitting progress objects, and its return value is sent last
 * as a "result" line. A failure becomes one "error" line with a user-facing message picked by
 * exception type. Cancellation through the request token ends the stream without any further line.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal static class IntegrationProgressStream
{
    internal static IResult Run(
        Func<Func<object, Task>, Task<object>> action,
        CancellationToken ct) =>
        Results.Stream(async stream =>
        {
            try
            {
                var result = await action(Write);
                await Write(new { type = "result", result });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Specific types are matched first; any other exception gets the generic message,
                // so its own text never reaches the client.
                var message = ex switch
                {
                    ErpAccessDeniedException => "Entegrasyon işlemi için yetkiniz bulunmuyor.",
                    CompanySelectionRequiredException => "Önce şirket seçin.",
                    SqlException sql when WebDatabaseErrors.MissingSchema(sql) => "Veritabanı güncelleme çalıştırınız.",
                    Allevik.Platform.Application.CardRuleException rule => rule.Message,
                    ArgumentException arg => arg.Message,
                    ArithmeticException => "Entegrasyon değerleri ERP sayısal aralığını aşıyor.",
                    _ => "Entegrasyon tamamlanamadı. Sonucu yenileyip kontrol edin.",
                };
                await Write(new { type = "error", error = message });
            }

            async Task Write(object value)
            {
                await JsonSerializer.SerializeAsync(stream, value, ErpDecimalJson.Api, ct);
                // One newline byte after each object keeps every JSON value on its own NDJSON
                // line. Flushing lets the client read each line as it is written.
                await stream.WriteAsync(new byte[] { 0x0A }, ct);
                await stream.FlushAsync(ct);
            }
        }, "application/x-ndjson");
}
