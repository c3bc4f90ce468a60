/*
 * Verify returns at once; the constructor keeps nothing from the environment.
 */
using Microsoft.AspNetCore.Hosting;

namespace Allevik.Platform.Server;

sealed class CashSourceRules
{
   public CashSourceRules(IWebHostEnvironment environment)
   {
   }

   internal void Verify()
   {
   }
}
