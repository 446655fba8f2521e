/*
 * Reads a customization config XML file into a list of parameter dictionaries that callers
 * enumerate. Each element whose name is a known type mid yields one dictionary. The dictionary
 * holds the element name under "Name" and one entry for each nested Parameter element, typed by
 * that element's Type attribute.
 */
#region Using Directives

using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

#endregion Using Directives

namespace Lorlenia.Tng.Customizations
{
    internal class CustomizationConfiguration : IEnumerable<Dictionary<string, object>>
    {
        #region Implementation

        internal static CustomizationConfiguration ReadXml(string configXml)
        {
            CustomizationConfiguration config = new CustomizationConfiguration();

            using XmlReader reader = XmlReader.Create(configXml);
            
            while (reader.Read())
            {
                // Elements whose names are not mids produce no dictionary, and reading continues
                // with the next node.
                if (reader.IsStartElement() && TypeStore.IsMid(reader.Name))
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    // A Parameter named "Name" collides with this key, and Add then throws.
                    parameters.Add("Name", reader.Name);

                    config.ReadParameters(reader.ReadSubtree(), parameters);
                    config.List.Add(parameters);
                }
            }

            return config;
        }

        private void ReadParameters(XmlReader reader, Dictionary<string, object> parameters)
        {
            while (reader.Read())
            {
                if (reader.IsStartElement() && reader.Name.Equals("Parameter", StringComparison.OrdinalIgnoreCase))
                {
                    string key = reader.GetAttribute("Name");
                    string type = reader.GetAttribute("Type");
                    // A missing or empty Type attribute falls back to String.
                    if(string.IsNullOrEmpty(type))
                    {
                        type = "String";
                    }
                    IValue v = ValueFactory.NewValue(type);
                    // The typed value reads its own content from the Parameter element. Get
                    // returns it as the object stored under the Name attribute, and a repeated
                    // name throws on Add.
                    v.ReadXml(reader);
                    parameters.Add(key, v.Get());
                }
            }
        }

        #endregion Implementation

        #region Interface IEnumerable

        IEnumerator<Dictionary<string, object>> IEnumerable<Dictionary<string, object>>.GetEnumerator()
        {
            return List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<Dictionary<string, object>>)this).GetEnumerator();
        }

        #endregion Interface IEnumerable

        #region Fields

        /// <summary>
        /// Filled only by ReadXml, in document order, and enumerated through both GetEnumerator
        /// implementations.
        /// </summary>
        private List<Dictionary<string, object>> List = new List<Dictionary<string, object>>();

        #endregion Fields
    }
}
