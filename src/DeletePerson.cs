/*
 * Deletes one person, looked up by Name, together with the logins linked to it. Invoke resolves
 * the name to a uid, deletes each login whose Login.Person points to that uid, and then deletes
 * the person. A name with no match does nothing, and a failed query raises a TngException that
 * carries the query errors.
 */
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using System.Collections.Generic;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Delete respective person and release its logins.
	/// </summary>
	public class DeletePerson
		: Procedure
	{
		protected override void Invoke()
		{
			string person = GetParameter<string>("Person");

			UniqueKey personUid = GetUid(person);

			if (!object.Equals(personUid, null))
			{
				// Logins are deleted before the person they link to.
				foreach (ResultRow loginRow in GetLogins(personUid))
				{
					Map.DeleteEntity(loginRow.Uid);
				}

				Map.DeleteEntity(personUid);	
			}
		}

		protected override void GetOutputParameters(IDictionary<string, object> parameters)
		{
		}

		private UniqueKey GetUid(string person)
		{
			Query query = new Query("Person");
			query.Criteria.Add(new ComparisonCriterion("Person.Name", person));

			QueryResult result = Map.ExecuteQuery(query);
			if (result.IsOk)
			{
				if (result.Count != 0)
				{
					// Only the first match is used, so when two people share a name, a single call
					// deletes just one of them.
					return result[0].Uid;
				}
				else
				{
					return null;
				}
			}
			else
			{
				throw new TngException(string.Format(
					"DeletePerson could not execute query to fetch Person with Name of {0}", person), result.Errors);
			}
		}

		private QueryResult GetLogins(UniqueKey personUid)
		{
			Query query = new Query("Login");
			query.Criteria.Add(new LinkedUidCriterion(personUid, "Login.Person"));

			QueryResult result = Map.ExecuteQuery(query);
			if (result.IsOk)
			{
				return result;
			}
			else
			{
				throw new TngException(string.Format(
					"DeletePerson could not execute query to fetch logins for {0}", personUid), result.Errors);
			}
		}
	}
}
