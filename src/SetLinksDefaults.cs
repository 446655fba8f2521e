/*
 * Reads Link elements from Config.xml in the customization's directory. For each one, it runs the
 * SetLinksDefault procedure with the element's Name and DefaultField attributes as parameters. The
 * whole file is read before any procedure runs, so an error in the config stops the run before any
 * behavior is added.
 */
using System.IO;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using System.Xml;

namespace Lorlenia.Tng.Customizations
{   
    /// <summary>
    /// Addin to script that deals with the SetLinksDefault proc which adds behaviour to default a link
    /// </summary>
    public class SetLinksDefaults : Lorlenia.Tng.Core.Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";
        private const string LINK_TAG = "Link";
        private const string NAME_TAG = "Name";
        private const string DEFAULTFIELD_TAG = "DefaultField"; 

        /// <summary>
        /// Maps each link name to its default field; filled by GetConfiguration, which DoWork calls
        /// before iterating.
        /// </summary>
        private Dictionary<string, string> Links;

        protected override void DoWork()
        {           
            GetConfiguration();

            foreach (KeyValuePair<string, string> link in Links)
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                // The tag constants double as the parameter names "Name" and "DefaultField" that
                // SetLinksDefault reads.
                parameters.Add(NAME_TAG, link.Key);
                parameters.Add(DEFAULTFIELD_TAG, link.Value);
                
                EntityServiceHelper.ExecuteProcedure(this.EntityService, "SetLinksDefault", parameters);
            }
        }

        private void GetConfiguration()
        {           
            Links = new Dictionary<string,string>();
            using XmlReader reader = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));
            while (reader.Read())
            {
                if (reader.IsStartElement() && reader.Name == LINK_TAG)
                {
                    string Link = reader.GetAttribute(NAME_TAG);
                    string DefaultField = reader.GetAttribute(DEFAULTFIELD_TAG);

                    // Dictionary.Add throws on a repeated Name attribute and on a Link element
                    // with no Name attribute (null key); a missing DefaultField is stored as null.
                    Links.Add(Link, DefaultField);
                }
            }
        }
    }
}
