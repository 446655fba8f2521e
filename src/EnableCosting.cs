/*
 * Runs AddCostingBehaviors and then AddCostingValidations, in that order and with no parameters.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Enable Costing Business Rules.
	/// </summary>
	public class EnableCosting
		: Customization
	{
		protected override void DoWork()
		{
			List<string> procedures = new List<string>();
			procedures.Add("AddCostingBehaviors");
			procedures.Add("AddCostingValidations");

			foreach (string procedure in procedures)
			{
				EntityServiceHelper.ExecuteProcedure(EntityService, procedure, null);
			}
		}
	}
}
