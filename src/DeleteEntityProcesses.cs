/*
 * Removes inactive EntityProcess records that are not referenced from twelve other types. It
 * collects the uids reached through each type's process or scope path, then removes each inactive
 * process whose uid is not among them. Restriction rules are off during the removals and are
 * turned back on afterwards, also when a removal throws.
 */
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using System.Linq;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Delete EntityProcesses which are no longer active.
	/// </summary>
	public class DeleteEntityProcesses
		: Customization
	{
		protected override void DoWork()
		{
			ProcedureResult result = EntityServiceHelper.DisableBusinessRules(EntityService, "Restriction");

			try
			{
				// The keeper list is built in full before any removal; duplicate uids do no harm,
				// since only membership is checked.
				List<UniqueKey> keepers = new List<UniqueKey>();
				keepers.AddRange(GetKeepers("Action", "Action.EntityProcess"));
				keepers.AddRange(GetKeepers("Attachment", "Attachment.EntityProcess"));
				keepers.AddRange(GetKeepers("Audit", "Audit.Scope"));
				keepers.AddRange(GetKeepers("EntityAssignment", "EntityAssignment.Processes"));
				keepers.AddRange(GetKeepers("EntityObjective", "EntityObjective.EntityProcess"));
				keepers.AddRange(GetKeepers("EntityProcessPeriod", "EntityProcessPeriod.EntityProcess"));
				keepers.AddRange(GetKeepers("Finding", "Finding.EntityProcess"));
				keepers.AddRange(GetKeepers("Incident", "Incident.Scope"));
				keepers.AddRange(GetKeepers("KeyIssue", "KeyIssue.Scope"));
				keepers.AddRange(GetKeepers("Note", "Note.EntityProcess"));
				keepers.AddRange(GetKeepers("Objective", "Objective.EntityProcess"));
				keepers.AddRange(GetKeepers("Problem", "Problem.Scope"));

				foreach (UniqueKey uid in GetUids())
				{
					// For example, an inactive process referenced only by a Note is in the list
					// and is kept.
					if (!keepers.Contains(uid))
					{
						EntityState es = new EntityState(uid);
						es.Uid.ChangeCue = UidChangeCue.Remove;
						EntityServiceHelper.SaveEntity(EntityService, es);
					}
				}
			}
			finally
			{
				// Rules are re-enabled also when a removal fails.
				EntityServiceHelper.EnableBusinessRules(EntityService, result);
			}
		}

		/// <summary>
		/// For every row of the given type, selects the uid found at the end of the path, stored
		/// under the column name uid.
		/// </summary>
		private IEnumerable<UniqueKey> GetKeepers(string mid, string path)
		{
			List<UniqueKey> keepers = new List<UniqueKey>();

			Query query = new Query(mid, QueryType.Select);
			query.Properties.Add(QueryPropertyGroup.BuildFromPath(path, "uid", true));
			foreach (ResultRow row in EntityServiceHelper.ExecuteQuery(EntityService, query))
			{
				keepers.Add(row.Uids["uid"]);
			}

			return keepers;
		}

		/// <summary>
		/// Only processes whose Active is false are candidates, so active processes are never
		/// removed here.
		/// </summary>
		private IEnumerable<UniqueKey> GetUids()
		{
			Query query = new Query("EntityProcess");
			query.Criteria.Add(new ComparisonCriterion("EntityProcess.Active", ValueFactory.NewValue("boolean", false)));

			return EntityServiceHelper.ExecuteQuery(EntityService, query).GetUids();
		}
	}
}
