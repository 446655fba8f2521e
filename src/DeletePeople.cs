/*
 * Deletes every person named in Config.xml by running the DeletePerson procedure once per name.
 * Names come from the Name attribute of each Person element. Restriction and Validation rules are
 * off during the deletions and are re-enabled in reverse order, even when a call throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Delete specified people from system.
	/// </summary>
	public class DeletePeople
		: Customization
	{
		private const string CONFIG_FILE_NAME = "Config.xml";
				
		private const string PERSON_TAG = "Person";
		private const string NAME_TAG = "Name";
		
		private List<string> People;

		protected override void DoWork()
		{
			GetConfiguration();

			ProcedureResult restrictionResult = EntityServiceHelper.DisableBusinessRules(EntityService, "Restriction");
			ProcedureResult validationResult = EntityServiceHelper.DisableBusinessRules(EntityService, "Validation");

			try
			{
				foreach (string person in People)
				{
					// A fresh dictionary is built for each person, keyed Person, which is the
					// parameter name DeletePerson reads.
					Dictionary<string, object> parameters = new Dictionary<string, object>();
					parameters.Add(PERSON_TAG, person);
					EntityServiceHelper.ExecuteProcedure(EntityService, "DeletePerson", parameters);
				}
			}
			finally
			{
				EntityServiceHelper.EnableBusinessRules(EntityService, validationResult);
				EntityServiceHelper.EnableBusinessRules(EntityService, restrictionResult);
			}
		}

		private void GetConfiguration()
		{
			// The list is rebuilt on each read, so names from an earlier read are not kept.
			People = new List<string>();
			
			using XmlReader r = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));
			while (r.Read())
			{
				if (r.IsStartElement())
				{
					// people
					if (r.Name == PERSON_TAG)
					{
						People.Add(r.GetAttribute(NAME_TAG));
					}
				}
			}
		}
	}
}
