/*
 * Rewrites text properties of stored entities by applying configured regular-expression
 * replacements. GetConfiguration must run first: it reads Config.xml into two fields. Properties
 * maps each entity type to the property mids to edit, and Entries maps patterns to replacements.
 * DoWork then loads every entity of each listed type and builds an EntityState that holds only the
 * changed properties. It saves that state only when some replacement changed text.
 */
#region Using Directives

using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

#endregion Using Directives

namespace Lorlenia.Tng.Customizations
{
    public class AmericanizeText : Customization
    {
        #region Constants

        private const string CONFIG_FILE_NAME = "Config.xml";
        private const string PROPERTY_TAG = "Property";
        private const string ENTRY_TAG = "Entry";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Keyed by the owning entity's mid, so several Property entries for one entity share one
        /// list.
        /// </summary>
        private IDictionary<string, List<string>> Properties;
        /// <summary>
        /// Maps each pattern to its replacement; a repeated gb value keeps the last us.
        /// </summary>
        private IDictionary<string, string> Entries;

        #endregion Fields

        #region Implementation

        protected override void DoWork()
        {
            GetConfiguration();

            foreach (KeyValuePair<string, List<string>> entities in Properties)
            {
                Query query = new Query(entities.Key);

                foreach (ResultRow row in EntityServiceHelper.ExecuteQuery(EntityService, query))
                {
                    EntityState entityOrigin = EntityServiceHelper.GetEntity(EntityService, row.Uid);

                    EntityState entityTarget = UpdateEntity(entityOrigin);

                    // The target is flagged for update only when a replacement changed text, so
                    // untouched entities are not saved.
                    if (entityTarget.Uid.ChangeCue == UidChangeCue.Update)
                    {
                        EntityServiceHelper.SaveEntity(EntityService, entityTarget);
                    }
                }
            }
        }

        private void GetConfiguration()
        {
            Properties = new Dictionary<string, List<string>>();
            Entries = new Dictionary<string, string>();

            using XmlReader reader = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));

            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case PROPERTY_TAG:
                            string mid = reader.GetAttribute("mid");
                            // The property mid is resolved to its entity type, which becomes the
                            // key here and the type queried in DoWork.
                            string entity = TypeStore.GetType(mid).Entity.Mid;

                            if (!Properties.ContainsKey(entity))
                            {
                                Properties[entity] = new List<string>();
                            }

                            Properties[entity].Add(mid);
                            
                            break;
                        case ENTRY_TAG:
                            string gb = reader.GetAttribute("gb");
                            string us = reader.GetAttribute("us");

                            // The first character of each attribute is dropped when there is one,
                            // so "abc" becomes "bc" and "" stays "". A missing attribute gives
                            // null, and Length then throws.
                            gb = gb.Length > 0 ? gb.Substring(1) : gb;
                            us = us.Length > 0 ? us.Substring(1) : us;

                            Entries[gb] = us;

                            break;
                    }
                }
            }
        }

        private EntityState UpdateEntity(EntityState origin)
        {
            // The target starts empty with the same Uid, so only changed properties are carried to
            // the save.
            EntityState target = new EntityState(origin.Uid);

            foreach (string property in Properties[origin.Mid])
            {
                // Entries are applied one after another, each to the text left by the earlier
                // ones.
                foreach (KeyValuePair<string, string> pair in Entries)
                {
                    UpdateEntity(origin, target, property, pair.Key, pair.Value);
                }
            }

            return target;
        }

        private void UpdateEntity(EntityState origin, EntityState target, string property, string gb, string us)
        {
            string originText = origin.Properties[property].Value.Get<string>();
            // The text already changed in target is used when present, so replacements build on
            // each other instead of each starting from the original.
            string currentText = target.Properties.Contains(property)
                ? target.Properties[property].Value.Get<string>()
                : originText;

            // gb is a regular expression, not literal text. Characters such as . or ( keep their
            // regex meaning, and us may use substitutions such as $1.
            string newText = Regex.Replace(currentText,
                gb,
                us);

            if (currentText != newText)
            {
                target.Properties[property].Value.Set(newText);
                target.Uid.ChangeCue = UidChangeCue.Update;
            }
        }

        #endregion Implementation
    }
}
