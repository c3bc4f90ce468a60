using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class BankVoucherStore
{
    /// <summary>
    /// The other parts read the constructor's values under these names.
    /// </summary>
    private SqlConnection amnq => connection;
    private SqlConnection Connection => connection;
    private BankVoucherContext amnr => context;
    private BankVoucherContext Access => context;
    private int amns => timeout;
    private int Settings => timeout;
    private Action amnt => verifySource;
    private BankInvoicePolicy? amnu => invoicePolicy;
    private Action? amnv => verifyInvoiceSource;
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
