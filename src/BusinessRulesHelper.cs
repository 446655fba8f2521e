/*
 * Creates, edits, finds and deletes business-rule entities in an IEntityMap: behaviors,
 * validations and restrictions with their types, plus procedures, robot jobs and the
 * name/type/value parameter entities attached to them. Creation methods call CreateEntity and then
 * set properties and links. Update and delete methods reach existing entities either by a
 * UniqueKey built from a Guid and a type name, or by a query. Overloads that take a string guid
 * first resolve one business rule through FindBusinessRule and then delegate to the Guid
 * overloads, which locate the parameter by name through FindParameter. Non-string parameter values
 * are stored as XML fragments produced by SerializeParameter.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

#endregion

namespace Lorlenia.Tng.Customizations {
    /// <summary>
    /// Holds no state of its own; each method reads and writes only the map or model passed to it.
    /// </summary>
    internal static class BusinessRulesHelper {
        #region Pre-commit API

        /// <summary>
        /// Creates a "BehaviorType" entity under the given guid and stores name in its Class
        /// property; the returned model is what AddBehavior takes to reach both the map and the
        /// type's Uid.
        /// </summary>
        internal static EntityModel AddBehaviorType(IEntityMap map,
                                                    Guid guid,
                                                    String name) {
            EntityModel behaviorType = map.CreateEntity(guid, "BehaviorType");
            behaviorType.Properties["BehaviorType.Class"].Value = name;
            return behaviorType;
        }

        internal static EntityModel AddBehavior(Guid guid,
                                                EntityModel behaviorType, String trigger, Boolean global,
                                                IEntityType entity) {
            // Uses the type's own Map, so the behavior is created in the same map as its type
            // without a separate map argument.
            EntityModel behavior = behaviorType.Map.CreateEntity(guid, "Behavior");
            behavior.Properties["Behavior.Trigger"].Value = trigger;
            behavior.Properties["Behavior.Global"].Value = global;
            behavior.Links["Behavior.Type"].Value = behaviorType.Uid;
            // The link name is TypeStore.Join of "Behavior" and the target entity's Mid, so each
            // entity type is reached through its own link, and the link's value is that entity's
            // Uid.
            behavior.Links[TypeStore.Join("Behavior", entity.GetUid().Mid)].Value = entity.GetUid();

            return behavior;
        }

        /// <summary>
        /// Creates two entities, a "ValidationType" under guid and a "Message" under messageGuid,
        /// but links neither to the other and returns only the type; callers need messageGuid again
        /// to change the text later through UpdateValidationType.
        /// </summary>
        internal static EntityModel AddValidationType(IEntityMap map,
                                                      Guid guid,
                                                      String name,
                                                      Guid messageGuid,
                                                      String messageText,
                                                      String messageParameters) {
            EntityModel validationType = map.CreateEntity(guid, "ValidationType");
            validationType.Properties["ValidationType.Class"].Value = name;
            EntityModel message = map.CreateEntity(messageGuid, "Message");
            message.Properties["Message.Text"].Value = messageText;
            // Text and Text_Default receive the same text.
            message.Properties["Message.Text_Default"].Value = messageText;
            String context = "Shown when a validation fails";
            // Example: messageParameters "{0} field" gives context "Shown when a validation fails
            // ({0} field)"; String.Empty keeps the plain sentence. A null value is not equal to
            // String.Empty, so it appends " ()".
            if (messageParameters != String.Empty) {
                context = context + " (" + messageParameters + ")";
            }

            message.Properties["Message.Context"].Value = context;
            message.Properties["Message.Context_Default"].Value = context;

            return validationType;
        }

        /// <summary>
        /// Same pattern as AddBehavior: the validation is created in its type's map, linked to the
        /// type's Uid, and linked to the entity through the link named by joining "Validation" with
        /// the entity's Mid.
        /// </summary>
        internal static EntityModel AddValidation(Guid guid,
                                                  EntityModel validationType, String trigger, Boolean global,
                                                  IEntityType entity) {
            EntityModel validation = validationType.Map.CreateEntity(guid, "Validation");
            validation.Properties["Validation.Trigger"].Value = trigger;
            validation.Properties["Validation.Global"].Value = global;
            validation.Links["Validation.Type"].Value = validationType.Uid;
            validation.Links[TypeStore.Join("Validation", entity.GetUid().Mid)].Value = entity.GetUid();

            return validation;
        }

        /// <summary>
        /// Mirrors AddValidationType for restrictions: a "RestrictionType" and an unlinked
        /// "Message" are created, and only the type is returned.
        /// </summary>
        internal static EntityModel AddRestrictionType(IEntityMap map,
                                                       Guid guid,
                                                       String name,
                                                       Guid messageGuid,
                                                       String messageText,
                                                       String messageParameters) {
            EntityModel restrictionType = map.CreateEntity(guid, "RestrictionType");
            restrictionType.Properties["RestrictionType.Class"].Value = name;
            EntityModel message = map.CreateEntity(messageGuid, "Message");
            message.Properties["Message.Text"].Value = messageText;
            message.Properties["Message.Text_Default"].Value = messageText;
            // Only the sentence differs from the validation case; the optional " (parameters)"
            // suffix follows the same rule.
            String context = "Shown when a restriction fails";
            if (messageParameters != String.Empty) {
                context = context + " (" + messageParameters + ")";
            }

            message.Properties["Message.Context"].Value = context;
            message.Properties["Message.Context_Default"].Value = context;

            return restrictionType;
        }

        /// <summary>
        /// Same pattern as AddBehavior and AddValidation, using the "Restriction." property and
        /// link names.
        /// </summary>
        internal static EntityModel AddRestriction(Guid guid,
                                                   EntityModel restrictionType, String trigger, Boolean global,
                                                   IEntityType entity) {
            EntityModel restriction = restrictionType.Map.CreateEntity(guid, "Restriction");
            restriction.Properties["Restriction.Trigger"].Value = trigger;
            restriction.Properties["Restriction.Global"].Value = global;
            restriction.Links["Restriction.Type"].Value = restrictionType.Uid;
            restriction.Links[TypeStore.Join("Restriction", entity.GetUid().Mid)].Value = entity.GetUid();

            return restriction;
        }

        /// <summary>
        /// Creates a "Procedure" entity that stores only a name and a class name.
        /// </summary>
        internal static EntityModel AddProcedure(IEntityMap map,
                                                 Guid guid,
                                                 String name,
                                                 String className) {
            EntityModel procedure = map.CreateEntity(guid, "Procedure");
            procedure.Properties["Procedure.Name"].Value = name;
            procedure.Properties["Procedure.Class"].Value = className;

            return procedure;
        }

        /// <summary>
        /// Creates a "RobotJob". Concurrency is always "Blocking" and System is always true; only
        /// name, group, class and Active come from the caller.
        /// </summary>
        internal static EntityModel AddRobotJob(IEntityMap map,
                                                Guid guid,
                                                String name,
                                                String group,
                                                String className,
                                                Boolean active) {
            EntityModel robotJob = map.CreateEntity(guid, "RobotJob");
            robotJob.Properties["RobotJob.Name"].Value = name;
            robotJob.Properties["RobotJob.Group"].Value = group;
            robotJob.Properties["RobotJob.Class"].Value = className;
            robotJob.Properties["RobotJob.Concurrency"].Value = "Blocking";
            robotJob.Properties["RobotJob.Active"].Value = active;
            robotJob.Properties["RobotJob.System"].Value = true;

            return robotJob;
        }

        /// <summary>
        /// Adds a non-output parameter.
        /// </summary>
        internal static EntityModel AddParameter(EntityModel parent,
                                                 String name,
                                                 String type,
                                                 Object value) {
            return AddParameter(parent, name, type, value, false);
        }

        /// <summary>
        /// A type of exactly "string" is stored raw. Any other type, including "String" since the
        /// comparison is case-sensitive, is turned into an IValue by ValueFactory.NewValue and
        /// stored as XML. With type "string" the cast throws InvalidCastException when value is not
        /// a String.
        /// </summary>
        internal static EntityModel AddParameter(EntityModel parent,
                                                 String name,
                                                 String type,
                                                 Object value,
                                                 Boolean output) {
            // Serialize parameter value if it is not a string
            String parameterValue = String.Empty;
            if (type != "string") {
                parameterValue = SerializeParameter(ValueFactory.NewValue(type, value));
            } else {
                parameterValue = (String)value;
            }

            return AddParameterSerialized(parent, name, type, parameterValue, output);
        }

        /// <summary>
        /// Stores an already prepared string as a "string" parameter with Output false.
        /// </summary>
        internal static EntityModel AddParameterSerialized(EntityModel parent,
                                                           String name,
                                                           String value) {
            return AddParameterSerialized(parent, name, "string", value, false);
        }

        /// <summary>
        /// The parameter entity type is parent.Mid + "Parameter"; for a "Behavior" parent that is
        /// "BehaviorParameter". A new random Guid is used on every call, so adding the same name
        /// twice creates two entities, and FindParameter then returns null for that name because it
        /// accepts only a single match.
        /// </summary>
        internal static EntityModel AddParameterSerialized(EntityModel parent,
                                                           String name,
                                                           String type,
                                                           String value,
                                                           Boolean output) {
            // Map
            IEntityMap map = parent.Map;

            // Type model
            String modelType = parent.Mid + "Parameter";

            // Create parameter model
            EntityModel model = map.CreateEntity(Guid.NewGuid(), modelType);
            model.Properties["Name"].Value = name;
            model.Properties["Type"].Value = type;
            model.Properties["Value"].Value = value;
            // Output is written only when TypeStore reports that the parameter type defines it;
            // otherwise the output argument is ignored.
            if (TypeStore.IsProperty(modelType, "Output")) {
                model.Properties["Output"].Value = output;
            }

            // Link parameter to parent
            model.Links[TypeStore.Join(modelType, parent.Mid)].Value = parent.Uid;

            // The link written above, Join(modelType, parent.Mid) pointing at the parent's Uid, is
            // the same link FindParameter filters on as Join(type + "Parameter", type), so
            // parameters added here can be found again by rule type and guid.
            return model;
        }

        /// <summary>
        /// Adds a non-output parameter to every rule of the type.
        /// </summary>
        internal static void AddParameterToAll(EntityModel businessRuleType,
                                               String name,
                                               String type,
                                               Object value) {
            AddParameterToAll(businessRuleType, name, type, value, false);
        }

        /// <summary>
        /// Attaches a new parameter to every business rule linked to businessRuleType, as returned
        /// by GetBusinessRules.
        /// </summary>
        internal static void AddParameterToAll(EntityModel businessRuleType,
                                               String name,
                                               String type,
                                               Object value,
                                               Boolean output) {
            IList<UniqueKey> uids = GetBusinessRules(businessRuleType);
            // Loads all listed rules into the map in one call. Its return value is not used; the
            // loop below reads each rule through GetEntity.
            businessRuleType.Map.GetEntities(uids);

            foreach (UniqueKey uid in uids) {
                EntityModel businessRule = businessRuleType.Map.GetEntity(uid);
                // Rules already marked for deletion in this map are skipped, so none of them gains
                // a parameter.
                if (businessRule.Uid.ChangeCue != UidChangeCue.Delete) {
                    AddParameter(businessRule, name, type, value, output);
                }
            }
        }

        /// <summary>
        /// Writes the value as an indented XML fragment with no declaration. Fragment conformance
        /// lets ValueFactory write content that has no single document root.
        /// </summary>
        internal static String SerializeParameter(IValue value) {
            StringBuilder builder = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            XmlWriter writer = XmlWriter.Create(builder, settings);
            ValueFactory.SerializeValue(writer, value);
            // Flush moves the writer's buffered output into the StringBuilder before it is read.
            writer.Flush();

            return builder.ToString();
        }

        /// <summary>
        /// Resolves the business rule from its type guid and optional module. Guard throws when no
        /// rule matches, and FindBusinessRule itself throws when more than one matches. Only the
        /// rule's Guid is passed on, together with the original type name.
        /// </summary>
        internal static void AppendToParameter(IEntityMap map,
                                               String type, String guid, String mid,
                                               String name,
                                               String value) {
            // Set uid
            UniqueKey uid = FindBusinessRule(map, type, guid, mid);
            Guard.ArgumentNotNull(uid, "uid");

            AppendToParameter(map, type, uid.Guid, name, value);
        }

        internal static void AppendToParameter(IEntityMap map,
                                               String type, Guid guid,
                                               String name,
                                               String value) {
            // A null or empty value returns before any lookup, so nothing is read or written.
            if (String.IsNullOrEmpty(value)) {
                return;
            }
            // Check if parameter already exists
            UniqueKey uid = FindParameter(map, type, guid, name);

            // Set value (append if already exists)
            EntityModel parameter = map.GetEntity(uid);
            // The parameter must already exist; this path never creates one.
            AppendToValue(parameter, value);
        }

        /// <summary>
        /// The merge itself is done by TypeStore.AppendToValue on the current string. The cast
        /// requires Value to hold a String or null.
        /// </summary>
        internal static void AppendToValue(EntityModel model,
                                           String value) {
            // Current value
            String currentValue = (String)model.Properties["Value"].Value;
            currentValue = TypeStore.AppendToValue(currentValue, value);
            model.Properties["Value"].Value = currentValue;
        }

        /// <summary>
        /// Resolves the rule the same way as the AppendToParameter string overload, throwing when
        /// it is missing or ambiguous.
        /// </summary>
        internal static void ReplaceInParameter(IEntityMap map,
                                                String type, String guid, String mid,
                                                String name,
                                                String oldValue, String newValue) {
            // Set uid
            UniqueKey uid = FindBusinessRule(map, type, guid, mid);
            Guard.ArgumentNotNull(uid, "uid");

            ReplaceInParameter(map, type, uid.Guid, name, oldValue, newValue);
        }

        /// <summary>
        /// Subtraction runs before the append. When newValue is null or empty, AppendToParameter
        /// returns early and the call only removes oldValue.
        /// </summary>
        internal static void ReplaceInParameter(IEntityMap map,
                                                String type, Guid guid,
                                                String name,
                                                String oldValue, String newValue) {
            // Subtract old value from parameter
            SubtractFromParameter(map, type, guid, name, oldValue);

            // Append the new value
            AppendToParameter(map, type, guid, name, newValue);
        }

        /// <summary>
        /// Resolves the rule the same way as the other string-guid overloads, throwing when it is
        /// missing or ambiguous.
        /// </summary>
        internal static void SubtractFromParameter(IEntityMap map,
                                                   String type, String guid, String mid,
                                                   String name,
                                                   String value) {
            // Set uid
            UniqueKey uid = FindBusinessRule(map, type, guid, mid);
            Guard.ArgumentNotNull(uid, "uid");

            SubtractFromParameter(map, type, uid.Guid, name, value);
        }

        /// <summary>
        /// Unlike AppendToParameter, there is no early return on an empty value; it is handed to
        /// TypeStore.SubtractFromValue as given.
        /// </summary>
        internal static void SubtractFromParameter(IEntityMap map,
                                                   String type, Guid guid,
                                                   String name,
                                                   String value) {
            // Check if parameter already exists
            UniqueKey uid = FindParameter(map, type, guid, name);

            // Subtract value
            EntityModel parameter = map.GetEntity(uid);
            SubtractFromValue(parameter, value);
        }

        /// <summary>
        /// Counterpart of AppendToValue; the removal is done by TypeStore.SubtractFromValue on the
        /// current string.
        /// </summary>
        internal static void SubtractFromValue(EntityModel model,
                                               String value) {
            // Current value
            String currentValue = (String)model.Properties["Value"].Value;
            currentValue = TypeStore.SubtractFromValue(currentValue, value);
            model.Properties["Value"].Value = currentValue;
        }

        /// <summary>
        /// The string value is passed to the Object overload, which decides on serialization.
        /// </summary>
        internal static void UpdateParameter(IEntityMap map,
                                             String type, String guid, String mid,
                                             String name,
                                             String value) {
            // Set uid
            UniqueKey uid = FindBusinessRule(map, type, guid, mid);
            Guard.ArgumentNotNull(uid, "uid");

            UpdateParameter(map, type, uid.Guid, name, value);
        }

        /// <summary>
        /// Serialization follows the Type already stored on the parameter, not the type argument;
        /// type is the rule's type name and is used only to find the parameter. Example: a stored
        /// Type of "int" gets an XML-serialized value, while "string" gets the raw cast.
        /// </summary>
        internal static void UpdateParameter(IEntityMap map,
                                             String type, Guid guid,
                                             String name,
                                             Object value) {
            // Check if parameter already exists
            UniqueKey uid = FindParameter(map, type, guid, name);

            // Update value
            EntityModel parameter = map.GetEntity(uid);
            String parameterType = (String)parameter.Properties["Type"].Value;

            String parameterValue = String.Empty;
            if (parameterType != "string") {
                parameterValue = SerializeParameter(ValueFactory.NewValue(parameterType, value));
            } else {
                parameterValue = (String)value;
            }

            parameter.Properties["Value"].Value = parameterValue;
        }

        /// <summary>
        /// Resolves the rule from its type guid and optional module, then writes the value through
        /// the Guid overload.
        /// </summary>
        internal static void UpdateParameterSerialized(IEntityMap map,
                                                       String type, String guid, String mid,
                                                       String name,
                                                       String value) {
            // Set uid
            UniqueKey uid = FindBusinessRule(map, type, guid, mid);

            UpdateParameterSerialized(map, type, uid.Guid, name, value);
        }

        /// <summary>
        /// Writes value exactly as given, with no serialization and no check against the
        /// parameter's stored Type.
        /// </summary>
        internal static void UpdateParameterSerialized(IEntityMap map,
                                                       String type, Guid guid,
                                                       String name,
                                                       String value) {
            // Check if parameter already exists
            UniqueKey uid = FindParameter(map, type, guid, name);

            // Update value
            EntityModel parameter = map.GetEntity(uid);
            parameter.Properties["Value"].Value = value;
        }

        /// <summary>
        /// Only Name changes; oldName must match exactly one parameter of the rule for
        /// FindParameter to return a key.
        /// </summary>
        internal static void RenameParameter(IEntityMap map,
                                             String type, Guid guid,
                                             String oldName,
                                             String newName) {
            // Get parameter
            UniqueKey uid = FindParameter(map, type, guid, oldName);

            // Rename value
            EntityModel parameter = map.GetEntity(uid);
            parameter.Properties["Name"].Value = newName;
        }

        /// <summary>
        /// Deletes by a key built from guid and type name, without a query; related rules or
        /// message entities are not touched here.
        /// </summary>
        internal static void DeleteBusinessRuleType(IEntityMap map,
                                                    String type,
                                                    Guid guid) {
            // Business rule
            UniqueKey uid = new UniqueKey(guid, type);
            map.DeleteEntity(uid);
        }

        /// <summary>
        /// A rule that cannot be found is ignored here, while the append, replace, subtract and
        /// update overloads throw through Guard. More than one match still throws from
        /// FindBusinessRule.
        /// </summary>
        internal static void DeleteBusinessRule(IEntityMap map,
                                                String type, String guid, String mid) {
            // Get uid
            UniqueKey uid = FindBusinessRule(map, type, guid, mid);

            if (Object.Equals(uid, null)) {
                // Business rule uid does not exist in database
                return;
            }

            DeleteBusinessRule(map, type, uid.Guid);
        }

        internal static void DeleteBusinessRule(IEntityMap map,
                                                String type, Guid guid) {
            // Business rule
            UniqueKey uid = new UniqueKey(guid, type);
            map.DeleteEntity(uid);
        }

        /// <summary>
        /// The parameter is found by name, so it must be the only parameter with that name on the
        /// rule.
        /// </summary>
        internal static void DeleteParameter(IEntityMap map,
                                             String type, Guid guid,
                                             String name) {
            // Get parameter
            UniqueKey uid = FindParameter(map, type, guid, name);

            // Delete parameter
            map.DeleteEntity(uid);
        }

        /// <summary>
        /// Unlike AddParameterToAll, the rules are not loaded with GetEntities first. Each rule's
        /// own uid.Mid becomes the type name, so FindParameter searches, for example,
        /// "ValidationParameter" for a "Validation" rule.
        /// </summary>
        internal static void DeleteParameterFromAll(EntityModel businessRuleType,
                                                    String name) {
            IList<UniqueKey> uids = GetBusinessRules(businessRuleType);

            foreach (UniqueKey uid in uids) {
                EntityModel businessRule = businessRuleType.Map.GetEntity(uid);
                // Rules already marked for deletion are skipped.
                if (businessRule.Uid.ChangeCue != UidChangeCue.Delete) {
                    DeleteParameter(businessRule.Map, uid.Mid, uid.Guid, name);
                }
            }
        }

        /// <summary>
        /// Changes the class name of an existing "BehaviorType" reached by key rather than by
        /// query.
        /// </summary>
        internal static EntityModel UpdateBehaviorType(IEntityMap map,
                                                       Guid guid,
                                                       String name) {
            EntityModel behaviorType = map.GetEntity(new UniqueKey(guid, "BehaviorType"));
            behaviorType.Properties["BehaviorType.Class"].Value = name;

            return behaviorType;
        }

        /// <summary>
        /// Same edits as AddValidationType, applied to existing entities fetched by key. The
        /// context is rebuilt from the base sentence each time, so an older parameter suffix is
        /// replaced, not extended.
        /// </summary>
        internal static EntityModel UpdateValidationType(IEntityMap map,
                                                         Guid guid,
                                                         String name,
                                                         Guid messageGuid,
                                                         String messageText,
                                                         String messageParameters) {
            EntityModel validationType = map.GetEntity(new UniqueKey(guid, "ValidationType"));
            validationType.Properties["ValidationType.Class"].Value = name;
            EntityModel message = map.GetEntity(new UniqueKey(messageGuid, "Message"));
            message.Properties["Message.Text"].Value = messageText;
            message.Properties["Message.Text_Default"].Value = messageText;
            String context = "Shown when a validation fails";
            if (messageParameters != String.Empty) {
                context = context + " (" + messageParameters + ")";
            }

            message.Properties["Message.Context"].Value = context;
            message.Properties["Message.Context_Default"].Value = context;

            return validationType;
        }

        /// <summary>
        /// Restriction counterpart of UpdateValidationType, using the same rebuilt-context rule.
        /// </summary>
        internal static EntityModel UpdateRestrictionType(IEntityMap map,
                                                          Guid guid,
                                                          String name,
                                                          Guid messageGuid,
                                                          String messageText,
                                                          String messageParameters) {
            EntityModel restrictionType = map.GetEntity(new UniqueKey(guid, "RestrictionType"));
            restrictionType.Properties["RestrictionType.Class"].Value = name;
            EntityModel message = map.GetEntity(new UniqueKey(messageGuid, "Message"));
            message.Properties["Message.Text"].Value = messageText;
            message.Properties["Message.Text_Default"].Value = messageText;
            String context = "Shown when a restriction fails";
            if (messageParameters != String.Empty) {
                context = context + " (" + messageParameters + ")";
            }

            message.Properties["Message.Context"].Value = context;
            message.Properties["Message.Context_Default"].Value = context;

            return restrictionType;
        }

        /// <summary>
        /// Uses no extra query criteria.
        /// </summary>
        internal static Boolean ActivateBusinessRule(IEntityMap map,
                                                     String type, String guid, String mid,
                                                     Boolean active) {
            return ActivateBusinessRule(map, type, guid, mid, null, active);
        }

        /// <summary>
        /// Extra criteria narrow the rule search, for example those built by GetParameterCriteria.
        /// Guard throws when no rule matches.
        /// </summary>
        internal static Boolean ActivateBusinessRule(IEntityMap map,
                                                     String type, String guid, String mid,
                                                     ICriterion criteria,
                                                     Boolean active) {
            // Set uid
            UniqueKey uid = FindBusinessRule(map, type, guid, mid, criteria);
            Guard.ArgumentNotNull(uid, "uid");

            Boolean changed = ActivateBusinessRule(map, type, uid.Guid, active);

            return changed;
        }

        /// <summary>
        /// Returns the Active property's HasChanged flag, read right after the assignment.
        /// </summary>
        internal static Boolean ActivateBusinessRule(IEntityMap map,
                                                     String type, Guid guid,
                                                     Boolean active) {
            // Get uid
            UniqueKey uid = new UniqueKey(guid, type);
            EntityModel businessRule = map.GetEntity(uid);

            // Change state
            businessRule.Properties["Active"].Value = active;

            Boolean changed = businessRule.Properties["Active"].HasChanged;
            return changed;
        }

        /// <summary>
        /// Sets the same Trigger and Global on every rule of the type. There is no ChangeCue check
        /// here, so rules marked for deletion are updated too.
        /// </summary>
        internal static void UpdateAllBusinessRules(EntityModel businessRuleType,
                                                    String trigger, Boolean global) {
            IList<UniqueKey> uids = GetBusinessRules(businessRuleType);
            businessRuleType.Map.GetEntities(uids);

            foreach (UniqueKey uid in uids) {
                EntityModel businessRule = businessRuleType.Map.GetEntity(uid);

                businessRule.Properties["Trigger"].Value = trigger;
                businessRule.Properties["Global"].Value = global;
            }
        }

        /// <summary>
        /// Changes the name and class of an existing "Procedure" reached by key.
        /// </summary>
        internal static EntityModel UpdateProcedure(IEntityMap map,
                                                    Guid guid,
                                                    String name,
                                                    String className) {
            EntityModel procedure = map.GetEntity(new UniqueKey(guid, "Procedure"));
            procedure.Properties["Procedure.Name"].Value = name;
            procedure.Properties["Procedure.Class"].Value = className;

            return procedure;
        }

        /// <summary>
        /// Uses GetEntity's IsOk as the existence test. When the entity is not OK its key is
        /// released from the map again; an entity that is found stays held.
        /// </summary>
        internal static Boolean Exists(IEntityMap map,
                                       String type,
                                       Guid guid) {
            UniqueKey uid = new UniqueKey(guid, type);
            Boolean exists = map.GetEntity(uid).IsOk;
            if (!exists) {
                map.ReleaseEntity(uid);
            }
            return exists;
        }

        /// <summary>
        /// True only when exactly one parameter with that name exists. No match, duplicates and a
        /// failed query all give false.
        /// </summary>
        internal static Boolean Exists(IEntityMap map,
                                       String type, Guid guid,
                                       String name) {
            return !Object.Equals(FindParameter(map, type, guid, name), null);
        }

        /// <summary>
        /// Exact single match with no extra criteria.
        /// </summary>
        internal static UniqueKey FindBusinessRule(IEntityMap map,
                                                   String type, String guid, String mid) {
            return FindBusinessRule(map, type, guid, mid, null, false);
        }

        /// <summary>
        /// Exact single match with extra criteria.
        /// </summary>
        internal static UniqueKey FindBusinessRule(IEntityMap map,
                                                   String type, String guid, String mid,
                                                   ICriterion criteria) {
            return FindBusinessRule(map, type, guid, mid, criteria, false);
        }

        /// <summary>
        /// Query on the rule type, filtered by its link to the business-rule type and, when mid is
        /// given, by its link to that module type, plus any merged criteria. Results: 0 rows give
        /// null, 1 row gives its Uid, and several rows give the first Uid only when getFirst is
        /// true and otherwise throw. A failed query throws with the query errors.
        /// </summary>
        internal static UniqueKey FindBusinessRule(IEntityMap map,
                                                   String type, String guid, String mid,
                                                   ICriterion criteria, Boolean getFirst) {
            // Query
            Query query = new Query(type);

            // Module
            if (!String.IsNullOrEmpty(mid)) {
                // mid is a type name resolved through TypeStore to the type's Uid; the link name
                // joins the rule type with that Mid.
                UniqueKey moduleType = TypeStore.GetType(mid).GetUid();
                query.Criteria.Add(
                    new LinkedUidCriterion(moduleType, TypeStore.Join(type, moduleType.Mid)));
            }

            // BusinessRuleType
            UniqueKey businessRuleType = new UniqueKey(guid, type + "Type");
            // Example: type "Validation" gives the key (guid, "ValidationType"), matched on the
            // link Join("Validation", "Type").
            query.Criteria.Add(
                new LinkedUidCriterion(businessRuleType, TypeStore.Join(type, "Type")));

            // Add criteria
            if (!Object.Equals(criteria, null)) {
                // Caller criteria are merged into the same query and so add to the module and type
                // filters.
                query.Criteria.Merge(criteria);
            }

            // Excecute the query
            QueryResult result = map.ExecuteQuery(query);

            // Make sure query is executed correctly
            if (result.IsOk) {
                // Null if behavior was not found
                if (result.Count == 0) {
                    return null;
                }

                // Return uid if everything is ok
                else if (result.Count == 1) {
                    return result[0].Uid;
                }

                // Return first uid if more than one uid was found and this is ok
                else if (getFirst) {
                    // No sort order is set here, so with getFirst the chosen row is whichever the
                    // query returns first.
                    return result[0].Uid;
                }

                // If more than one uid was found, throw an exception to avoid duplicates
                else {
                    // Several matches without getFirst are refused, so callers never edit one of
                    // several matches by chance.
                    throw new TngException(
                        String.Format("BusinessRulesHelper failed to execute query to find single business rule for {0}", guid));
                }
            } else {
                throw new TngException(
                    String.Format("BusinessRulesHelper failed to execute query to find business rule for {0}", guid), result.Errors);
            }
        }

        /// <summary>
        /// Uses no extra query criteria.
        /// </summary>
        internal static QueryResult FindBusinessRules(IEntityMap map,
                                                      String type, String guid, String mid) {
            return FindBusinessRules(map, type, guid, mid, null);
        }

        /// <summary>
        /// Applies the same filters as FindBusinessRule but returns the whole result, of any size.
        /// It throws only when the query itself fails.
        /// </summary>
        internal static QueryResult FindBusinessRules(IEntityMap map,
                                                      String type, String guid, String mid,
                                                      ICriterion criteria) {
            // Query
            Query query = new Query(type);

            // Module
            if (!String.IsNullOrEmpty(mid)) {
                UniqueKey moduleType = TypeStore.GetType(mid).GetUid();
                query.Criteria.Add(
                    new LinkedUidCriterion(moduleType, TypeStore.Join(type, moduleType.Mid)));
            }

            // BusinessRuleType
            UniqueKey businessRuleType = new UniqueKey(guid, type + "Type");
            query.Criteria.Add(
                new LinkedUidCriterion(businessRuleType, TypeStore.Join(type, "Type")));

            // Add criteria
            if (!Object.Equals(criteria, null)) {
                query.Criteria.Merge(criteria);
            }

            // Excecute the query
            QueryResult result = map.ExecuteQuery(query);

            // Make sure query is executed correctly
            if (result.IsOk) {
                return result;
            } else {
                throw new TngException(
                    String.Format("BusinessRulesHelper failed to execute query to find business rules for {0}", guid), result.Errors);
            }
        }

        /// <summary>
        /// Queries type + "Parameter" for an entity whose Name equals name and which links to the
        /// rule (guid, type). It returns null on a failed query, on no match and on more than one
        /// match; callers cannot tell these cases apart.
        /// </summary>
        internal static UniqueKey FindParameter(IEntityMap map,
                                                String type, Guid guid,
                                                String name) {
            // Parameter type
            String modelType = type + "Parameter";

            // Query
            Query query = new Query(modelType);
            query.Criteria.Add(new ComparisonCriterion(
                                   TypeStore.Join(modelType, "Name"), name));
            query.Criteria.Add(new LinkedUidCriterion(
                                   new UniqueKey(guid, type), TypeStore.Join(modelType, type)));

            // Execute query
            QueryResult result = map.ExecuteQuery(query);
            if (result.IsOk && result.Count == 1) {
                return result[0].Uid;
            } else {
                return null;
            }
        }

        /// <summary>
        /// The rule type comes from the type model's Mid with "Type" removed, so "ValidationType"
        /// becomes "Validation". Replace removes every occurrence of "Type", not only a suffix. It
        /// throws when the query fails.
        /// </summary>
        internal static IList<UniqueKey> GetBusinessRules(EntityModel type) {
            // Query
            String modelType = type.Mid.Replace("Type", String.Empty);
            Query query = new Query(modelType);
            query.Criteria.Add(
                new LinkedUidCriterion(type.Uid, TypeStore.Join(modelType, "Type")));

            QueryResult result = type.Map.ExecuteQuery(query);
            if (result.IsOk) {
                return result.GetUids();
            } else {
                throw new TngException(
                    String.Format("BusinessRulesHelper failed to execute query to get business rules of type {0}", type.Uid), result.Errors);
            }
        }

        /// <summary>
        /// Reads the raw Value string of the rule's "notifications" parameter, which is not
        /// deserialized.
        /// </summary>
        internal static String GetNotifications(IEntityMap map,
                                                String type, Guid instance) {
            // Find parameter
            UniqueKey uid = FindParameter(map, type, instance, "notifications");

            EntityModel notifications = map.GetEntity(uid);
            return (String)notifications.Properties["Value"].Value;
        }

        /// <summary>
        /// Builds criteria for the criteria argument of FindBusinessRule or FindBusinessRules,
        /// which merge it into their query: a parameter Name equal to name and a Value equal to
        /// value.
        /// </summary>
        internal static ICriterion GetParameterCriteria(String type,
                                                        String name,
                                                        String value) {
            CriteriaGroup parentCriteria = new CriteriaGroup();
            // Both conditions go into a single group built on the rule type's Parameters path, and
            // that group is wrapped in an outer group.
            CriteriaGroup parametersGroup = new CriteriaGroup(TypeStore.Join(type, "Parameters"));

            parametersGroup.Add(
                new ComparisonCriterion(
                    TypeStore.Join(type + "Parameter", "Name"), name));
            parametersGroup.Add(
                new ComparisonCriterion(
                    TypeStore.Join(type + "Parameter", "Value"), value));

            parentCriteria.Add(parametersGroup);

            return parentCriteria;
        }

        /// <summary>
        /// Builds two separate groups on the Parameters path, one for each name/value pair, both
        /// inside one outer group.
        /// </summary>
        internal static ICriterion GetParameterCriteria(String type,
                                                        String name1,
                                                        String value1,
                                                        String name2,
                                                        String value2) {
            CriteriaGroup parentCriteria = new CriteriaGroup();
            CriteriaGroup firstParametersGroup = new CriteriaGroup(TypeStore.Join(type, "Parameters"));
            CriteriaGroup secondParametersGroup = new CriteriaGroup(TypeStore.Join(type, "Parameters"));

            firstParametersGroup.Add(
                new ComparisonCriterion(
                    TypeStore.Join(type + "Parameter", "Name"), name1));
            // The first value is matched with LikeCriterion, so its pattern rules apply; the
            // second value must match exactly.
            firstParametersGroup.Add(
                new LikeCriterion(
                    TypeStore.Join(type + "Parameter", "Value"), value1));
            secondParametersGroup.Add(
                new ComparisonCriterion(
                    TypeStore.Join(type + "Parameter", "Name"), name2));
            secondParametersGroup.Add(
                new ComparisonCriterion(
                    TypeStore.Join(type + "Parameter", "Value"), value2));

            parentCriteria.Add(firstParametersGroup);
            parentCriteria.Add(secondParametersGroup);

            return parentCriteria;
        }
        #endregion
    }
}
