/*
 * Applies a default font read from Config.xml in the customization's directory. DoWork reads
 * DefaultFont, DefaultFontSize and UpdateRichText, and stores the first two as the
 * Appearance.DefaultFont and Appearance.DefaultFontSize system settings. When UpdateRichText is
 * true, it runs the UpdateRichTextFont procedure once for each rich text property of every entity
 * type. Restriction business rules stay disabled for that whole loop.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    public class SetDefaultFont : Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";
        private string DefaultFont;
        /// <summary>
        /// Parsed as a 16-bit integer, and stays 0 when the file has no DefaultFontSize element.
        /// </summary>
        private short DefaultFontSize;
        /// <summary>
        /// Stays false when the element is missing, which skips the rich text update.
        /// </summary>
        private bool UpdateRichText;

        protected override void DoWork()
        {
            this.ReadConfiguration();

            this.SetSystemSetting("Appearance.DefaultFont", this.DefaultFont);
            this.SetSystemSetting("Appearance.DefaultFontSize", this.DefaultFontSize);

            if (this.UpdateRichText)
            {
                // disable business rules
                var key = EntityServiceHelper.DisableBusinessRules(this.EntityService, "Restriction");

                // A failing UpdateRichTextFont call throws out of both loops, so the properties
                // after it keep their old font.
                try
                {
                    // loop all entity types
                    foreach (EntityType entityType in TypeStore.GetEntityTypes())
                    {
                        // loop all properties
                        foreach (PropertyType propertyType in entityType.Properties)
                        {
                            // if the property is of type richtext
                            if (propertyType.DataType.ToLower() == "richtext")
                            {
                                // apply new (default) font
                                // create the parameters needed for the procedure
                                IDictionary<string, object> parameters = new Dictionary<string, object>();
                                parameters.Add("DefaultFont", this.DefaultFont);
                                parameters.Add("DefaultFontSize", this.DefaultFontSize);
                                // The property is identified by its Mid and sent with the font and
                                // size read from the file. For example, with a font name and size
                                // 10, every rich text property gets one call carrying that name
                                // and 10.
                                parameters.Add("Property", propertyType.Mid);

                                // execute the fonts update
                                EntityServiceHelper.ExecuteProcedure(this.EntityService, "UpdateRichTextFont", parameters);
                            }
                        }
                    }
                }
                finally
                {
                    // enable business rules, also when an update fails
                    EntityServiceHelper.EnableBusinessRules(this.EntityService, key);
                }
            }
        }

        /// <summary>
        /// Loads the three values from the elements under root and skips any other element names.
        /// XmlConvert.ToInt16 and ToBoolean throw on values they cannot parse, so "12" becomes 12
        /// but "12pt" fails. Booleans accept true, false, 1 and 0.
        /// </summary>
        private void ReadConfiguration()
        {
            var configXml = Path.Combine(this.DirectoryName, CONFIG_FILE_NAME);
            // ReadString leaves the reader on each element's end tag, so the loop's next Read
            // reaches the following element even when no whitespace stands between them.
            using (var reader = XmlReader.Create(configXml))
            {
                while (reader.Read())
                {
                    // Only detect start elements.
                    if (reader.IsStartElement())
                    {
                        // Get element name and switch on it.
                        if (reader.Name != "root")
                        {
                            var name = reader.Name;
                            switch (name)
                            {
                                case "DefaultFont":
                                    this.DefaultFont = reader.ReadString();
                                    break;
                                case "DefaultFontSize":
                                    this.DefaultFontSize = XmlConvert.ToInt16(reader.ReadString());
                                    break;
                                case "UpdateRichText":
                                    this.UpdateRichText = XmlConvert.ToBoolean(reader.ReadString());
                                    break;                                
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves value.ToString() into the named setting with a Merge cue, so a font size of 12 is
        /// stored as "12".
        /// </summary>
        private void SetSystemSetting(string name, object value)
        {
            var state = new EntityState(SystemSettingStore.GetUid(name));
            state.Properties["SystemSetting.Value"].Value.Set(value.ToString());
            state.Uid.ChangeCue = UidChangeCue.Merge;
            EntityServiceHelper.SaveEntity(this.EntityService, state);
        }
    }
}
