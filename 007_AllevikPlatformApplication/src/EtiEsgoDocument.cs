/*
 * Immutable document record whose computed properties derive a collection flag, a type code,
 * references and a batch key from Mode and its two number fields.
 */
namespace Allevik.Platform.Application;

public sealed record EtiEsgoDocument( int Id, int Mode, string Number, string DocumentNumber, DateTime Date, DateTime Due, bool DateFallback, bool DueFallback, string Customer, string CustomerName, string Salesperson, string Warehouse, string Payment, string Description, decimal SourceTotal, EtiEsgoTransaction[] Transactions )
{
    public Boolean Collection => ( Mode == 2 || Mode == 3 );
    /// <summary>
    /// Modes 2, 3 and any unlisted value map to 0, so Mode 4 yields 6.
    /// </summary>
    public Int16 Type => Mode switch
    {
        0 => 8,
        1 => 1,
        4 => 6,
        5 => 3,
        _ => 0
    };
    public String Reference => ( Mode == 3 ? "Eti-N-" : "Eti-" ) + this.Customer + "_" + this.Number;
    public String BatchKey => ( this.Number ?? "" ).Trim() + "|" + ( this.DocumentNumber ?? "" ).Trim();
    /// <summary>
    /// Prefers DocumentNumber and falls back to Number; RecordReference below reverses this order.
    /// </summary>
    public String RecordNumber => String.IsNullOrEmpty( DocumentNumber ) ? this.Number ?? "" : this.DocumentNumber;
    public Boolean HasNumber => !String.IsNullOrEmpty( ( this.Number ?? "" ).Trim() ) || !String.IsNullOrEmpty( ( this.DocumentNumber ?? "" ).Trim() );
    public String RecordReference => String.IsNullOrEmpty( this.Number ) ? this.DocumentNumber ?? "" : this.Number;
}
