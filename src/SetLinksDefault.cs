using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using Lorlenia.Tng.Customizations.Properties;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// This procedure sets the default of a link when it is an empty
    /// </summary>
    public class SetLinksDefault : Lorlenia.Tng.Core.Procedure
    {
        /// <summary>
        /// Run once for each link listed by SetLinksDefaults, using the Name and DefaultField
        /// parameters.
        /// </summary>
        protected override void Invoke()
        {
            string name = GetParameter<string>("Name");
            string defaultField = GetParameter<string>("DefaultField");

            AddBehaviorInstances2(name, defaultField);
        }

        protected override void GetOutputParameters(IDictionary<string, object> parameters)
        {
        }

        /// <summary>
        /// Adds behaviour to SetLinkValueDefault behaviour type for the relevant link.
        /// </summary>
        /// <param name="name">The link to check e.g StrategicObjectivesLinked</param>
        /// <param name="defaultField">The field that will be used to obtain the value to set e.g. Audit.Name</param>
        /// <returns>The SetLinkValueDefault behaviour type</returns>
        private EntityModel AddBehaviorInstances2(string name, string defaultField)
        {
            // Every behaviour created here belongs to the single SetLinkToDefault behavior type,
            // which is identified by its resource key.
            EntityModel type = base.Map.GetEntity(new UniqueKey(Resources.Behavior_SetLinkToDefault, "BehaviorType"));
            // Adds behavior to the "LinkInitialize" event.
            AddBehaviorInstance2(type, name, defaultField);
            return type;
        }

        /// <summary>
        /// Creates the behavior instance used to run a procedure when "LinkInitialize" event occurs on a given link.
        /// We trap the "LinkInitialize" event instead of "BlankLink" because MyDrive automatically performs the BlankLink
        /// event code after a task is completed and hence will overwrite any change we make to the link during "LinkInitialize".
        /// </summary>
        ///<param name="type">The type this behavior applies to</param>
        /// <param name="link">The link this behavior should apply to</param>
        /// <param name="property">The field used to obtain the default value</param>
        /// <returns>The behavior that was added</returns>
        private EntityModel AddBehaviorInstance2(EntityModel type, string link, string property)
        {
            // A new Guid is used on every call, so running this twice for the same link adds a
            // second behaviour instead of replacing the first.
            EntityModel instance = BusinessRulesHelper.AddBehavior(Guid.NewGuid(), type, "LinkInitialize", true, TypeStore.GetLinkType(link));
            // The behaviour reads its default value from this field when the link fires
            // LinkInitialize.
            BusinessRulesHelper.AddParameter(instance, "property", "string", property);

            return instance;
        }
    }
}
