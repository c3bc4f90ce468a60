/*
 * Carries a computed plan (its state, any new customer or material values, resolved invoice lines,
 * errors, company and effective date) and derives a version string from the whole record.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server
{
	/// <summary>
	/// Version is recomputed on every read, so it reflects the current contents of the dictionaries
	/// and arrays.
	/// </summary>
	internal sealed record PelbetraPlan(
		PelbetraState State,
		Dictionary<string, object> NewCustomer,
		Dictionary<string, object> NewMaterial,
		SimpleInvoiceResolvedLine[] Lines,
		string[] Errors,
		Dictionary<string, object> Company,
		DateTime EffectiveDate)
	{
		/// <summary>Change token for this plan, hashed from its values.</summary>
		internal string Version => IntegrationRecordValues.Hash(this);
	}
}
