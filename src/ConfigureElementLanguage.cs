/*
 * For each language that LanguageHelper returns, adds property grid entries for the element type
 * named by the Segmentation parameter. Each language gets a section titled with its key and
 * described with its value. The section gets a cell for the language-suffixed Name property, and a
 * cell for the Description property when the type has one.
 */
#region Using Directives

using Lorlenia.Tng.Agent;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

using System.Collections.Generic;

#endregion Using Directives

namespace Lorlenia.Tng.Customizations
{
    public class ConfigureElementLanguage : Procedure
    {
        #region Implementation

        protected override void Invoke()
        {
            foreach (KeyValuePair<string, string> kvp in
                LanguageHelper.GetLanguages())
            {
                string segmentation = GetParameter<string>("Segmentation");
                // Every language uses the same section name; for example, Segmentation "Site"
                // gives "Site.Properties".
                string section      = string.Format("{0}.Properties", segmentation);
                string title        = kvp.Key;
                string description  = kvp.Value;

                PropertyGridDefinition.AddSection(Map, section,
                    title, description, PropertyGridCellInsert.Bottom,
                    string.Empty, true);

                // The cell definition is the resource format string filled with the property name
                // joined to the segmentation plus "_" and the language key, and an empty string as
                // the second argument.
                PropertyGridDefinition.AddCell(Map, section, PropertyGridCellInsert.Bottom,
                    title, string.Format(Properties.Resources.UIDefinition_PropertyGridCell_Element_Default_Definition,
                        TypeStore.Join(segmentation, "Name") + "_" + kvp.Key, string.Empty), true);

                // If set, add description
                if (TypeStore.IsProperty(segmentation, "Description"))
                {
                    PropertyGridDefinition.AddCell(Map, section, PropertyGridCellInsert.Bottom,
                        title, string.Format(Properties.Resources.UIDefinition_PropertyGridCell_Element_Default_Definition,
                            TypeStore.Join(segmentation, "Description") + "_" + kvp.Key, string.Empty), true);
                }
            }
        }

        /// <summary>
        /// Produces no output parameters.
        /// </summary>
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        #endregion Implementation
    }
}
