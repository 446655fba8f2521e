/*
 * Sets a given font and font size on one rich text property for every entity of the type that owns
 * that property, converting each stored value through RTFHelper. The font, size and property name
 * come from the DefaultFont, DefaultFontSize and Property input parameters.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{   
    /// <summary>
    /// Procedure to update font for existing rich text properties
    /// </summary>
    public class UpdateRichTextFont : Lorlenia.Tng.Core.Procedure
    {
        protected override void Invoke()
        {
            string defaultFont = GetParameter<string>("DefaultFont");
            short defaultFontSize = GetParameter<short>("DefaultFontSize");
            string property = GetParameter<string>("Property");

            // The entity type comes from the property's owner; e.g. a property owned by Audit
            // gives the uids of every Audit.
            IList<UniqueKey> uids = QueryHelper.GetUids(base.Map, TypeStore.GetPropertyType(property).Entity.Mid);
            base.Map.GetEntities(uids);

            foreach (UniqueKey uid in uids)
            {
                EntityModel entity = base.Map.GetEntity(uid);
                entity.Properties[property].Value = GetRichText((string)entity.Properties[property].Value, defaultFont, defaultFontSize);
            }
        }
        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
            
        }

        private string GetRichText(string value, string font, short fontSize)
        {
            // Null or empty values are returned unchanged; other values are trimmed before
            // conversion, so leading and trailing whitespace is dropped.
            if (!string.IsNullOrEmpty(value))
            {
                value = RTFHelper.ConvertToRTF_UpdateFont(value.Trim(), font, fontSize);
            }

            return value;
        }  
    }
}
