/*
 * Two positional records carry import data: a ticket with scope, input, plan text, times and a
 * nonce, and a plan of field dictionaries plus proposal lines.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server
{
   /// <summary>
   /// Record equality compares all six values, so tickets match only when nonce and both times also
   /// match.
   /// </summary>
   internal sealed record LantekNewImportTicket(string Scope, string Input, string Plan, DateTime Clock, string Nonce, DateTime Expires);

   /// <summary>
   /// Generated equality compares the dictionaries and arrays by reference, not by contents.
   /// </summary>
   internal sealed record LantekNewImportPlan(
      Dictionary<string, object?> Request,
      Dictionary<string, object?> Customer,
      Dictionary<string, object?> Material,
      Dictionary<string, object?>[] Linked,
      LantekNewProposalLine[] Lines,
      string Stamp);
}
