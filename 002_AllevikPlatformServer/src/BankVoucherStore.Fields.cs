using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class BankVoucherStore
{
    /// <summary>
    /// Runs after a loan payment with fee invoices is written; when unset the connection is checked instead.
    /// </summary>
    private Action? afterPaymentFinanceCommit;

    /// <summary>
    /// A save must run on an open connection; a callback that closed it stops the commit.
    /// </summary>
    private void AssertOpen()
    {
        if (connection.State != System.Data.ConnectionState.Open) throw new InvalidOperationException("Banka fişi bağlantısı kapalı; işlem geri alındı.");
    }
}
