/*
 * Holds calendar filter flags, all off by default, and a color number.
 */
namespace Allevik.Platform.Application;
public sealed record ErpCalendarOptions(bool Financial=false,bool Planned=false,bool Notes=false,bool Other=false,bool Appointments=false,bool Dbs=false,bool Grouped=false,int Color=0);
