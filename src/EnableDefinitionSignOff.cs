/*
 * Writes the Setting input into the DefinitionSignOff system setting of the entity named in the
 * Entity input.
 */
using System;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using System.Collections.Generic;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Set system settings to specified entries for DefinitionSignOff namespace.
	/// </summary>
	public class EnableDefinitionSignOff
		: Procedure
	{
		protected override void Invoke()
		{
			string entity = (string)InputParameters["Entity"];
			string setting = (string)InputParameters["Setting"];

			// For example, Entity "Audit" gives the key DefinitionSignOff.Audit; the setting is
			// stored as the given string.
			UniqueKey key = SystemSettingStore.GetUid(string.Format("DefinitionSignOff.{0}", entity));
			Map.GetEntity(key).Properties["SystemSetting.Value"].Value = setting;
		}

		protected override void GetOutputParameters(IDictionary<String, Object> parameters)
		{
		}
	}
}
