/*
 * Immutable data carriers for material voucher printing, generated voucher PDFs, quick stock
 * movements, posting removal and external service options, plus an HTTP client whose static helper
 * checks and normalizes a service base address. Each record takes positional parameters that seed
 * private readonly fields, and the hand-written properties read those fields, so `with`
 * expressions and object initializers can still replace values through the init accessors. The
 * records hold values only and check nothing, so any validation happens before construction. The
 * address helper is static and does not depend on the client's stored HttpClient.
 */
namespace Allevik.Platform.Server
{
    /// <summary>
    /// Pairs a report data snapshot with a version and a number; because the properties are
    /// declared explicitly, the synthesized record equality compares the three private fields.
    /// </summary>
    internal sealed record MaterialVoucherPrintData(Allevik.Platform.Application.ReportDataSnapshot Snapshot, string Version, string Number)
    {
        private readonly Allevik.Platform.Application.ReportDataSnapshot snapshot = Snapshot;

        public Allevik.Platform.Application.ReportDataSnapshot Snapshot
        {
            get
            {
                return snapshot;
            }
            init
            {
                snapshot = value;
            }
        }

        private readonly string version = Version;

        public string Version
        {
            get
            {
                return version;
            }
            init
            {
                version = value;
            }
        }

        private readonly string number = Number;

        public string Number
        {
            get
            {
                return number;
            }
            init
            {
                number = value;
            }
        }
    }
    /// <summary>
    /// Holds rendered voucher bytes; the positional order is Number then Version, the reverse of
    /// the print data record, so positional construction must follow this order. Record equality
    /// compares the byte array by reference, so two PDFs with identical bytes in different arrays
    /// are not equal.
    /// </summary>
    internal sealed record MaterialVoucherPdf(byte[] Content, string Number, string Version)
    {
        private readonly byte[] content = Content;

        public byte[] Content
        {
            get
            {
                return content;
            }
            init
            {
                content = value;
            }
        }

        private readonly string number = Number;

        public string Number
        {
            get
            {
                return number;
            }
            init
            {
                number = value;
            }
        }

        private readonly string version = Version;

        public string Version
        {
            get
            {
                return version;
            }
            init
            {
                version = value;
            }
        }
    }
    /// <summary>
    /// Describes one quick material movement; Type, WarehouseId and UnitSequence are plain integers
    /// with no range check here, and StockWarningConfirmed defaults to false when the caller omits
    /// it.
    /// </summary>
    internal sealed record MaterialQuickMovement(int MaterialId, int Type, System.DateTime Date, string Department, int WarehouseId, int UnitSequence, decimal Quantity, decimal BasePrice, string Description, string Scope, bool StockWarningConfirmed = false)
    {
        private readonly int materialId = MaterialId;

        public int MaterialId
        {
            get
            {
                return materialId;
            }
            init
            {
                materialId = value;
            }
        }

        private readonly int type = Type;

        public int Type
        {
            get
            {
                return type;
            }
            init
            {
                type = value;
            }
        }

        private readonly System.DateTime date = Date;

        public System.DateTime Date
        {
            get
            {
                return date;
            }
            init
            {
                date = value;
            }
        }

        private readonly string department = Department;

        public string Department
        {
            get
            {
                return department;
            }
            init
            {
                department = value;
            }
        }

        private readonly int warehouseId = WarehouseId;

        public int WarehouseId
        {
            get
            {
                return warehouseId;
            }
            init
            {
                warehouseId = value;
            }
        }

        private readonly int unitSequence = UnitSequence;

        public int UnitSequence
        {
            get
            {
                return unitSequence;
            }
            init
            {
                unitSequence = value;
            }
        }

        private readonly decimal quantity = Quantity;

        public decimal Quantity
        {
            get
            {
                return quantity;
            }
            init
            {
                quantity = value;
            }
        }

        private readonly decimal basePrice = BasePrice;

        public decimal BasePrice
        {
            get
            {
                return basePrice;
            }
            init
            {
                basePrice = value;
            }
        }

        private readonly string description = Description;

        public string Description
        {
            get
            {
                return description;
            }
            init
            {
                description = value;
            }
        }

        private readonly string scope = Scope;

        public string Scope
        {
            get
            {
                return scope;
            }
            init
            {
                scope = value;
            }
        }

        private readonly bool stockWarningConfirmed = StockWarningConfirmed;

        public bool StockWarningConfirmed
        {
            get
            {
                return stockWarningConfirmed;
            }
            init
            {
                stockWarningConfirmed = value;
            }
        }
    }
    /// <summary>
    /// Pairs a voucher store with the source posting preview to remove, so both travel together as
    /// one value.
    /// </summary>
    internal sealed record MaterialPostingRemoval(AccountingVoucherStore Store, SourcePostingPreview Posting)
    {
        private readonly AccountingVoucherStore store = Store;

        public AccountingVoucherStore Store
        {
            get
            {
                return store;
            }
            init
            {
                store = value;
            }
        }

        private readonly SourcePostingPreview posting = Posting;

        public SourcePostingPreview Posting
        {
            get
            {
                return posting;
            }
            init
            {
                posting = value;
            }
        }
    }
    /// <summary>
    /// Harici Maya servisine erişen HTTP istemcisi. HttpClient örneği
    /// dışarıdan verilir.
    /// </summary>
    internal sealed partial class MayaClient
    {
        /// <summary>
        /// Stores the HttpClient exactly as given; the constructor makes no null check.
        /// </summary>
        private System.Net.Http.HttpClient http;
        public MayaClient(System.Net.Http.HttpClient http)
        {
            this.http = http;
        }
        /// <summary>
        /// Returns an absolute http or https base URI ending in exactly one slash, or throws
        /// ArgumentException; value must not be null, since TrimEnd is called on it directly.
        /// </summary>
        internal static System.Uri Address(string value)
        {
            System.Uri uri;
            bool invalid = !System.Uri.TryCreate(value.TrimEnd('/') + "/", System.UriKind.Absolute, out uri);
            bool rejected = invalid;
            if (!rejected)
            {
                string scheme = uri.Scheme;
                bool supported;
                if (scheme == "http" || scheme == "https")
                {
                    supported = true;
                }
                else
                {
                    supported = false;
                }
                rejected = !supported;
            }
            if (rejected || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "")
            {
                throw new System.ArgumentException("Maya servis adresi geçersiz.");
            }
            return uri;
        }
    }
    /// <summary>
    /// Department, project and depot strings passed to the service along with a POS flag that
    /// defaults to true when omitted.
    /// </summary>
    internal sealed record MayaOptions(string Department, string Project, string Depot, bool DefaultPos = true)
    {
        private readonly string department = Department;

        public string Department
        {
            get
            {
                return department;
            }
            init
            {
                department = value;
            }
        }

        private readonly string project = Project;

        public string Project
        {
            get
            {
                return project;
            }
            init
            {
                project = value;
            }
        }

        private readonly string depot = Depot;

        public string Depot
        {
            get
            {
                return depot;
            }
            init
            {
                depot = value;
            }
        }

        private readonly bool defaultPos = DefaultPos;

        public bool DefaultPos
        {
            get
            {
                return defaultPos;
            }
            init
            {
                defaultPos = value;
            }
        }
    }
}
