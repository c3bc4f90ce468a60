/*
 * Carries a key and an integer status alongside the exception message, both set at construction
 * and exposed read-only.
 */
using System;

namespace Allevik.Platform.Server
{
    internal sealed class DealerInvoiceWarningException : Exception
    {
        string key; int status;
        public DealerInvoiceWarningException(string key, string message, int status) : base(message) { this.key = key; this.status = status; }
        internal string Key => key; internal int Status => status;
    }
}
