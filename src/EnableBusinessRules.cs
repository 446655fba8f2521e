using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Enable Business Rules for Behavios and Validations.
	/// </summary>
	public class EnableBusinessRules
		: Procedure
	{
		private const string INVALID_READ_ERROR_NAME = "InvalidRead";
		
		protected override void Invoke()
		{
			// The input must be the UniqueKey array that DisableBusinessRules returns.
			UniqueKey[] uids = (UniqueKey[])InputParameters["uids"];

			Map.GetEntities(uids);
			foreach (UniqueKey uid in uids)
			{
				EntityModel entity = Map.GetEntity(uid);
				if (entity.IsOk)
				{
					entity.Properties["Active"].Value = true;
				}
				else
				{
					// ignore 'invalid read' and release it, other errors are deliberatly unhandled as they must be very serious indeed
					if (entity.Errors.Count == 1 && entity.Errors[0].Name == INVALID_READ_ERROR_NAME)
					{
						Map.ReleaseEntity(uid);
					}
				}
			}
		}

		protected override void GetOutputParameters(IDictionary<String, Object> parameters)
		{
		}
	}
}
