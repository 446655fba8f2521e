/*
 * Reads Config.xml from the customization's directory and runs the EnableWorkflow procedure once
 * for each element with a non-empty name, in document order. Each element becomes one parameter
 * dictionary with the Name, Active and Alias keys that the procedure reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a customization that enables workflows.
    /// </summary>
    public class EnableWorkflows : Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";

        /// <summary>
        /// Performs the customization.
        /// </summary>
        protected override void DoWork()
        {
            foreach (IDictionary<string, object> parameters in this.ReadXml())
                EntityServiceHelper.ExecuteProcedure(this.EntityService, "EnableWorkflow", parameters);
        }

        private IList<IDictionary<string, object>> ReadXml()
        {
            IList<IDictionary<string, object>> list = new List<IDictionary<string, object>>();

            using (XmlReader reader = XmlReader.Create(Path.Combine(this.DirectoryName, CONFIG_FILE_NAME)))
            {
                while (reader.Read())
                {
                    // Every start element is checked, including the root; an element without a
                    // name attribute yields null and is skipped below.
                    if (reader.IsStartElement())
                    {
                        string name = reader.GetAttribute("name");
                        // A missing active attribute is null, which Convert.ToBoolean turns into
                        // false. Text that is not a boolean literal throws.
                        bool active = Convert.ToBoolean(reader.GetAttribute("active"));
                        // A missing alias stays null, and the procedure skips the alias update for
                        // it just as it does for an empty alias.
                        string alias = reader.GetAttribute("alias");

                        if (!String.IsNullOrEmpty(name))
                        {
                            Dictionary<string, object> parameters = new Dictionary<string, object>();
                            parameters["Name"] = name;
                            parameters["Active"] = active;
                            parameters["Alias"] = alias;
                            list.Add(parameters);
                        }
                    }
                }
            }

            return list;
        }
    }
}
