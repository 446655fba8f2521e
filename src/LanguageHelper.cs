/*
 * Edits the localized text of Alias and Message entities and keeps a cached map of the non-system
 * languages. The Add methods create the entity in the given map and then fill it through the
 * matching Update method. Each text field is set through one helper that, when the value actually
 * changes, empties that field's per-language copies for every cached language. The language map is
 * built on its first request and reused after that.
 */
using System;
using System.Collections.Generic;

using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    internal static class LanguageHelper
    {
        /// <summary>
        /// Maps a culture, or the sub-culture when one is present, to a language name; it stays
        /// null until first built.
        /// </summary>
        private static Dictionary<string, string> _languages;

		internal static Dictionary<string, string> GetLanguages()
		{
            if (Object.Equals(LanguageHelper._languages, null))
            {
                _languages = new Dictionary<string, string>();

                foreach (ResultRow row in SegmentationStore.GetSegmentations("Language"))
                {
                    if (!row["SystemLanguage"].Get<bool>())
                    {
                        string lang = row["Culture"].Get<string>();

                        if (!row["SubCulture"].IsNullOrEmpty)
                            lang = row["SubCulture"].Get<string>();

                        string name = row["Name"].Get<string>();

                        // For a repeated key, a name without a hyphen replaces the stored one,
                        // while a hyphenated name only fills a new key. So a plain name wins no
                        // matter which row comes first.
                        if (_languages.ContainsKey(lang))
                        {
                            if (!name.Contains("-"))
                                _languages[lang] = name;
                        }
                        else
                            _languages[lang] = name;
                    }
                }
            }

            return _languages;
		}

		internal static EntityModel AddAlias(IEntityMap map, string text, string plural)
		{
            EntityModel model = map.CreateEntity(System.Guid.NewGuid(), "Alias");
            UpdateAlias(map, model.Uid, text, plural);
            return model;
		}

        internal static EntityModel AddMessage(IEntityMap map, Guid guid, string text, string context)
        {
            EntityModel model = map.CreateEntity(guid, "Message");
            // The new message is looked up again by its guid under the Message type so that its
            // text and context can be filled.
            UpdateMessage(map, model.Uid.Guid, text, context);
            return model;
        }

		internal static EntityModel UpdateAlias(IEntityMap map, UniqueKey uid, string text, string plural)
		{
            EntityModel model = map.GetEntity(uid);
            SetValue(model, "Alias.Text", text);
            SetValue(model, "Alias.Text_Default", text);
            SetValue(model, "Alias.TextPlural", plural);
            SetValue(model, "Alias.TextPlural_Default", plural);
            return model;
		}

        internal static EntityModel UpdateMessage(IEntityMap map, Guid guid, string text, string context)
        {
            EntityModel model = map.GetEntity(new UniqueKey(guid, "Message"));
            SetValue(model, "Message.Text", text);
            SetValue(model, "Message.Text_Default", text);
            SetValue(model, "Message.Context", context);
            SetValue(model, "Message.Context_Default", context);
            return model;
        }

        internal static void DeleteAlias(IEntityMap map, Guid guid)
        {
            map.DeleteEntity(new UniqueKey(guid, "Alias"));
        }

        internal static void DeleteMessage(IEntityMap map, Guid guid)
        {
            map.DeleteEntity(new UniqueKey(guid, "Message"));
        }

        private static void SetValue(EntityModel model, string mid, string value)
        {
            model[mid].Value = value;

            // Only a real change clears translations. For example, with a cached key fr, setting
            // Alias.Text to a new value empties Alias.Text_fr.
            if (model[mid].HasChanged)
            {
                foreach (KeyValuePair<string, string> pair in LanguageHelper.GetLanguages())
                    model[mid + "_" + pair.Key].Value = String.Empty;
            }
        }
    }
}
