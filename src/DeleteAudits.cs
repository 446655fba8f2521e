/*
 * Removes the audits matched by criteria read from Config.xml in the customization's directory,
 * together with the findings whose ParentAudit matches the same criteria. DoWork loads the
 * criteria into a field and turns off Restriction and Validation rules. It then deletes findings
 * before audits and turns the rules back on in reverse order.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Delete specific Audits and their respective resources in system.
	/// </summary>
	public class DeleteAudits
		: Customization
	{
		private const string CONFIG_FILE_NAME = "Config.xml";

		private const string CRITERIA_TAG = "Criteria";

		private CriteriaGroup Criteria;

		protected override void DoWork()
		{
			GetConfiguration();

			ProcedureResult restrictionResult = EntityServiceHelper.DisableBusinessRules(EntityService, "Restriction");
			ProcedureResult validationResult = EntityServiceHelper.DisableBusinessRules(EntityService, "Validation");

			try
			{
				// Findings go first because their criteria are re-rooted on the
				// Finding.ParentAudit path, so they can only match while the parent audits still
				// exist.
				Delete("Finding", CriteriaGroup.BuildFromPath("Finding.ParentAudit", Criteria));			
				Delete("Audit", Criteria);
			}
			finally
			{
				// Also when a delete throws, so the rules do not stay off.
				EntityServiceHelper.EnableBusinessRules(EntityService, validationResult);
				EntityServiceHelper.EnableBusinessRules(EntityService, restrictionResult);
			}
		}

		/// <summary>
		/// Runs the query for the given type and, for each row, saves a state that holds just the
		/// entity's uid marked Remove.
		/// </summary>
		private void Delete(string mid, ICriterion criteria)
		{
			Query query = new Query(mid);
			query.Criteria.Merge(criteria);
			foreach (ResultRow results in EntityServiceHelper.ExecuteQuery(EntityService, query))
			{
				EntityState entity = new EntityState(EntityServiceHelper.GetEntity(EntityService, results.Uid).Uid);
				entity.Uid.ChangeCue = UidChangeCue.Remove;
				EntityServiceHelper.SaveEntity(EntityService, entity);
			}
		}

		/// <summary>
		/// Each Criteria element replaces the field, so the last one in the file wins; the subtree
		/// reader's first Read moves it onto that element before the group reads itself from the
		/// XML.
		/// </summary>
		private void GetConfiguration()
		{
			Criteria = null;

			using XmlReader r = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));
			while (r.Read())
			{
				if (r.IsStartElement())
				{
					if (r.Name == CRITERIA_TAG)
					{
						XmlReader cs = r.ReadSubtree();
						cs.Read();
						Criteria = new CriteriaGroup();
						((IXmlSerializable)Criteria).ReadXml(cs);
					}
				}
			}
		}
	}
}
