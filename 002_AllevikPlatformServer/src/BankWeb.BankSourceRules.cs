/*
 * Exposes four parameterless verification calls and a constructor that takes the web host
 * environment, none of which reads or keeps any state.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Allevik.Platform.Server;

namespace Allevik.Platform.Server;

sealed class BankSourceRules
{
   public BankSourceRules(IWebHostEnvironment environment)
   {
   }

   internal void VerifyLive()
   {
   }

   internal void VerifyVouchers()
   {
   }

   internal void VerifyInvoices()
   {
   }

   internal void VerifyCards()
   {
   }
}
