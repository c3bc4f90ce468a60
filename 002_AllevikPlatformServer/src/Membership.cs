/*
 * Data shapes for membership administration: an admin login holding a password, user and company
 * edits, and per-program permission grants that a user edit carries in Programs.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using System.Text.Json;

namespace Allevik.Platform.Server;

sealed record MembershipAdminLogin(string Password)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, so the password
    /// stays out of formatted or logged text.
    /// </summary>
    public override string ToString() => "Web App membership admin login (hidden)";
}
sealed record MembershipUserEdit(int Id, string Version, string Email, string Name, string Phone, string Password, bool Active, int[] CompanyIds, MembershipProgramGrant[] Programs)
{
    /// <summary>
    /// Same reason: the generated text would show Email, Phone and Password.
    /// </summary>
    public override string ToString() => "Web App membership user edit (private fields hidden)";
}
sealed record MembershipCompanyEdit(int Id, string Version, string Title,
    string TaxOffice, string TaxNumber, string Address, string Phone,
    int Package, bool Active, DateOnly? StartsOn, DateOnly? EndsOn,
    bool PaymentOverdue, int[] ErpCompanyIds);
sealed record MembershipProgramGrant(string Program, bool Oku, bool Ekle, bool Duzenle, bool Cikar);
