/*
 * Applies one customization request to the business rules and UI definitions held in Map. When the
 * Name parameter is an entity, it sets that entity up as a new segmentation. Any other name is
 * handled as an element (a property or link) of an existing entity, and every rule and definition
 * that refers to it is updated. Element handling runs six passes in a fixed order, and each pass
 * reads the Action and Appearance parameters; for Modify and ModifyRules a pass first takes the
 * element out of the rules of its current section, then adds it under the Section parameter. The
 * current section is found by reading the notifications lists of a fixed set of restrictions into
 * the static Sections cache, which Invoke clears on each call. Rule changes go through
 * BusinessRulesHelper, either by appending or subtracting an element name in an existing rule's
 * parameter or by creating new rule instances with parameters.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Agent;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using Lorlenia.Tng.Customizations.Properties;
using System.Text.RegularExpressions;

namespace Lorlenia.Tng.Customizations
{
  /// <summary>
  /// The only state it keeps is the static section cache and the Segmentation result, and Invoke
  /// resets both before doing any work, so nothing from an earlier request leaks into the next.
  /// </summary>
  public class ConfigureElement : Procedure
    {
        /// <summary>
        /// Cleared at the start of every call, so each call reads the restriction "notifications"
        /// as they stand then.
        /// </summary>
        private static List<Section> _sections;

        /// <summary>
        /// Built lazily on the first GetSection call after Invoke has nulled the field, so a
        /// request that never asks for an element's current section never reads the restriction
        /// parameters. Because the backing field is static, every instance fills and resets the
        /// same list.
        /// </summary>
        private List<Section> Sections
        {
            get
            {
                if (Object.Equals(_sections, null))
                {
                    _sections = GetSections();
                }

                return _sections;
            }
        }

        /// <summary>
        /// Mid of the entity that HandleSegmentation has just set up, or null after an element run
        /// or a failed segmentation run. GetOutputParameters reports it only when set.
        /// </summary>
        private string Segmentation { get; set; }
    
        /// <summary>
        /// Segmentation is reset first so the output from an earlier run of this instance is never
        /// reported again; the sections are read again for the same reason.
        /// </summary>
        protected override void Invoke()
        {
            this.Segmentation = null;
            _sections = null;

            // The name alone chooses the path: a name TypeStore reports as an entity goes to
            // segmentation set-up, and everything else is treated as an element of an existing
            // entity.
            String element = GetParameter<String>("Name");

            if (TypeStore.IsEntity(element))
            {
                HandleSegmentation(element);
            }
            else
            {
                HandleElement(element);
            }
        }

        protected override void GetOutputParameters(IDictionary<String, Object> parameters)
        {
            // The key is left out altogether after an element run, rather than being added with a
            // null value, so a caller can test for its presence to see whether a segmentation was
            // created.
            if (!Object.Equals(Segmentation, null))
            {
                parameters.Add("Segmentation", Segmentation);
            }
        }

        /// <summary>
        /// Drives the six element passes in order: business rules, segmentation links, mandatory
        /// rules, rich-text plain copies, copy system settings and UI definitions. Each pass reads
        /// the same action and appearance and decides for itself whether to remove, add or do both,
        /// so one pass can be changed without touching the others.
        /// </summary>
        private void HandleElement(String element)
        {
            // Action defaults to Add and Appearance to Normal. The code below reacts to the
            // actions Add, Modify, ModifyRules and ModifyUI, and to the appearances Normal,
            // ReadOnlyUI, ReadOnly and Hidden. Modify and ModifyRules trigger removal of existing
            // rules first. ModifyUI skips rule additions, and ModifyRules skips moving the
            // property grid cell.
            String action = GetParameter<String>("Action", "Add");
            String appearance = GetParameter<String>("Appearance", "Normal");

            UpdateBusinessRules(element, action, appearance);
            UpdateSegmentation(element, action, appearance);
            UpdateMandatory(element, action, appearance);
            UpdateRichText(element, action, appearance);
            UpdateSystemSettings(element, action, appearance);
            UpdateUIDefinitions(element, action, appearance);
        }

        /// <summary>
        /// Creates the fixed set of rules and UI definitions a new segmentation entity needs, then
        /// records its mid as the output. The rule instances are new each time, so running this
        /// twice for the same mid creates a second set of every rule and definition.
        /// </summary>
        private void HandleSegmentation(String mid)
        {
            // DependOn is passed unchanged as the path of the uniqueness validation and as the
            // parent of the defaults behavior; it may be null or empty.
            String dependOn = GetParameter<String>("DependOn");

            // Create per-segmentation instances
            EntityModel type = Map.GetEntity(new UniqueKey(Resources.Validation_AlwaysPreventAdd, "ValidationType"));
            // Each rule type is fetched by a key made of a resource GUID string and the rule-type
            // entity name, then an instance with a fresh GUID is attached to the new entity. This
            // first group puts an always-prevent validation and two always-prevent restrictions
            // (edit, delete) on the entity itself.
            AddValidationInstance4(Guid.NewGuid(), type, mid);

            type = Map.GetEntity(new UniqueKey(Resources.Restriction_AlwaysPreventEdit, "RestrictionType"));
            // The notifications parameter is fixed to the text NOT INVERSES, while the triggers
            // parameter is the entity mid, as AddRestrictionInstance1 writes it.
            AddRestrictionInstance1(Guid.NewGuid(), type, mid, "NOT INVERSES");

            type = Map.GetEntity(new UniqueKey(Resources.Restriction_AlwaysPreventDelete, "RestrictionType"));
            AddRestrictionInstance3(Guid.NewGuid(), type, mid);

            type = Map.GetEntity(new UniqueKey(Resources.Validation_CheckPropertyIsNotEmpty, "ValidationType"));
            // The not-empty validation is added for the base Name property, then once more for
            // each language, using the same name with an underscore and the language key appended;
            // with a language key K the property is the joined Name mid followed by _K.
            BusinessRulesHelper.AddValidation(Guid.NewGuid(), type, "PropertySet", true, TypeStore.GetPropertyType(TypeStore.Join(mid, "Name")));
            foreach (KeyValuePair<String, String> pair in LanguageHelper.GetLanguages())
            {
                BusinessRulesHelper.AddValidation(Guid.NewGuid(), type, "PropertySet", true, TypeStore.GetPropertyType(TypeStore.Join(mid, "Name") + "_" + pair.Key));
            }
            
            type = Map.GetEntity(new UniqueKey(Resources.Validation_CheckPropertyIsUnique, "ValidationType"));
            // Name uniqueness is checked with DependOn as the path, so its first step also becomes
            // a trigger when it is not empty (see AddValidationInstance6).
            AddValidationInstance6(Guid.NewGuid(), type, mid, TypeStore.Join(mid, "Name"), dependOn);

            type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetPropertyToDefault, "BehaviorType"));
            // New records start with Active set to true, through a PropertyInitialize behavior
            // whose value parameter is typed boolean.
            AddBehaviorInstance1(type, TypeStore.Join(mid, "Active"), "boolean", true);

            // Rather than creating a new rule, this appends the mid to the dynamic parameter of
            // one existing permission-setting behavior, so that behavior also covers the new
            // entity.
            BusinessRulesHelper.AppendToParameter(Map, "Behavior", new Guid(Resources.Behavior_ApplyPermissionSetting_PermissionSetting), "dynamic", mid);

            type = Map.GetEntity(new UniqueKey(Resources.Behavior_UpdateDefaults, "BehaviorType"));
            // The defaults behavior runs on add and edit, with DependOn as parent and Default as
            // the property it works on.
            AddBehaviorInstance4(Guid.NewGuid(), type, mid, dependOn, "Default");

            type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetSegmentationLanguages, "BehaviorType"));
            // Language behavior whose triggers are the entity's Name and, when the entity has one,
            // its Description (see AddBehaviorInstance104).
            AddBehaviorInstance104(Guid.NewGuid(), type, mid);

            // Add UIDefinitions
            AddUIDefinition(Guid.NewGuid(), String.Format("DataGridCellDefaults.{0}", mid), "DataGridCellDefaults", String.Format(Resources.UIDefinition_DataGridCellDefaults_Segmentation_Default_Definition, mid));
            AddUIDefinition(Guid.NewGuid(), String.Format("ColumnDefaults_{0}", mid), "ColumnDefaultsDefinition.Web", String.Format(Resources.UIDefinition_DataGridCellDefaults_Web_Segmentation_Default_Definition, mid));
            AddUIDefinition(Guid.NewGuid(), String.Format("Admin.Segmentation.{0}.Grid", mid), "DataGrid", String.Format(Resources.UIDefinition_Admin_Segmentation_Grid_Default_Definition, mid));
            // The doubled braces are escapes in String.Format, so for mid Region the alias becomes
            // {Region} while the definition name stays Region.Properties.
            AddUIDefinition(Guid.NewGuid(), String.Format("{0}.Properties", mid), String.Format("{{{0}}}", mid), "PropertyGrid", String.Format(Resources.UIDefinition_Segmentation_Properties_Default_Definition, mid));
            AddUIDefinition(Guid.NewGuid(), String.Format("{0}.Properties.Default", mid), "Default", "PropertyGridSection", String.Format(Resources.UIDefinition_Segmentation_Properties_Section_Default_Definition, mid));

            // Set only after every rule and definition has been created, so if any step throws,
            // the output stays null as Invoke left it.
            this.Segmentation = mid;
        }

        /// <summary>
        /// Dispatches on the element's owning entity to the private Update&lt;Entity&gt; method of
        /// this class, found by reflection. Each such method must keep the name Update plus the
        /// case label and the (String, String, Boolean) signature, and stay a non-static instance
        /// method, or the lookup returns null and a TngException is thrown. Entities missing from
        /// the case list fall out of the switch and get no rule changes at all.
        /// </summary>
        private void UpdateBusinessRules(String element, String action, String appearance)
        {
            // Mid of the entity that owns the element; for example, an element of Audit yields
            // Audit, which matches a case label and gives the method name UpdateAudit.
            String entity = TypeStore.GetType(element).Entity.Mid;

            switch (entity)
            {
                case "Person":
                case "TimeSheet":
                case "Client":
                case "Incident":
                case "KeyIssue":
                case "Audit":
                case "EntityProcessPeriod":
                case "PlanningRiskAssessment":
                case "EntityProcess":
                case "EntityObjective":
                case "EntityRisk":
                case "EntityControl":
                case "EntityTest":
                case "EntityRiskAssessment":
                case "EntityControlAssessment":
                case "AuditMilestone":
                case "WorkPlan":
                case "Step":
                case "AuditProcess":
                case "Objective":
                case "Risk":
                case "Control":
                case "Test":
                case "RiskAssessment":
                case "ControlAssessment":
                case "AuditQuestionnaire":
                case "AuditQuestionnaireSection":
                case "QuestionAnswer":
                case "Review":
                case "ReviewPoint":
                case "AuditReport":
                case "Problem":
                case "Finding":
                case "Action":
                case "ActionUpdate":
                case "DocumentRequest":
                case "Note":
                    {
                        String methodName = String.Format("Update{0}", entity);
                        // NonPublic together with Instance is what lets GetMethod find the private
                        // methods below. An exception thrown inside one of them reaches the caller
                        // wrapped in TargetInvocationException, as MethodInfo.Invoke always does.
                        System.Reflection.MethodInfo mi = GetType().GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                        if (!Object.Equals(mi, null))
                        {
                            // Removal uses the section the element is in now, read from the
                            // restriction notifications by GetSection. An element found in no
                            // listed section gets an empty string, which matches no section
                            // branch, so only rules the methods update whatever the section (such
                            // as the review behaviors) are removed.
                            if ((action == "ModifyRules") || (action == "Modify"))
                            {
                                String section = GetSection(element);
                                mi.Invoke(this, new Object[] { section, element, false });
                            }

                            // Adding runs after removal, so Modify moves the element from its old
                            // section to the Section parameter. With ModifyUI, or with appearance
                            // ReadOnly or Hidden, nothing is added, so a Modify that hides an
                            // element only takes it out of its rules.
                            if ((action != "ModifyUI") && ((appearance == "Normal") || (appearance == "ReadOnlyUI")))
                            {
                                String section = GetParameter<String>("Section");
                                mi.Invoke(this, new Object[] { section, element, true });
                            }
                        }
                        else
                        {
                            throw new TngException(String.Format("AddCustomization called with unsupported {0} entity", entity));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Each Update&lt;Entity&gt; method adds (add true) or removes (add false) the element in
        /// the notifications of the restrictions that belong to the given section, and in the
        /// elements of any related behavior. A section the method does not know changes no
        /// restriction. For Person, the staff and contact restrictions of the section are kept in
        /// step.
        /// </summary>
        private void UpdatePerson(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_PersonDefinitionTypeStaff, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_PersonDefinitionTypeContact, element, add);
            }
            else
            {
                if (section == "Roles")
                {
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_PersonRolesTypeStaff, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_PersonRolesTypeContact, element, add);
                }
            }
        }

        /// <summary>
        /// TimeSheet has Definition and Execution sections, each with a child edit restriction and
        /// a signed-off restriction, and no behaviors.
        /// </summary>
        private void UpdateTimeSheet(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_TimeSheetDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_TimeSheetDefinition, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_TimeSheetExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_TimeSheetExecution, element, add);
                }
            }
        }

        /// <summary>
        /// The section is ignored, so a Client element is always added to or removed from the one
        /// definition restriction, whatever Section says.
        /// </summary>
        private void UpdateClient(String section, String element, Boolean add)
        {
            UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_ClientDefinition, element, add);
        }

        /// <summary>
        /// Incident has three sections, and Execution also gets owner and confirmation-empty
        /// restrictions. The out-of-date review behavior is updated for every section, including an
        /// empty one, so removal from it always happens on Modify.
        /// </summary>
        private void UpdateIncident(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_IncidentDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_IncidentDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_IncidentDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Management")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_IncidentManagement, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_IncidentManagement, element, add);
                }
                else
                {
                    if (section == "Execution")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_IncidentExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_IncidentExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_IncidentExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_IncidentExecution_Confirmation, element, add);
                    }
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Incident, element, add);
        }

        /// <summary>
        /// Same shape as UpdateIncident: three sections, plus the review behavior updated whatever
        /// the section.
        /// </summary>
        private void UpdateKeyIssue(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_KeyIssueDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_KeyIssueDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_KeyIssueDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Management")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_KeyIssueManagement, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_KeyIssueManagement, element, add);
                }
                else
                {
                    if (section == "Execution")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_KeyIssueExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_KeyIssueExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_KeyIssueExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_KeyIssueExecution_Confirmation, element, add);
                    }
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_KeyIssue, element, add);
        }

        /// <summary>
        /// Like UpdateIncident but with no review behavior and no owner restriction in Execution.
        /// </summary>
        private void UpdateAudit(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_AuditDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Management")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_AuditManagement, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditManagement, element, add);
                }
                else
                {
                    if (section == "Execution")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_AuditExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_AuditExecution_Confirmation, element, add);
                    }
                }
            }
        }

        /// <summary>
        /// Only the Execution section has restrictions; an element in any other section leaves this
        /// entity's rules unchanged.
        /// </summary>
        private void UpdateEntityProcessPeriod(String section, String element, Boolean add)
        {
            if (section == "Execution")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_EntityProcessPeriodExecution, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_EntityProcessPeriodExecution, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityProcessPeriodExecution, element, add);
            }
        }

        /// <summary>
        /// Only Execution has restrictions, an always-prevent one and an owner one.
        /// </summary>
        private void UpdatePlanningRiskAssessment(String section, String element, Boolean add)
        {
            if (section == "Execution")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_PlanningRiskAssessmentExecution, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_PlanningRiskAssessmentExecution, element, add);
            }
        }

        /// <summary>
        /// Definition has one restriction and Execution two; there is no behavior.
        /// </summary>
        private void UpdateEntityProcess(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_EntityProcessDefinition, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_EntityProcessExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityProcessExecution, element, add);
                }
            }
        }

        /// <summary>
        /// Definition adds a locked-element restriction next to the child edit one, and the review
        /// behavior is updated whatever the section.
        /// </summary>
        private void UpdateEntityObjective(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityObjectiveDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_EntityObjectiveDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityObjectiveExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityObjectiveExecution, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityObjective, element, add);
        }

        /// <summary>
        /// Besides its own review behavior, the element is also listed in the parent review
        /// behavior, so changes to it mark both levels out of date.
        /// </summary>
        private void UpdateEntityRisk(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityRiskDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_EntityRiskDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityRiskExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityRiskExecution, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityRisk, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityRiskParent, element, add);
        }

        /// <summary>
        /// Same pattern as UpdateEntityRisk, with an own and a parent review behavior.
        /// </summary>
        private void UpdateEntityControl(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityControlDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_EntityControlDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityControlExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityControlExecution, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityControl, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityControlParent, element, add);
        }

        /// <summary>
        /// Same pattern as UpdateEntityRisk, with an own and a parent review behavior.
        /// </summary>
        private void UpdateEntityTest(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityTestDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_EntityTestDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityTestExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityTestExecution, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityTest, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityTestParent, element, add);
        }

        /// <summary>
        /// No restrictions, so the section is ignored and only the review behavior changes.
        /// </summary>
        private void UpdateEntityRiskAssessment(String section, String element, Boolean add)
        {
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityRiskAssessment, element, add);
        }

        /// <summary>
        /// No restrictions, so the section is ignored and only the review behavior changes.
        /// </summary>
        private void UpdateEntityControlAssessment(String section, String element, Boolean add)
        {
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_EntityControlAssessment, element, add);
        }

        /// <summary>
        /// Restrictions follow the Definition or Execution section; the milestone behavior is
        /// handled below under its own condition.
        /// </summary>
        private void UpdateAuditMilestone(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditMilestoneDefinition, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditMilestoneExecution, element, add);
                }
            }

            // As we never send all AuditMilestone on read only connection change, we need to ensure all relevant AuditMilestone on add are included
            if (!add || GetParameter<Boolean>("IncludeInGetEntity"))
            {
                // With add false the element is always subtracted, so Modify clears it from the
                // behavior whatever IncludeInGetEntity says; adding happens only when that flag is
                // true.
                UpdateBehavior(Resources.Behavior_AddMilestones_Audit, element, add);
            }
        }

        /// <summary>
        /// Definition has four restrictions, including a locked one; Execution has four, including
        /// owner and confirmation-empty. The review behavior is updated whatever the section.
        /// </summary>
        private void UpdateWorkPlan(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_WorkPlanDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_WorkPlanDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_WorkPlanDefinition_Confirmed, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_WorkPlanDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_WorkPlanExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_WorkPlanExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_WorkPlanExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_WorkPlanExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_WorkPlan, element, add);
        }

        /// <summary>
        /// Same restriction layout as UpdateWorkPlan, plus a parent review behavior next to the
        /// step's own.
        /// </summary>
        private void UpdateStep(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_StepDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_StepDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_StepDefinition_Confirmed, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_StepDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_StepExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_StepExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_StepExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_StepExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Step, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_StepParent, element, add);
        }

        /// <summary>
        /// AuditProcess has a Certification section between Definition and Execution, and no
        /// behavior.
        /// </summary>
        private void UpdateAuditProcess(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditProcessDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditProcessDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditProcessDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Certification")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditProcessCertification, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_AuditProcessCertification, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditProcessCertification, element, add);
                }
                else
                {
                    if (section == "Execution")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditProcessExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_AuditProcessExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditProcessExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_AuditProcessExecution_Confirmation, element, add);
                    }
                }
            }
        }

        /// <summary>
        /// Same layout as UpdateWorkPlan, with its own single review behavior.
        /// </summary>
        private void UpdateObjective(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ObjectiveDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ObjectiveDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ObjectiveDefinition_Confirmed, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ObjectiveDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ObjectiveExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_ObjectiveExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ObjectiveExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_ObjectiveExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Objective, element, add);
        }

        /// <summary>
        /// Same layout as UpdateStep: four restrictions per section plus own and parent review
        /// behaviors.
        /// </summary>
        private void UpdateRisk(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_RiskDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_RiskDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_RiskDefinition_Confirmed, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_RiskDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_RiskExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_RiskExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_RiskExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_RiskExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Risk, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_RiskParent, element, add);
        }

        /// <summary>
        /// Like UpdateRisk, plus a Certification section with child, owner and signed-off
        /// restrictions.
        /// </summary>
        private void UpdateControl(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ControlDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ControlDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ControlDefinition_Confirmed, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ControlDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Certification")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ControlCertification, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_ControlCertification, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ControlCertification, element, add);
                }
                else
                {
                    if (section == "Execution")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ControlExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_ControlExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ControlExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_ControlExecution_Confirmation, element, add);
                    }
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Control, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_ControlParent, element, add);
        }

        /// <summary>
        /// Same layout as UpdateRisk, with own and parent review behaviors.
        /// </summary>
        private void UpdateTest(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_TestDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_TestDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_TestDefinition_Confirmed, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_TestDefinition_Locked, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_TestExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_TestExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_TestExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_TestExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Test, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_TestParent, element, add);
        }

        /// <summary>
        /// The section is ignored: the element goes into, or comes out of, the child edit
        /// restriction of each of the seventeen review parent types at once.
        /// </summary>
        private void UpdateReview(String section, String element, Boolean add)
        {
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_IncidentReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_KeyIssueReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_WorkPlanReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_StepReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ObjectiveReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_RiskReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ControlReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_TestReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditReportReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ProblemReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_FindingReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ClientActionReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityActionReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditActionReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireSectionReview, element, add);
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_QuestionAnswerReview, element, add);
        }

        /// <summary>
        /// In Definition, each review point parent type gets both an always-prevent-child
        /// restriction and a parent-completer restriction, plus one signed-off restriction.
        /// Execution uses three restrictions that are shared by all parents.
        /// </summary>
        private void UpdateReviewPoint(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_WorkPlanReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_StepReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditProcessReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ObjectiveReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_RiskReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ControlReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_TestReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditReportReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ProblemReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_FindingReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireSectionReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_QuestionAnswerReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_WorkPlanReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_StepReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_AuditProcessReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_ObjectiveReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_RiskReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_ControlReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_TestReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_AuditReportReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_ProblemReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_FindingReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_AuditQuestionnaireReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_AuditQuestionnaireSectionReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfParentCompleter_QuestionAnswerReviewPointDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ReviewPointDefinition, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_ReviewPointExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_ReviewPointExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ReviewPointExecution, element, add);
                }
            }
        }

        /// <summary>
        /// Definition has three restrictions and Execution four; the review behavior is updated
        /// whatever the section.
        /// </summary>
        private void UpdateAuditReport(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditReportDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditReportDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditReportDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditReportExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_AuditReportExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditReportExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_AuditReportExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_AuditReport, element, add);
        }

        /// <summary>
        /// Same shape as UpdateAuditReport.
        /// </summary>
        private void UpdateProblem(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ProblemDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ProblemDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ProblemDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ProblemExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_ProblemExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ProblemExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_ProblemExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Problem, element, add);
        }

        /// <summary>
        /// Finding has a Response section with child, owner and signed-off restrictions, alongside
        /// Definition and Execution.
        /// </summary>
        private void UpdateFinding(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_FindingDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_FindingDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_FindingDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Response")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_FindingResponse, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_FindingResponse, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_FindingResponse, element, add);
                }
                else
                {
                    if (section == "Execution")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_FindingExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_FindingExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_FindingExecution, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_FindingExecution_Confirmation, element, add);
                    }
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Finding, element, add);
        }

        /// <summary>
        /// Action restrictions cover every parent type in Definition and three in Execution. On
        /// add, the Update parameter also controls how the element is linked to ActionUpdate,
        /// below.
        /// </summary>
        private void UpdateAction(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ClientActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_IncidentActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_KeyIssueActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityObjectiveActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityRiskActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityControlActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityTestActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ProblemActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_FindingActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_FindingActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ActionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ActionDefinition_Confirmed, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ClientActionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityActionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditActionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_ClientActionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityActionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_AuditActionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_ActionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsEmpty_ActionExecution_Confirmation, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_Action, element, add);

            // Update controls direction. None skips both steps. Anything but Up adds a behavior
            // that copies the Action value down to ActionUpdate, and anything but Down lists the
            // element in the behavior that updates Action from ActionUpdate. So Down does only the
            // first, Up only the second, and any other value, null included, does both. Removal
            // (add false) never reaches this block.
            if (add && GetParameter<String>("Update") != "None")
            {
                if (GetParameter<String>("Update") != "Up")
                {
                    EntityModel type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetElementToMatchParent, "BehaviorType"));
                    // The element's own name, not its mid, is joined onto both the ActionUpdate
                    // and the Action entity, so the two sides refer to the same-named element.
                    String name = TypeStore.GetType(element).Name;

                    // The behavior lives on ActionUpdate and fires when ActionUpdate.Action is
                    // set, following that link as its path.
                    AddBehaviorInstance14(Guid.NewGuid(), type, "ActionUpdate", "ActionUpdate.Action", "ActionUpdate.Action", TypeStore.Join("ActionUpdate", name), TypeStore.Join("Action", name));
                }

                if (GetParameter<String>("Update") != "Down")
                {
                    UpdateBehavior(Resources.Behavior_UpdateAction_ActionUpdate, element, add);
                }
            }
        }

        /// <summary>
        /// ActionUpdate has Definition, Execution and Review sections; each blocks edits in certain
        /// states through PreventEditIfElementIsSet restrictions. There is no behavior.
        /// </summary>
        private void UpdateActionUpdate(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ClientActionUpdateDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityActionUpdateDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditActionUpdateDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_ClientActionUpdateDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_EntityActionUpdateDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_AuditActionUpdateDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateDefinitionStateSubmitted, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateDefinitionStateAccepted, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateDefinitionStateRejected, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ClientActionUpdateExecution, element, add);
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityActionUpdateExecution, element, add);
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditActionUpdateExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_ClientActionUpdateExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_EntityActionUpdateExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_AuditActionUpdateExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateExecutionStateSubmitted, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateExecutionStateAccepted, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateExecutionStateRejected, element, add);
                }
                else
                {
                    if (section == "Review")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_ClientActionUpdateReview, element, add);
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_EntityActionUpdateReview, element, add);
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditActionUpdateReview, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateReviewStateAccepted, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_ActionUpdateReviewStateRejected, element, add);
                    }
                }
            }
        }

        /// <summary>
        /// DocumentRequest has Definition, Execution and Review sections, each mixing parent
        /// restrictions with state restrictions.
        /// </summary>
        private void UpdateDocumentRequest(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_StepDocumentRequestDefinition, element, add);
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_TestDocumentRequestDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_StepDocumentRequestDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_TestDocumentRequestDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_DocumentRequestExecutionStateSubmitted, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_DocumentRequestExecutionStateAccepted, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_DocumentRequestExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_DocumentRequestExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_DocumentRequestDefinitionStateSubmitted, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_DocumentRequestDefinitionStateAccepted, element, add);
                }
                else
                {
                    if (section == "Review")
                    {
                        UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_DocumentRequestReview, element, add);
                        UpdateRestriction(Resources.Restriction_PreventEditIfElementIsSet_DocumentRequestReviewStateAccepted, element, add);
                    }
                }
            }
        }

        /// <summary>
        /// The section is ignored and both note restrictions are always updated.
        /// </summary>
        private void UpdateNote(String section, String element, Boolean add)
        {
            UpdateRestriction(Resources.Restriction_AlwaysPreventEdit_NoteDefinition, element, add);
            UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_NoteDefinition, element, add);
        }

        /// <summary>
        /// Only the review behavior; the section is ignored.
        /// </summary>
        private void UpdateRiskAssessment(String section, String element, Boolean add)
        {
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_RiskAssessment, element, add);
        }

        /// <summary>
        /// Only the review behavior; the section is ignored.
        /// </summary>
        private void UpdateControlAssessment(String section, String element, Boolean add)
        {
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_ControlAssessment, element, add);
        }

        /// <summary>
        /// Definition and Execution restrictions, plus the review behavior whatever the section.
        /// </summary>
        private void UpdateAuditQuestionnaire(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditQuestionnaireDefinition, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotOwner_AuditQuestionnaireExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditQuestionnaireExecution, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_AuditQuestionnaire, element, add);
        }

        /// <summary>
        /// Execution uses a parent owner restriction rather than an owner one. Own and parent
        /// review behaviors are both updated.
        /// </summary>
        private void UpdateAuditQuestionnaireSection(String section, String element, Boolean add)
        {
            if (section == "Definition")
            {
                UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireSectionDefinition, element, add);
                UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditQuestionnaireSectionDefinition, element, add);
            }
            else
            {
                if (section == "Execution")
                {
                    UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireSectionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_AuditQuestionnaireSectionExecution, element, add);
                    UpdateRestriction(Resources.Restriction_PreventEditIfSignedOff_AuditQuestionnaireSectionExecution, element, add);
                }
            }

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_AuditQuestionnaireSection, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_AuditQuestionnaireSectionParent, element, add);
        }

        /// <summary>
        /// The section is ignored; the answer is always tied to its parent's owner and sign-off,
        /// and to own and parent review behaviors.
        /// </summary>
        private void UpdateQuestionAnswer(String section, String element, Boolean add)
        {
            UpdateRestriction(Resources.Restriction_AlwaysPreventEditChild_QuestionAnswer, element, add);
            UpdateRestriction(Resources.Restriction_PreventEditIfNotParentOwner_QuestionAnswer, element, add);
            UpdateRestriction(Resources.Restriction_PreventEditIfParentIsSignedOff_QuestionAnswerSectionCompletion, element, add);

            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_QuestionAnswer, element, add);
            UpdateBehavior(Resources.Behavior_SetReviewToOutOfDate_QuestionAnswerParent, element, add);
        }

        /// <summary>
        /// Handles links whose target entity is cached; all other elements leave this pass
        /// unchanged. Link default behaviors are removed on Modify and ModifyRules and re-added for
        /// visible appearances, except for links to Person. On Add it also protects the target from
        /// deletion while linked, creates picker grids once per target, and may set up a
        /// segmentation list.
        /// </summary>
        private void UpdateSegmentation(String element, String action, String appearance)
        {
            if (TypeStore.IsLink(element))
            {
                LinkType lt = TypeStore.GetLinkType(element);

                // Only process links to cached entities
                if (lt.Target.CachedType != EntityCachedType.None)
                {
                    // Entity is the link's owner, target the cached entity it points at, and
                    // inverse the link seen from the target's side, which the delete restriction
                    // below needs.
                    String entity = lt.Entity.Mid;
                    String target = lt.Target.Mid;
                    String inverse = lt.Inverse.Mid;

                    if ((action == "ModifyRules") || (action == "Modify"))
                    {
                        // Do not process the Person entity, delete any current instances
                        if (target != "Person")
                        {
                            // Both kinds are removed because the element may have been set up as
                            // normal or dependent before, and the new DependOn may choose the
                            // other kind.
                            UpdateSegmentationNormal(element, false);
                            UpdateSegmentationDependent(element, entity, false);
                        }
                    }

                    if (action != "ModifyUI")
                    {
                        if ((appearance == "Normal") || (appearance == "ReadOnlyUI"))
                        {
                            if (action == "Add")
                            {
                                // Always add this link to prevent it being deleted in the target record without being removed first
                                EntityModel rule = Map.GetEntity(new UniqueKey(Resources.Restriction_PreventDeleteIfLinked, "RestrictionType"));
                                // The restriction is placed on the target entity, with the inverse
                                // link as its parameter.
                                AddRestrictionInstance5(Guid.NewGuid(), rule, target, inverse);
                            }

                            if (target != "Person")
                            {
                                // Regular behavior instances for non-Person segmentations
                                String dependOn = GetParameter<String>("DependOn");
                                String dependPath = GetParameter<String>("DependPath");

                                // A non-empty DependOn makes the default depend on another link
                                // and adds a dependent-link validation; otherwise a plain
                                // SetLinkToDefault behavior is used.
                                if (!String.IsNullOrEmpty(dependOn))
                                {
                                    UpdateSegmentationDependent(element, entity, true);
                                }
                                else
                                {
                                    UpdateSegmentationNormal(element, true);
                                }
                            }

                            if (action == "Add")
                            {
                                if (lt.IsOneToMany)
                                {
                                    // Each of the three definitions is added only if no definition
                                    // of that name exists, so several links to the same target
                                    // share one picker grid, one web picker grid and one
                                    // column-defaults definition.
                                    if (!UIDefinitionStore.Contains(String.Format("Picker.{0}.Grid", target)))
                                    {
                                        AddPickerDataGrid(target);
                                    }

                                    if (!UIDefinitionStore.Contains(String.Format("Picker.{0}.Grid.Web", target)))
                                    {
                                        AddPickerDataGridWeb(target);
                                    }

                                    if (!UIDefinitionStore.Contains(String.Format("ColumnDefaults_{0}", target)))
                                    {
                                        AddUIDefinition(Guid.NewGuid(), String.Format("ColumnDefaults_{0}", target), "ColumnDefaultsDefinition.Web", String.Format(Resources.UIDefinition_DataGridCellDefaults_Web_Segmentation_Default_Definition, target));
                                    }
                                }
                            }
                        }

                        // This runs whatever the appearance, so even a hidden or read-only
                        // one-to-many link with a Buddy gets the list behavior.
                        if (action == "Add")
                        {
                            // Create a notification if the segmentation is one-to-many and a buddy has been supplied
                            String buddy = GetParameter<String>("Buddy");

                            if (lt.IsOneToMany && !String.IsNullOrEmpty(buddy))
                            {
                                // Create a behavior to build the list
                                EntityModel type = Map.GetEntity(new UniqueKey(Resources.Behavior_BuildSegmentationList, "BehaviorType"));
                                // The list-building behavior sits on the link's owning entity,
                                // with the link mid and the buddy property joined onto that entity
                                // as its parameters.
                                AddBehaviorInstance29(Guid.NewGuid(), type, lt.Entity.Mid, lt.Mid, TypeStore.Join(lt.Entity.Mid, buddy));

                                // Create a Behavior to NotifyQueue with the UpdateSegmentationLists queue, but only if the target doesn't already have one
                                String entityMid = lt.Target.Mid;
                                CriteriaGroup criteria = new CriteriaGroup("Behavior.Parameters");
                                criteria.Add(new ComparisonCriterion("BehaviorParameter.Name", "queue"));
                                criteria.Add(new ComparisonCriterion("BehaviorParameter.Value", "UpdateSegmentationLists"));

                                // One NotifyQueue behavior per target serves every segmentation
                                // list, so it is created only when the search finds none on the
                                // target whose queue parameter is UpdateSegmentationLists.
                                UniqueKey uid = BusinessRulesHelper.FindBusinessRule(Map, "Behavior", Resources.Behavior_NotifyQueue, entityMid, criteria);

                                if (Object.Equals(uid, null))
                                {
                                    type = Map.GetEntity(new UniqueKey(Resources.Behavior_NotifyQueue, "BehaviorType"));
                                    AddBehaviorInstance66(Guid.NewGuid(), type, entityMid, TypeStore.Join(entityMid, "Name"), "UpdateSegmentationLists");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The add path creates a LinkInitialize behavior that sets the link to the target record
        /// whose Default property is set. The remove path deletes every SetLinkToDefault behavior
        /// found for the element, not just the first.
        /// </summary>
        private void UpdateSegmentationNormal(String element, Boolean add)
        {
            if (add)
            {
                EntityModel type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetLinkToDefault, "BehaviorType"));
                AddBehaviorInstance2(type, element, "Default");
            }
            else
            {
                foreach (ResultRow rr in BusinessRulesHelper.FindBusinessRules(Map, "Behavior", Resources.Behavior_SetLinkToDefault, element))
                {
                    Map.DeleteEntity(rr.Uid);
                }
            }
        }

        /// <summary>
        /// The add path creates a behavior that fires when the first step of DependOn is set, plus
        /// a validation on the owning entity that the link agrees with DependOn and DependPath. The
        /// remove path deletes at most one of each, found by a link parameter equal to the element.
        /// </summary>
        private void UpdateSegmentationDependent(String element, String entity, Boolean add)
        {
            if (add)
            {
                String dependOn = GetParameter<String>("DependOn");
                String dependPath = GetParameter<String>("DependPath");

                EntityModel type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetDependentLinkToDefault, "BehaviorType"));
                AddBehaviorInstance19(Guid.NewGuid(), type, TypeStore.GetFirstStep(dependOn), element, dependOn, dependPath);

                type = Map.GetEntity(new UniqueKey(Resources.Validation_CheckDependentLink, "ValidationType"));
                AddValidationInstance16(Guid.NewGuid(), type, entity, element, dependOn, dependPath);
            }
            else
            {
                // Matched on the link parameter because the behavior is attached to the DependOn
                // step's link type, not to the element itself.
                CriteriaGroup cg = new CriteriaGroup("Behavior.Parameters");
                cg.Add(new ComparisonCriterion("BehaviorParameter.Name", "link"));
                cg.Add(new ComparisonCriterion("BehaviorParameter.Value", element));

                UniqueKey uid = BusinessRulesHelper.FindBusinessRule(Map, "Behavior", Resources.Behavior_SetDependentLinkToDefault, String.Empty, cg);

                if (!Object.Equals(uid, null))
                {
                    Map.DeleteEntity(uid);
                }

                cg = new CriteriaGroup("Validation.Parameters");
                cg.Add(new ComparisonCriterion("ValidationParameter.Name", "link"));
                cg.Add(new ComparisonCriterion("ValidationParameter.Value", element));

                // The validation search is scoped to the owning entity, unlike the behavior search
                // above.
                uid = BusinessRulesHelper.FindBusinessRule(Map, "Validation", Resources.Validation_CheckDependentLink, entity, cg);

                if (!Object.Equals(uid, null))
                {
                    Map.DeleteEntity(uid);
                }
            }
        }

        /// <summary>
        /// Keeps the element listed in the Copy system setting. On Modify or ModifyRules it is
        /// first taken out of the setting for its current section; unless the action is ModifyUI it
        /// is then added for the Section parameter when IncludeInCopy is true, whatever the
        /// appearance.
        /// </summary>
        private void UpdateSystemSettings(String element, String action, String appearance)
        {
            String entity = TypeStore.GetType(element).Entity.Mid;

            if ((action == "ModifyRules") || (action == "Modify"))
            {
                String section = GetSection(element);

                UpdateSystemSetting("Copy", element, section, entity, false);
            }

            if (action != "ModifyUI")
            {
                String section = GetParameter<String>("Section");

                if (GetParameter<Boolean>("IncludeInCopy"))
                {
                    UpdateSystemSetting("Copy", element, section, entity, true);
                }
            }
        }

        /// <summary>
        /// Picks the section-specific setting when it exists, otherwise falls back to the
        /// entity-wide one; when neither exists, nothing changes. For name Copy, entity Audit and
        /// section Definition, it tries Copy.Audit.Definition and then Copy.Audit.
        /// </summary>
        private void UpdateSystemSetting(String name, String element, String section, String entity, Boolean add)
        {
            UniqueKey uid = null;

            if (SystemSettingStore.Exists(GetSystemSettingName(name, entity, section)))
            {
                uid = SystemSettingStore.GetUid(GetSystemSettingName(name, entity, section));
            }
            else if (SystemSettingStore.Exists(GetSystemSettingName(name, entity, null)))
            {
                uid = SystemSettingStore.GetUid(GetSystemSettingName(name, entity, null));
            }

            if (!Object.Equals(uid, null))
            {
                EntityModel setting = Map.GetEntity(uid);

                if (add)
                {
                    // The setting's value is treated as a list of elements that the helper appends
                    // to or subtracts from.
                    BusinessRulesHelper.AppendToValue(setting, element);
                }
                else
                {
                    BusinessRulesHelper.SubtractFromValue(setting, element);
                }
            }
        }

        /// <summary>
        /// Builds prefix.mid, adding .suffix only when the suffix is not null or empty. For
        /// example, (Copy, Audit, Definition) gives Copy.Audit.Definition and (Copy, Audit, null)
        /// gives Copy.Audit. An empty section from GetSection therefore gives the entity-wide name.
        /// </summary>
        private String GetSystemSettingName(String prefix, String mid, String suffix)
        {
            String result = prefix + ".";
            result += mid;

            if (!String.IsNullOrEmpty(suffix))
            {
                result += "." + suffix;
            }

            return result;
        }

        /// <summary>
        /// Keeps the mandatory validations in line with the Mandatory parameter. On Modify or
        /// ModifyRules, every kind is removed first so a change of level leaves no stale
        /// validation. Adding happens only for Normal or ReadOnlyUI appearance and not for
        /// ModifyUI.
        /// </summary>
        private void UpdateMandatory(String element, String action, String appearance)
        {
            if ((action == "ModifyRules") || (action == "Modify"))
            {
                UpdateMandatoryAlways(element, false);
                UpdateMandatoryConditional(element, false);
                UpdateMandatorySignOff("Prepared", element, false);
                UpdateMandatorySignOff("Confirmed", element, false);
                UpdateMandatorySignOff("Completed", element, false);
                UpdateMandatorySignOff("Approved", element, false);
            }

            if (action != "ModifyUI")
            {
                if ((appearance == "Normal") || (appearance == "ReadOnlyUI"))
                {
                    String mandatory = GetParameter<String>("Mandatory");

                    // Sign-off levels cascade to every later stage: Prepared adds Prepared,
                    // Confirmed, Completed and Approved, while Approved adds only Approved. Null
                    // or any other value matches no case and adds nothing.
                    switch (mandatory)
                    {
                        case "Always":
                            {
                                UpdateMandatoryAlways(element, true);
                                break;
                            }

                        case "Conditional":
                            {
                                UpdateMandatoryConditional(element, true);
                                break;
                            }

                        case "Prepared":
                            {
                                UpdateMandatorySignOff("Prepared", element, true);
                                UpdateMandatorySignOff("Confirmed", element, true);
                                UpdateMandatorySignOff("Completed", element, true);
                                UpdateMandatorySignOff("Approved", element, true);
                                break;
                            }

                        case "Confirmed":
                            {
                                UpdateMandatorySignOff("Confirmed", element, true);
                                UpdateMandatorySignOff("Completed", element, true);
                                UpdateMandatorySignOff("Approved", element, true);
                                break;
                            }

                        case "Completed":
                            {
                                UpdateMandatorySignOff("Completed", element, true);
                                UpdateMandatorySignOff("Approved", element, true);
                                break;
                            }

                        case "Approved":
                            {
                                UpdateMandatorySignOff("Approved", element, true);
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Properties get a not-empty validation on PropertySet and links a not-empty validation on
        /// LinkSet. An element that is neither is left alone. Removal deletes at most one
        /// validation per call.
        /// </summary>
        private void UpdateMandatoryAlways(String element, Boolean add)
        {
            if (TypeStore.IsProperty(element))
            {
                if (add)
                {
                    // Create a new Validation to check the property
                    EntityModel type = Map.GetEntity(new UniqueKey(Resources.Validation_CheckPropertyIsNotEmpty, "ValidationType"));
                    BusinessRulesHelper.AddValidation(Guid.NewGuid(), type, "PropertySet", true, TypeStore.GetPropertyType(element));
                }
                else
                {
                    // Remove any existing Validation to check the property
                    UniqueKey uid = BusinessRulesHelper.FindBusinessRule(Map, "Validation", Resources.Validation_CheckPropertyIsNotEmpty, element);

                    if (!Object.Equals(uid, null))
                    {
                        Map.DeleteEntity(uid);
                    }
                }
            }
            else
                if (TypeStore.IsLink(element))
                {
                    if (add)
                    {
                        // Create a new Validation to check the link
                        EntityModel type = Map.GetEntity(new UniqueKey(Resources.Validation_CheckLinkIsNotEmpty, "ValidationType"));
                        BusinessRulesHelper.AddValidation(Guid.NewGuid(), type, "LinkSet", true, TypeStore.GetLinkType(element));
                    }
                    else
                    {
                        // Remove any existing Validation to check the link
                        UniqueKey uid = BusinessRulesHelper.FindBusinessRule(Map, "Validation", Resources.Validation_CheckLinkIsNotEmpty, element);

                        if (!Object.Equals(uid, null))
                        {
                            Map.DeleteEntity(uid);
                        }
                    }
                }
        }

        private void UpdateMandatoryConditional(String element, Boolean add)
        {
            // The validation is attached to the owning entity, which also scopes the search on
            // removal.
            String entity = TypeStore.GetType(element).Entity.Mid;
            
            if (add)
            {
                // Create a new Validation to check when the parent is changes
                String triggers = element + ", " + TypeStore.GetFirstStep(GetParameter<String>("Parent"));
                // Parent is the element whose value decides when this one becomes required. The
                // triggers string is the element, a comma and a space, then the first step of
                // Parent; for element X and first step S it reads X, S, which is the prefix the
                // removal below searches for.
                String parent = GetParameter<String>("Parent");
                String vtype = GetParameter<String>("VType");
                Object value = GetParameter<Object>("Value");

                EntityModel type = Map.GetEntity(new UniqueKey(Resources.Validation_CheckElementIsNotEmptyIfElementIsSet, "ValidationType"));
                // The value parameter is stored under the type name given by VType, so the
                // comparison value keeps its own type.
                AddValidationInstance37(Guid.NewGuid(), type, entity, triggers, element, parent, vtype, value);
            }
            else
            {
                // Remove any existing Validation to check when the parent is changes
                CriteriaGroup cg = new CriteriaGroup("Validation.Parameters");
                cg.Add(new ComparisonCriterion("ValidationParameter.Name", "triggers"));
                // Matched by prefix because the stored triggers string starts with the element, a
                // comma and the parent step; the comma keeps a longer element name from matching.
                cg.Add(new LikeCriterion("ValidationParameter.Value", element + ",%"));
                UniqueKey uid = BusinessRulesHelper.FindBusinessRule(Map, "Validation", Resources.Validation_CheckElementIsNotEmptyIfElementIsSet, entity, cg);

                if (!Object.Equals(uid, null))
                {
                    Map.DeleteEntity(uid);
                }
            }
        }

        /// <summary>
        /// The validation is attached to the SignOff entity rather than the element's entity. Its
        /// trigger and parent are SignOff plus the entity mid and the stage; for entity Audit and
        /// stage Prepared both are SignOff.AuditPrepared. The element parameter says which element
        /// must be filled.
        /// </summary>
        private void UpdateMandatorySignOff(String signOff, String element, Boolean add)
        {
            String entity = TypeStore.GetType(element).Entity.Mid;

            if (add)
            {
                // Create a new Validation to check the sign off element when a Parent is saved
                EntityModel type = Map.GetEntity(new UniqueKey(Resources.Validation_PreventAddIfParentElementIsEmpty, "ValidationType"));

                AddValidationInstance10(Guid.NewGuid(), type, "SignOff", String.Format("SignOff.{0}{1}", entity, signOff), String.Format("SignOff.{0}{1}", entity, signOff), element);
            }
            else
            {
                // Remove any existing Validation to check the sign off element when a Parent is saved
                CriteriaGroup criteria = new CriteriaGroup();
                // Two parameter groups are combined in one criteria group: one for the triggers
                // value of this entity and stage, and one for the element. This is what tells
                // apart validations for different elements at the same stage.
                CriteriaGroup cg1 = new CriteriaGroup("Validation.Parameters");
                cg1.Add(new ComparisonCriterion("ValidationParameter.Name", "triggers"));
                cg1.Add(new ComparisonCriterion("ValidationParameter.Value", String.Format("SignOff.{0}{1}", entity, signOff)));

                CriteriaGroup cg2 = new CriteriaGroup("Validation.Parameters");
                cg2.Add(new ComparisonCriterion("ValidationParameter.Name", "element"));
                cg2.Add(new ComparisonCriterion("ValidationParameter.Value", element));

                criteria.Add(cg1);
                criteria.Add(cg2);

                UniqueKey uid = BusinessRulesHelper.FindBusinessRule(Map, "Validation", Resources.Validation_PreventAddIfParentElementIsEmpty, "SignOff", criteria);

                if (!Object.Equals(uid, null))
                {
                    Map.DeleteEntity(uid);
                }
            }
        }

        /// <summary>
        /// Only on Add with appearance ReadOnly, and only for an element whose name ends in _Plain
        /// and whose base property is rich text. The behavior created on the entity keeps that
        /// plain copy filled from the rich-text property.
        /// </summary>
        private void UpdateRichText(String element, String action, String appearance)
        {
            if ((action == "Add") && (appearance == "ReadOnly") && element.EndsWith("_Plain"))
            {
                // Replace removes every _Plain in the name, not just the trailing one; for
                // Audit.Summary_Plain it gives Audit.Summary.
                String property = element.Replace("_Plain", String.Empty);

                if (TypeStore.IsProperty(property) && (TypeStore.GetPropertyType(property).DataType == "RichText"))
                {
                    String entity = TypeStore.GetType(element).Entity.Mid;

                    EntityModel type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetPlainText, "BehaviorType"));
                    AddBehavior106(Guid.NewGuid(), type, entity, property);
                }
            }
        }

        /// <summary>
        /// Each Add…Instance helper creates one rule of the given type on a trigger kind and model
        /// type, then adds the named parameters, each stored with a type name. This one initializes
        /// a property on creation; it makes its own GUID rather than taking one.
        /// </summary>
        private EntityModel AddBehaviorInstance1(EntityModel type, String property, String typeName, Object value)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(Guid.NewGuid(), type, "PropertyInitialize", true, TypeStore.GetPropertyType(property));

            BusinessRulesHelper.AddParameter(instance, "value", typeName, value);

            return instance;
        }

        /// <summary>
        /// A LinkInitialize behavior on the link, whose property parameter names the target-side
        /// property used to pick the default record.
        /// </summary>
        private EntityModel AddBehaviorInstance2(EntityModel type, String link, String property)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(Guid.NewGuid(), type, "LinkInitialize", true, TypeStore.GetLinkType(link));

            BusinessRulesHelper.AddParameter(instance, "property", "string", property);

            return instance;
        }

        /// <summary>
        /// An EntityAddEdit behavior on the entity, with parent and property string parameters.
        /// </summary>
        private EntityModel AddBehaviorInstance4(Guid guid, EntityModel type, String entity, String parent, String property)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(guid, type, "EntityAddEdit", true, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "parent", "string", parent);
            BusinessRulesHelper.AddParameter(instance, "property", "string", property);

            return instance;
        }

        /// <summary>
        /// A TriggerSet behavior on the entity, with the triggers, path and the two element names
        /// it keeps in step.
        /// </summary>
        private EntityModel AddBehaviorInstance14(Guid guid, EntityModel type, String entity, String trigger, String path, String element1, String element2)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "triggers", "string", trigger);
            BusinessRulesHelper.AddParameter(instance, "path", "string", path);
            BusinessRulesHelper.AddParameter(instance, "element1", "string", element1);
            BusinessRulesHelper.AddParameter(instance, "element2", "string", element2);

            return instance;
        }

        /// <summary>
        /// Attached to the link type named by trigger, so it fires when that link is set; link,
        /// parent and path say which link to default and where to look.
        /// </summary>
        private EntityModel AddBehaviorInstance19(Guid guid, EntityModel type, String trigger, String link, String parent, String path)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(guid, type, "LinkSet", true, TypeStore.GetLinkType(trigger));

            BusinessRulesHelper.AddParameter(instance, "link", "string", link);
            BusinessRulesHelper.AddParameter(instance, "parent", "string", parent);
            BusinessRulesHelper.AddParameter(instance, "path", "string", path);

            return instance;
        }

        /// <summary>
        /// An EntityAddEdit behavior whose link and property parameters name the list link and the
        /// buddy property.
        /// </summary>
        private EntityModel AddBehaviorInstance29(Guid guid, EntityModel type, String entity, String link, String property)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(guid, type, "EntityAddEdit", true, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "link", "string", link);
            BusinessRulesHelper.AddParameter(instance, "property", "string", property);

            return instance;
        }

        /// <summary>
        /// An EntitySave behavior whose elements parameter limits which changes notify the named
        /// queue.
        /// </summary>
        private EntityModel AddBehaviorInstance66(Guid guid, EntityModel type, String entity, String elements, String queue)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(guid, type, "EntitySave", true, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "elements", "string", elements);
            BusinessRulesHelper.AddParameter(instance, "queue", "string", queue);

            return instance;
        }

        /// <summary>
        /// Triggers start as the entity's Name element. If the entity has a Description property,
        /// JoinMids merges the two names into one triggers value.
        /// </summary>
        private EntityModel AddBehaviorInstance104(Guid guid, EntityModel type, String entity)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));

            String triggers = String.Empty;
            triggers += TypeStore.Join(entity, "Name");

            if (TypeStore.IsProperty(entity, "Description"))
            {
                triggers = TypeStore.JoinMids(new String[] { triggers, TypeStore.Join(entity, "Description") });
            }

            BusinessRulesHelper.AddParameter(instance, "triggers", "string", triggers);

            return instance;
        }

        /// <summary>
        /// An EntityAddEdit behavior with the rich-text property as its only parameter.
        /// </summary>
        private EntityModel AddBehavior106(Guid guid, EntityModel type, String entity, String property)
        {
            EntityModel instance = BusinessRulesHelper.AddBehavior(guid, type, "EntityAddEdit", true, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "property", "string", property);

            return instance;
        }

        /// <summary>
        /// A restriction on TriggerSet whose triggers parameter is the entity mid itself.
        /// </summary>
        private EntityModel AddRestrictionInstance1(Guid guid, EntityModel type, String entity, String notifications)
        {
            EntityModel instance = BusinessRulesHelper.AddRestriction(guid, type, "TriggerSet", false, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "triggers", "string", entity);
            BusinessRulesHelper.AddParameter(instance, "notifications", "string", notifications);

            return instance;
        }

        /// <summary>
        /// An EntityDelete restriction with no parameters.
        /// </summary>
        private EntityModel AddRestrictionInstance3(Guid guid, EntityModel type, String entity)
        {
            EntityModel instance = BusinessRulesHelper.AddRestriction(guid, type, "EntityDelete", false, TypeStore.GetEntityType(entity));

            return instance;
        }

        /// <summary>
        /// An EntityDelete restriction whose link parameter says which link must be empty before
        /// delete.
        /// </summary>
        private EntityModel AddRestrictionInstance5(Guid guid, EntityModel type, String entity, String link)
        {
            EntityModel instance = BusinessRulesHelper.AddRestriction(guid, type, "EntityDelete", true, TypeStore.GetEntityType(entity));
            BusinessRulesHelper.AddParameter(instance, "link", "string", link);

            return instance;
        }
        
        /// <summary>
        /// The entity mid is used both as trigger and as notification.
        /// </summary>
        private EntityModel AddValidationInstance4(Guid guid, EntityModel type, String entity)
        {
            EntityModel instance = BusinessRulesHelper.AddValidation(guid, type, "TriggerSet", false, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "triggers", "string", entity);
            BusinessRulesHelper.AddParameter(instance, "notifications", "string", entity);

            return instance;
        }

        /// <summary>
        /// Triggers are the property alone when the first step of path comes back empty. Otherwise
        /// they are the property, a comma and a space, then that step; for property P and step S
        /// the value is P, S. Notifications and the property parameter are always just the
        /// property.
        /// </summary>
        private EntityModel AddValidationInstance6(Guid guid, EntityModel type, String entity, String property, String path)
        {
            EntityModel instance = BusinessRulesHelper.AddValidation(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));

            String parent = TypeStore.GetFirstStep(path);

            if (parent == String.Empty)
            {
                BusinessRulesHelper.AddParameter(instance, "triggers", "string", property);
            }
            else
            {
                BusinessRulesHelper.AddParameter(instance, "triggers", "string", String.Format("{0}, {1}", property, parent));
            }

            BusinessRulesHelper.AddParameter(instance, "notifications", "string", property);
            BusinessRulesHelper.AddParameter(instance, "property", "string", property);
            BusinessRulesHelper.AddParameter(instance, "parent", "string", parent);
            BusinessRulesHelper.AddParameter(instance, "path", "string", path);

            return instance;
        }

        /// <summary>
        /// Used for sign-off checks, where entity is SignOff and both trigger and parent are the
        /// same SignOff element string.
        /// </summary>
        private EntityModel AddValidationInstance10(Guid guid, EntityModel type, String entity, String trigger, String parent, String element)
        {
            EntityModel instance = BusinessRulesHelper.AddValidation(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "triggers", "string", trigger);
            BusinessRulesHelper.AddParameter(instance, "notifications", "string", entity);
            BusinessRulesHelper.AddParameter(instance, "parent", "string", parent);
            BusinessRulesHelper.AddParameter(instance, "element", "string", element);

            return instance;
        }

        /// <summary>
        /// When parent is null, empty or contains a backslash, only its first step joins the link
        /// in triggers and notifications hold just the link. Otherwise the parent is used whole,
        /// and triggers and notifications are both the link, a comma and a space, then the parent.
        /// </summary>
        private EntityModel AddValidationInstance16(Guid guid, EntityModel type, String entity, String link, String parent, String path)
        {
            EntityModel instance = BusinessRulesHelper.AddValidation(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));

            if (String.IsNullOrEmpty(parent) || (parent.Contains(@"\")))
            {
                BusinessRulesHelper.AddParameter(instance, "triggers", "string", String.Format("{0}, {1}", link, TypeStore.GetFirstStep(parent)));
                BusinessRulesHelper.AddParameter(instance, "notifications", "string", link);
            }
            else
            {
                BusinessRulesHelper.AddParameter(instance, "triggers", "string", String.Format("{0}, {1}", link, parent));
                BusinessRulesHelper.AddParameter(instance, "notifications", "string", String.Format("{0}, {1}", link, parent));
            }

            BusinessRulesHelper.AddParameter(instance, "link", "string", link);
            BusinessRulesHelper.AddParameter(instance, "parent", "string", parent);
            BusinessRulesHelper.AddParameter(instance, "path", "string", path);

            return instance;
        }

        /// <summary>
        /// The value parameter is typed by vtype, while every other parameter is a plain string.
        /// </summary>
        private EntityModel AddValidationInstance37(Guid guid, EntityModel type, String entity, String triggers, String element, String path, String vtype, Object value)
        {
            EntityModel instance = BusinessRulesHelper.AddValidation(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));

            BusinessRulesHelper.AddParameter(instance, "triggers", "string", triggers);
            BusinessRulesHelper.AddParameter(instance, "notifications", "string", element);
            BusinessRulesHelper.AddParameter(instance, "element", "string", element);
            BusinessRulesHelper.AddParameter(instance, "path", "string", path);
            BusinessRulesHelper.AddParameter(instance, "value", vtype, value);

            return instance;
        }

        /// <summary>
        /// One Section per listed restriction, named by the section it stands for, with the
        /// elements currently in that restriction's notifications. GetSection uses these lists to
        /// find where an element lives before Modify removes it, so each Update&lt;Entity&gt;
        /// method with sections needs a restriction listed here for every section it handles.
        /// Section names repeat across entities, and the order sets which one GetSection finds
        /// first.
        /// </summary>
        private List<Section> GetSections()
        {
            List<Section> sections = new List<Section>()
            {
                CreateSection("Definition", Resources.Restriction_PreventEditIfElementIsSet_PersonDefinitionTypeStaff),
                CreateSection("Roles", Resources.Restriction_PreventEditIfElementIsSet_PersonRolesTypeStaff),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEdit_ClientDefinition),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEdit_IncidentDefinition),
                CreateSection("Management", Resources.Restriction_AlwaysPreventEdit_IncidentManagement),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEdit_IncidentExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEdit_KeyIssueDefinition),
                CreateSection("Management", Resources.Restriction_AlwaysPreventEdit_KeyIssueManagement),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEdit_KeyIssueExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEdit_AuditDefinition),
                CreateSection("Management", Resources.Restriction_AlwaysPreventEdit_AuditManagement),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEdit_AuditExecution),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEdit_EntityProcessPeriodExecution),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEdit_PlanningRiskAssessmentExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEdit_EntityProcessDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEdit_EntityProcessExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_EntityObjectiveDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_EntityObjectiveExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_EntityRiskDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_EntityRiskExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_EntityControlDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_EntityControlExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_EntityTestDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_EntityTestExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_AuditMilestoneDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_AuditMilestoneExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_WorkPlanDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_WorkPlanExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_StepDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_StepExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_AuditProcessDefinition),
                CreateSection("Certification", Resources.Restriction_AlwaysPreventEditChild_AuditProcessCertification),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_AuditProcessExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_ObjectiveDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_ObjectiveExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_RiskDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_RiskExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_ControlDefinition),
                CreateSection("Certification", Resources.Restriction_AlwaysPreventEditChild_ControlCertification),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_ControlExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_TestDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_TestExecution),
                CreateSection("Definition", Resources.Restriction_PreventEditIfSignedOff_ReviewPointDefinition),
                CreateSection("Execution", Resources.Restriction_PreventEditIfSignedOff_ReviewPointExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_AuditReportDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_AuditReportExecution),
                CreateSection("Definition", Resources.Restriction_PreventEditIfSignedOff_ProblemDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_ProblemExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_FindingDefinition),
                CreateSection("Response", Resources.Restriction_AlwaysPreventEditChild_FindingResponse),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_FindingExecution),
                CreateSection("Definition", Resources.Restriction_PreventEditIfSignedOff_ActionDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_AuditActionExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_AuditActionUpdateDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_AuditActionUpdateExecution),
                CreateSection("Review", Resources.Restriction_AlwaysPreventEditChild_AuditActionUpdateReview),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEdit_NoteDefinition),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireSectionDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_AuditQuestionnaireSectionExecution),
                CreateSection("Definition", Resources.Restriction_AlwaysPreventEditChild_StepDocumentRequestDefinition),
                CreateSection("Execution", Resources.Restriction_AlwaysPreventEditChild_DocumentRequestExecution),
                CreateSection("Review", Resources.Restriction_AlwaysPreventEditChild_DocumentRequestReview)
            };

            return sections;
        }

        /// <summary>
        /// Reads the notifications parameter of the restriction whose GUID is given and splits its
        /// stored value into mids. FindParameter must return a key to an existing row, since its
        /// entity is read straight away.
        /// </summary>
        private Section CreateSection(String name, String guid)
        {
            UniqueKey uid = BusinessRulesHelper.FindParameter(Map, "Restriction", new Guid(guid), "notifications");
            String[] elements = TypeStore.SplitMids((String)Map.GetEntity(uid).Properties["RestrictionParameter.Value"].Value);

            return new Section(name, elements);
        }

        /// <summary>
        /// Returns the name of the first section whose elements contain the element, comparing
        /// strings exactly, or an empty string when none does. An empty result matches no branch in
        /// the Update&lt;Entity&gt; methods or in the system setting name.
        /// </summary>
        private String GetSection(String element)
        {
            foreach (Section section in Sections)
            {
                if (section.Contains(element))
                {
                    return section.Name;
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Adds or removes the element in the elements parameter of the behavior whose GUID string
        /// is given; new Guid throws FormatException on a malformed string.
        /// </summary>
        private void UpdateBehavior(String guid, String element, Boolean add)
        {
            if (add)
            {
                BusinessRulesHelper.AppendToParameter(Map, "Behavior", new Guid(guid), "elements", element);
            }
            else
            {
                BusinessRulesHelper.SubtractFromParameter(Map, "Behavior", new Guid(guid), "elements", element);
            }
        }

        /// <summary>
        /// Adds or removes the element in the notifications parameter of the restriction whose GUID
        /// string is given. These same lists are what GetSections reads back.
        /// </summary>
        private void UpdateRestriction(String guid, String element, Boolean add)
        {
            if (add)
            {
                BusinessRulesHelper.AppendToParameter(Map, "Restriction", new Guid(guid), "notifications", element);
            }
            else
            {
                BusinessRulesHelper.SubtractFromParameter(Map, "Restriction", new Guid(guid), "notifications", element);
            }
        }

        /// <summary>
        /// Updates every UI definition for the element's owning entity. Two flags decide where it
        /// can appear: isSegmentation (a link to a cached target that has a Name property) and
        /// isNumeric. Property grids are updated first, one per definition name for the entity,
        /// followed by data grid defaults, web column defaults, filters, chart segmentations and
        /// hierarchy matrix segmentations.
        /// </summary>
        private void UpdateUIDefinitions(String element, String action, String appearance)
        {
            String entity = TypeStore.GetType(element).Entity.Mid;
            // HideFrom defaults to None, which leaves hideFromXml empty. Any other value is
            // formatted into the resource template as text and passed to each definition's
            // template.
            HideFrom hideFrom = GetParameterEnum<HideFrom>("HideFrom", HideFrom.None);
            String hideFromXml = String.Empty;

            if (hideFrom != HideFrom.None)
            {
                hideFromXml = String.Format(Resources.UIDefinition_HideFrom_Definition, hideFrom);
            }

            // A link counts as a segmentation only when its target is cached and that target also
            // has a Name property.
            Boolean isSegmentation = TypeStore.IsLink(element) && (TypeStore.GetLinkType(element).Target.CachedType != EntityCachedType.None);
            
            if (isSegmentation)
            {
                isSegmentation = TypeStore.IsProperty(TypeStore.GetLinkType(element).Target.Name, "Name");
            }

            // The type names are compared in lower case, so Int32 and int32 both count; other
            // numeric types such as double do not.
            Boolean isNumeric = TypeStore.IsProperty(element) && ((TypeStore.GetPropertyType(element).DataType.ToLower() == "int16") ||
                                                                  (TypeStore.GetPropertyType(element).DataType.ToLower() == "int32") ||
                                                                  (TypeStore.GetPropertyType(element).DataType.ToLower() == "int64") ||
                                                                  (TypeStore.GetPropertyType(element).DataType.ToLower() == "decimal"));
            
            // Person, EntityAssignment and AuditAssignment have both staff and contact property
            // grids, so the cell is updated in each.
            foreach (String definitionName in GetPropertyGridDefinitions(entity))
            {
                UpdatePropertyGridCell(definitionName, element, action, hideFrom, hideFromXml, appearance);
            }

            UpdateDataGridCellDefault(entity, element, hideFrom, hideFromXml, appearance);
            UpdateDataGridCellDefaultWeb(entity, element, hideFrom, hideFromXml, appearance);
            UpdateFilterDefault(entity, element, hideFrom, hideFromXml, appearance, isSegmentation);
            UpdateChartSegmentation(entity, element, hideFrom, hideFromXml, appearance, isSegmentation, isNumeric);
            UpdateHierarchyMatrixSegmentation(entity, element, hideFrom, hideFromXml, appearance, isSegmentation);
        }

        /// <summary>
        /// The picker grid templates take the target mid; the desktop and web versions have
        /// different names and classes.
        /// </summary>
        private void AddPickerDataGrid(String mid)
        {
            String xml = String.Format(Resources.UIDefinition_PickerDataGrid_Default_Definition, mid);
            AddUIDefinition(Guid.NewGuid(), String.Format("Picker.{0}.Grid", mid), "DataGrid", xml);
        }
      
        private void AddPickerDataGridWeb(String mid)
        {
            String xml = String.Format(Resources.UIDefinition_PickerDataGrid_Web_Default_Definition, mid);
            AddUIDefinition(Guid.NewGuid(), String.Format("Picker.{0}.Grid.Web", mid), "GridDefinition.Web", xml);
        }

        /// <summary>
        /// Chooses the cell XML in this order: DependOn, then ReadOnlyUI appearance, then Picker,
        /// then the default. It then deletes the cell for Hidden, updates an existing cell, or adds
        /// a missing visible cell at Location relative to RelativeTo. A missing cell with Hidden
        /// appearance is left absent.
        /// </summary>
        private void UpdatePropertyGridCell(String definitionName, String element, String action, HideFrom hideFrom, String hideFromXml, String appearance)
        {
            Boolean exists = PropertyGridDefinition.CellExists(Map, definitionName, null, element, false);
            String xml = String.Empty;

            // Determine xml based on appearance
            String dependOn = GetParameter<String>("DependOn");
            String dependPath = GetParameter<String>("DependPath");
            String picker = GetParameter<String>("Picker");

            // The dependency passed to the template is DependOn alone, or DependPath, a comma,
            // then DependOn when a path is given; for path P and DependOn D it is P,D.
            if (!String.IsNullOrEmpty(dependOn))
            {
                String newDependOn = dependOn;

                if (!String.IsNullOrEmpty(dependPath))
                {
                    newDependOn = dependPath + "," + newDependOn;
                }
                
                xml = String.Format(Resources.UIDefinition_PropertyGridCell_Element_DependOn_Definition, element, newDependOn, hideFromXml);
            }
            else
                if (appearance == "ReadOnlyUI")
                {
                    xml = String.Format(Resources.UIDefinition_PropertyGridCell_Element_ReadOnly_Definition, element, hideFromXml);
                }
                else 
                    if (!String.IsNullOrEmpty(picker))
                    {
                        xml = String.Format(Resources.UIDefinition_PropertyGridCell_Element_Picker_Definition, element, hideFromXml, picker);
                    }
                    else
                    {
                        xml = String.Format(Resources.UIDefinition_PropertyGridCell_Element_Default_Definition, element, hideFromXml);
                    }

            // Add or remove based on existence and appearance
            if (exists && (appearance == "Hidden"))
            {
                // Remove
                PropertyGridDefinition.DeleteCell(Map, definitionName, null, element, IsCustom(definitionName));
            }
            else
            {
                // An existing cell is moved and has its HideFrom updated unless the action is
                // ModifyRules, so rule-only changes leave the layout as it is.
                if (exists)
                {
                    // Make other changes
                    if (action != "ModifyRules")
                    {
                        // CreateSection adds a section before the cell is moved or added, so a
                        // RelativeTo that names the new section can be resolved.
                        if (GetParameter<Boolean>("CreateSection"))
                        {
                            AddPropertyGridSection(definitionName);
                        }

                        // Location defaults to After; RelativeTo names the cell or section the
                        // element is placed against.
                        PropertyGridCellInsert location = GetParameterEnum<PropertyGridCellInsert>("Location", PropertyGridCellInsert.After);
                        String relativeTo = GetParameter<String>("RelativeTo");

                        PropertyGridDefinition.MoveCell(Map, definitionName, element, null, location, relativeTo, IsCustom(definitionName));
                        PropertyGridDefinition.SetHideFrom(Map, definitionName, element, hideFrom, IsCustom(definitionName));
                    }

                    if (action != "ModifyUI")
                    {
                        PropertyGridDefinition.AddCell(Map, definitionName, PropertyGridCellInsert.Replace, element, xml, IsCustom(definitionName));
                        PropertyGridDefinition.DeleteCell(Map, definitionName, null, element, IsCustom(definitionName));
                    }
                }
                else
                {
                    // The first condition is always true in this branch, so this adds the cell
                    // unless it is Hidden.
                    if (!exists && (appearance != "Hidden"))
                    {
                        if (GetParameter<Boolean>("CreateSection"))
                        {
                            AddPropertyGridSection(definitionName);
                        }

                        // Add
                        PropertyGridCellInsert location = GetParameterEnum<PropertyGridCellInsert>("Location", PropertyGridCellInsert.After);
                        String relativeTo = GetParameter<String>("RelativeTo");

                        PropertyGridDefinition.AddCell(Map, definitionName, location, relativeTo, xml, IsCustom(definitionName));
                    }
                }
            }
        }

        /// <summary>
        /// The section title is made from RelativeTo by Prepare, and the section is placed at
        /// SectionLocation (default After) relative to SectionRelativeTo. RelativeTo must not be
        /// null here, since Regex.Split throws ArgumentNullException for a null input.
        /// </summary>
        private void AddPropertyGridSection(String definitionName)
        {
            String relativeTo = GetParameter<String>("RelativeTo");
            String title = Prepare(relativeTo);
            PropertyGridCellInsert location = GetParameterEnum<PropertyGridCellInsert>("SectionLocation", PropertyGridCellInsert.After);
            String sectionRelativeTo = GetParameter<String>("SectionRelativeTo");

            PropertyGridDefinition.AddSection(Map, definitionName, relativeTo, title, location, sectionRelativeTo, IsCustom(definitionName));
        }

        /// <summary>
        /// The definition is DataGridCellDefaults plus the owning entity, and the cell is keyed by
        /// the element's name. Hidden deletes an existing cell, an existing visible cell only gets
        /// its HideFrom updated, and a missing visible cell is added when a template fits.
        /// </summary>
        private void UpdateDataGridCellDefault(String perspective, String element, HideFrom hideFrom, String hideFromXml, String appearance)
        {
            String definitionName = "DataGridCellDefaults." + perspective;
            IEntityType type = TypeStore.GetType(element);
            Boolean exists = DataGridCellDefaults.CellExists(Map, definitionName, type.Name, false);

            if (exists && (appearance == "Hidden"))
            {
                // Remove
                DataGridCellDefaults.DeleteCell(Map, definitionName, type.Name, IsCustom(definitionName));
            }
            else 
                if (exists)
                {
                    // Update hide from parameter
                    DataGridCellDefaults.SetHideFrom(Map, definitionName, type.Name, hideFrom, IsCustom(definitionName));
                }
                else if (!exists && (appearance != "Hidden"))
                {
                    // Numeric properties get the numeric template and other properties the default
                    // one. Many-to-one links get the segmentation template when the target is
                    // cached, or the link template otherwise. One-to-many links and other elements
                    // leave xml empty, so no cell is added.
                    String xml = String.Empty;

                    if (TypeStore.IsProperty(element))
                    {
                        PropertyType pt = TypeStore.GetPropertyType(element);
                        String dataType = pt.DataType.ToLower();

                        if ((dataType == "decimal") || (dataType == "int16") || (dataType == "int32") || (dataType == "int64"))
                        {
                            xml = String.Format(Resources.UIDefinition_DataGridCellDefaults_Property_Numeric_Definition, pt.Name, pt.Mid, hideFromXml);
                        }
                        else
                        {
                            xml = String.Format(Resources.UIDefinition_DataGridCellDefaults_Property_Default_Definition, pt.Name, pt.Mid, hideFromXml);
                        }
                    }
                    else if (TypeStore.IsLink(element))
                    {
                        LinkType lt = TypeStore.GetLinkType(element);

                        if (!lt.IsOneToMany)
                        {
                            if (TypeStore.GetEntityType(lt.Target.Mid).IsCached)
                            {
                                xml = String.Format(Resources.UIDefinition_DataGridCellDefaults_Link_Segmentation_Definition, lt.Name, lt.Mid, lt.Target.Mid, hideFromXml);
                            }
                            else
                            {
                                xml = String.Format(Resources.UIDefinition_DataGridCellDefaults_Link_Default_Definition, lt.Name, lt.Mid, lt.Target.Mid, hideFromXml);
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(xml))
                    {
                        // Add
                        DataGridCellDefaults.AddCell(Map, definitionName, xml, IsCustom(definitionName));
                    }
                }
        }

        /// <summary>
        /// The definition is ColumnDefaults_ plus the owning entity, the same name
        /// HandleSegmentation gives new segmentations. Its flow matches UpdateDataGridCellDefault,
        /// but it uses the column templates.
        /// </summary>
        private void UpdateDataGridCellDefaultWeb(String perspective, String element, HideFrom hideFrom, String hideFromXml, String appearance)
        {
            String definitionName = "ColumnDefaults_" + perspective;
            IEntityType type = TypeStore.GetType(element);
            Boolean exists = ColumnDefaultsDefinition.ColumnExists(Map, definitionName, type.Mid, false);

            if (exists && (appearance == "Hidden"))
            {
                // Remove
                ColumnDefaultsDefinition.DeleteColumn(Map, definitionName, type.Name, IsCustom(definitionName));
            }
            else
                if (exists)
                {
                    // Update hide from parameter
                    ColumnDefaultsDefinition.SetHideFrom(Map, definitionName, type.Name, hideFrom, IsCustom(definitionName));
                }
                else if (!exists && (appearance != "Hidden"))
                {
                    String xml = String.Empty;

                    if (TypeStore.IsProperty(element))
                    {
                        PropertyType pt = TypeStore.GetPropertyType(element);

                        // A read-only string of length 0 that is not a _Plain copy gets the
                        // buddy-field column. A rich-text property gets no column; its _Plain copy
                        // falls to the default template.
                        if ((pt.DataType.ToLower() == "string") && (pt.Length == 0) && pt.IsReadOnly && (!pt.Name.EndsWith("_Plain")))
                        {
                            xml = String.Format(Resources.UIDefinition_ColumnDefaultsDefinition_Property_BuddyField_Definition, pt.Mid, hideFromXml);
                        }
                        else if (pt.DataType.ToLower() != "richtext")
                        {
                            xml = String.Format(Resources.UIDefinition_ColumnDefaultsDefinition_Property_Default_Definition, pt.Mid, hideFromXml);
                        }
                    }
                    else if (TypeStore.IsLink(element))
                    {
                        LinkType lt = TypeStore.GetLinkType(element);

                        if (!lt.IsOneToMany)
                        {
                            if (TypeStore.GetEntityType(lt.Target.Mid).IsCached)
                            {
                                xml = String.Format(Resources.UIDefinition_ColumnDefaultsDefinition_Link_Segmentation_Definition, lt.Mid, lt.Target.Mid, hideFromXml);
                            }
                            else
                            {
                                xml = String.Format(Resources.UIDefinition_ColumnDefaultsDefinition_Link_Default_Definition, lt.Mid, lt.Target.Mid, hideFromXml);
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(xml))
                    {
                        // Add
                        ColumnDefaultsDefinition.AddColumn(Map, definitionName, xml, IsCustom(definitionName));
                    }
                }
        }

        /// <summary>
        /// The definition is FilterDefaults plus the owning entity. New filters are added only for
        /// segmentation links, with the Person template when the target is Person and the link
        /// template otherwise. Existing filters are deleted when Hidden or have their HideFrom
        /// updated, whatever the element kind.
        /// </summary>
        private void UpdateFilterDefault(String perspective, String element, HideFrom hideFrom, String hideFromXml, String appearance, Boolean isSegmentation)
        {
            String definitionName = "FilterDefaults." + perspective;
            Boolean exists = FilterDefaultsDefinition.FilterExists(Map, definitionName, element, false);

            if (exists && (appearance == "Hidden"))
            {
                // Remove
                FilterDefaultsDefinition.DeleteFilter(Map, definitionName, element, IsCustom(definitionName));
            }
            else if (exists)
            {
                // Update hide from parameter
                FilterDefaultsDefinition.SetHideFrom(Map, definitionName, element, hideFrom, IsCustom(definitionName));
            }
            else if (!exists && (appearance != "Hidden"))
            {
                if (isSegmentation)
                {
                    // Create the appropriate xml
                    String xml = String.Empty;

                    if (TypeStore.GetLinkType(element).Target.Mid == "Person")
                    {
                        xml = String.Format(Resources.UIDefinition_FilterDefaults_Person_Default_Definition, element, hideFromXml);
                    }
                    else
                    {
                        xml = String.Format(Resources.UIDefinition_FilterDefaults_Link_Default_Definition, element, hideFromXml);
                    }
                
                    // Add
                    FilterDefaultsDefinition.AddFilter(Map, definitionName, xml, IsCustom(definitionName));
                }
            }
        }

        /// <summary>
        /// The definition is ChartSegmentations plus the owning entity. Segmentation links become
        /// chart segmentations and numeric properties become aggregations. When a Hidden element
        /// exists but is neither kind, nothing is deleted.
        /// </summary>
        private void UpdateChartSegmentation(String perspective, String element, HideFrom hideFrom, String hideFromXml, String appearance, Boolean isSegmentation, Boolean isNumeric)
        {
            String definitionName = "ChartSegmentations." + perspective;
            Boolean exists = ChartSegmentations.Exists(Map, definitionName, element, false);

            if (exists && (appearance == "Hidden"))
            {
                // Remove
                if (isSegmentation)
                {
                    ChartSegmentations.DeleteSegmentation(Map, definitionName, element, IsCustom(definitionName));
                }
                else if (isNumeric)
                {
                    ChartSegmentations.DeleteAggregation(Map, definitionName, element, IsCustom(definitionName));
                }
            }
            else if (exists)
            {
                // Update hide from parameter
                ChartSegmentations.SetHideFrom(Map, definitionName, element, hideFrom, IsCustom(definitionName));
            }
            else if (!exists && (appearance != "Hidden"))
            {
                // Create the appropriate xml
                if (isSegmentation)
                {
                    String xml = String.Format(Resources.UIDefinition_ChartSegmentation_Link_Default_Definition, element, hideFromXml);

                    // Add
                    ChartSegmentations.AddSegmentation(Map, definitionName, xml, IsCustom(definitionName));
                }
                else if (isNumeric)
                {
                    String xml = String.Format(Resources.UIDefinition_ChartSegmentation_Aggregation_Default_Definition, element, hideFromXml);

                    // Add
                    ChartSegmentations.AddAggregation(Map, definitionName, xml, IsCustom(definitionName));
                }
            }
        }

        /// <summary>
        /// The definition is HierarchyMatrixSegmentations plus the owning entity. Only segmentation
        /// links are added or deleted there, while HideFrom is updated on any existing entry.
        /// </summary>
        private void UpdateHierarchyMatrixSegmentation(String perspective, String element, HideFrom hideFrom, String hideFromXml, String appearance, Boolean isSegmentation)
        {
            String definitionName = "HierarchyMatrixSegmentations." + perspective;
            Boolean exists = HierarchyMatrixSegmentationsDefinition.Exists(Map, definitionName, element, false);

            if (exists && (appearance == "Hidden"))
            {
                // Remove
                if (isSegmentation)
                {
                    HierarchyMatrixSegmentationsDefinition.DeleteSegmentation(Map, definitionName, element, IsCustom(definitionName));
                }
            }
            else if (exists)
            {
                // Update hide from parameter
                HierarchyMatrixSegmentationsDefinition.SetHideFrom(Map, definitionName, element, hideFrom, IsCustom(definitionName));
            }
            else if (!exists && (appearance != "Hidden"))
            {
                // Create the appropriate xml
                if (isSegmentation)
                {
                    String xml = String.Format(Resources.UIDefinition_HierarchyMatrixSegmentation_Link_Default_Definition, element, hideFromXml);

                    // Add 
                    HierarchyMatrixSegmentationsDefinition.AddSegmentation(Map, definitionName, xml, IsCustom(definitionName));
                }
            }
        }

        /// <summary>
        /// Uses the definition name as its alias too.
        /// </summary>
        private EntityModel AddUIDefinition(Guid guid, String name, String className, String xml)
        {
            return AddUIDefinition(guid, name, name, className, xml);
        }

        /// <summary>
        /// Creates a UIDefinition of type Custom, storing the XML both as current and as default,
        /// then adds an alias entry with an empty second value and links it to the new definition.
        /// </summary>
        private EntityModel AddUIDefinition(Guid guid, String name, String alias, String className, String xml)
        {
            EntityModel definition = Map.CreateEntity(guid, "UIDefinition");

            definition.Properties["UIDefinition.Name"].Value = name;
            definition.Properties["UIDefinition.Class"].Value = className;
            definition.Properties["UIDefinition.Xml"].Value = xml;
            definition.Properties["UIDefinition.Xml_Default"].Value = xml;
            definition.Properties["UIDefinition.Type"].Value = "Custom";

            EntityModel entry = LanguageHelper.AddAlias(Map, alias, String.Empty);
            entry.Links["Alias.UIDefinition"].Value = definition.Uid;

            return definition;
        }

        /// <summary>
        /// For example, Audit gives Audit.Properties, and Person gives Person.Staff.Properties and
        /// Person.Contact.Properties. ClientAssignment has only its staff grid.
        /// </summary>
        private List<String> GetPropertyGridDefinitions(String perspective)
        {
            List<String> names = new List<string>();

            switch (perspective)
            {
                case "Person":
                case "EntityAssignment":
                case "AuditAssignment":
                    {
                        names.Add(String.Format("{0}.Staff.Properties", perspective));
                        names.Add(String.Format("{0}.Contact.Properties", perspective));
                        break;
                    }

                case "ClientAssignment":
                    {
                        names.Add("ClientAssignment.Staff.Properties");
                        break;
                    }

                default:
                    {
                        names.Add(String.Format("{0}.Properties", perspective));
                        break;
                    }
            }

            return names;
        }

        /// <summary>
        /// True only when the definition exists and its type is not standard in any letter case; a
        /// definition that does not exist counts as not custom. The result is passed to every
        /// definition edit call.
        /// </summary>
        private Boolean IsCustom(String definitionName)
        {
            Boolean isCustom = false;

            if (UIDefinitionStore.Contains(definitionName))
            {
                if (UIDefinitionStore.GetType(definitionName).ToLower() != "standard")
                {
                    isCustom = true;
                }
            }

            return isCustom;
        }

        /// <summary>
        /// Turns a compound name into a title by putting spaces between its capitalized words,
        /// while keeping runs of single capitals together. For example, AuditReportDate gives Audit
        /// Report Date, and ABCTest splits into A, B, C and Test, then becomes ABC Test because no
        /// space goes between two one-letter words.
        /// </summary>
        private String Prepare(String input)
        {
            // The lookbehind stops a split at position 0, so a leading capital does not produce an
            // empty first word.
            String[] words = System.Text.RegularExpressions.Regex.Split(input, "(?<!^)(?=[A-Z])");

            String result = String.Empty;
            int previousLength = 0;

            foreach (String word in words)
            {

                if (result != String.Empty)
                {
                    // A space is skipped only when both the previous word and this one are a
                    // single letter, which keeps runs of capitals together.
                    if ((previousLength != 1) || (word.Length != 1))
                    {
                        result += " ";
                    }
                }

                result += word;
                previousLength = word.Length;
            }

            return result;
        }

        /// <summary>
        /// A named section and the list of element mids its restriction currently notifies; several
        /// sections can share one name.
        /// </summary>
        private class Section
        {
            internal String Name { get; private set; }
            private List<String> Elements;

            internal Section(String name, IEnumerable<String> elements)
            {
                this.Name = name;
                this.Elements = new List<String>(elements);
            }

            internal Boolean Contains(String element)
            {
                // List.Contains uses the default string comparison, so the match is exact and
                // case-sensitive.
                return this.Elements.Contains(element);
            }
        }
    }
}
