/*
 * Sets Active to false on rules of the given type. These are either the uids passed in or every
 * active rule found by query. The affected uids are returned as output so they can be switched
 * back on later.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Disable all Business Rules for Behavios or Validations.
	/// </summary>
	public class DisableBusinessRules
		: Procedure
	{
		private UniqueKey[] Uids;
		
		protected override void Invoke()
		{
			string type = (string) InputParameters["type"];

			if (InputParameters.ContainsKey("uids"))
			{
				Uids = ((List<UniqueKey>) InputParameters["uids"]).ToArray();
			}
			else
			{
				Uids = QueryHelper.GetUids(Map, type, new ComparisonCriterion(TypeStore.Join(type, "Active"), true));
			}

			// Loads all the uids in one call before each entity is fetched and changed in the
			// loop.
			Map.GetEntities(Uids);
			foreach (UniqueKey uid in Uids)
			{
				Map.GetEntity(uid).Properties["Active"].Value = false;
			}
		}

		protected override void GetOutputParameters(IDictionary<String, Object> parameters)
		{
			// Output is an array, while the uids input is read as a List.
			parameters.Add("uids", Uids);
		}
	}
}
