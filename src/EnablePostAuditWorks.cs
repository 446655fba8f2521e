/*
 * Reads entity and setting pairs from Config.xml and runs EnablePostAuditWork once per pair, in
 * file order.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Set system settings using config file entries for PostAudit namespace.
	/// </summary>
	public class EnablePostAuditWorks
		: Customization
	{
		private const string CONFIG_FILE_NAME = "Config.xml";

		protected override void DoWork()
		{
			foreach (IDictionary<string, object> row in ReadXml())
			{
				EntityServiceHelper.ExecuteProcedure(EntityService, "EnablePostAuditWork", row);
			}
		}

		private IList<IDictionary<string, object>> ReadXml()
		{
			IList<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();

			using XmlReader r = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));
			while (r.Read())
			{
				// Every start element is checked, whatever its name; only elements with both a
				// non-empty entity attribute and a non-empty setting attribute become rows, so the
				// root is skipped.
				if (r.IsStartElement())
				{
					string type = r.GetAttribute("entity");
					string setting = r.GetAttribute("setting");
					
					if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(setting))
					{
						// The keys Entity and Setting match the input names that
						// EnablePostAuditWork reads.
						Dictionary<string, object> row = new Dictionary<string, object>();

						row["Entity"] = type;
						row["Setting"] = setting;
						rows.Add(row);
					}
				}
			}

			return rows;
		}
	}
}
