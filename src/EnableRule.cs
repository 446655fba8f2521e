/*
 * Activates or deactivates one business rule through BusinessRulesHelper, given its type name,
 * GUID string and Active flag.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Enable or Disable behavior type.
	/// </summary>
	public class EnableRule
		: Procedure
	{
		protected override void Invoke()
		{
			string type = (string) InputParameters["Type"];
			// The GUID arrives as a string and is parsed by new Guid, which throws on a malformed
			// value.
			string guid = (string) InputParameters["Guid"];
			bool active = (bool) InputParameters["Active"];

			BusinessRulesHelper.ActivateBusinessRule(Map, type, new Guid(guid), active);
		}

		protected override void GetOutputParameters(IDictionary<String, Object> parameters)
		{
		}
	}
}
