/*
 * Holds a Medica list request: mode, date range, token and options.
 */
namespace Allevik.Platform.Server;
using Application;
using System;

internal sealed record MedicaList(int Mode, DateTime Start, DateTime End, string Token, Application.MedicaOptions Options)
{
    /// <summary>
    /// Keeps Token out of the synthesized record ToString output.
    /// </summary>
    public override string ToString() => "Medica request (credentials hidden)";
}
