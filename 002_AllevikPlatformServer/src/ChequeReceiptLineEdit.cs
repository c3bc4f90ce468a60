/*
 * Holds one receipt line edit with its action and date.
 */
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed record ChequeReceiptLineEdit(ChequeReceiptLine Line,string Action,DateTime Date);
