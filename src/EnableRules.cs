/*
 * Reads type, guid and active attributes from Config.xml and runs EnableRule once per entry that
 * has both a type and a guid, in file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Set behavior enable settings using config file entries for BehaviorType namespace.
	/// </summary>
	public class EnableRules
		: Lorlenia.Tng.Core.Customization
	{
		private const string CONFIG_FILE_NAME = "Config.xml";

		protected override void DoWork()
		{
			foreach (IDictionary<string, object> row in ReadXml())
			{
				EntityServiceHelper.ExecuteProcedure(EntityService, "EnableRule", row);
			}
		}

		private IList<IDictionary<string, object>> ReadXml()
		{
			IList<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();

			using XmlReader r = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));
			while (r.Read())
			{
				if (r.IsStartElement())
				{
					string type = r.GetAttribute("type");
					string guid = r.GetAttribute("guid");
					// The active attribute is parsed for every start element, before the type and
					// guid check: a missing attribute gives false, "True" or "true" gives true,
					// and any other text throws a FormatException.
					bool active = Convert.ToBoolean(r.GetAttribute("active"));

					// Elements without both a type and a guid, such as the root, are dropped after
					// parsing.
					if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(guid))
					{
						Dictionary<string, object> row = new Dictionary<string, object>();

						row["Type"] = type;
						row["Guid"] = guid;
						row["Active"] = active;

						rows.Add(row);
					}
				}
			}

			return rows;
		}
	}
}
