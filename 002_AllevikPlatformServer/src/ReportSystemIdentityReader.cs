/*
 * Reads the current company row and user row from the system database as report tables named
 * "Sirket" and "Kullanici". Both go through SqlReportTableReader.Read with a parameterized @id
 * filter.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class ReportSystemIdentityReader
{
    /// <summary>
    /// The null argument goes to Read's second parameter, and the caller's timeout is passed
    /// through unchanged.
    /// </summary>
    internal static Task<ReportDataTable>Company(SqlConnection system,int company,int timeout,CancellationToken ct)=>
        SqlReportTableReader.Read(system,null,"Sirket","SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Ulke,PostaKodu,Tel,Tel2,Fax,Vdairesi,VNo,TckNo,MersisNo,TicaretSicilNo,YetkiliAdi,YetkiliSoyadi,Email,InternetAdresi,FirmaLogo FROM dbo.Sirketler WHERE ID=@id",timeout,ct,("@id",company));
    internal static Task<ReportDataTable>User(SqlConnection system,int user,int timeout,CancellationToken ct)=>
        SqlReportTableReader.Read(system,null,"Kullanici","SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id",timeout,ct,("@id",user));
}
