/*
 * Registers two rule types and their behaviors: one works out a likelihood from a likelihood
 * percent, and the other works out an allowance from a percent and a cost. Invoke runs the two
 * groups in turn. Each group first finds or creates its behavior type by a GUID from the
 * resources. It then attaches six behaviors to that type: an inherent one and a residual one for
 * each of RiskTemplateAssessment, EntityRiskAssessment and RiskAssessment. Each behavior is bound
 * active to its entity type with the TriggerSet kind and gets string parameters that name the
 * property paths it works with.
 */
using System;
using System.Collections.Generic;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Customizations.Properties;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Add Behaviors to the system that assist with working with Costing Module.
	/// </summary>
	public class AddCostingBehaviors
		: Procedure
	{
		protected override void Invoke()
		{
			// Likelihood behaviors are set up before allowance behaviors; the two groups share no
			// state, and each resolves its own behavior type.
			AddBehavior102();
			AddBehavior103();
		}

		protected override void GetOutputParameters(IDictionary<String, Object> parameters)
		{
		}

		#region Behavior 102: Calculate Risk Assessment Likelihood
		private EntityModel AddBehavior102()
		{
			EntityModel type = null;
			// The find-or-create step keeps a rerun from adding a second BehaviorType with the
			// same GUID: a new type is created only when none exists, and otherwise the stored one
			// is loaded by its key.
			if (!BusinessRulesHelper.Exists(Map, "BehaviorType", new Guid(Resources.Behavior_SetRiskAssessmentLikelihood)))
			{ type = BusinessRulesHelper.AddBehaviorType(Map, new Guid(Resources.Behavior_SetRiskAssessmentLikelihood), "SetRiskAssessmentLikelihood"); }
			else
			{ type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetRiskAssessmentLikelihood, "BehaviorType")); }
						
			// Each call pairs one entity with one inherent or residual set of paths; for example,
			// the first binds RiskTemplateAssessment with InherentLikelihoodPercent as its trigger
			// and InherentLikelihood as its likelihood parameter.
			AddBehavior102(new Guid(Resources.Behavior_SetRiskAssessmentLikelihood_RiskTemplateInherent),
				type, "RiskTemplateAssessment", "RiskTemplateAssessment.InherentLikelihoodPercent", "RiskTemplateAssessment.InherentLikelihood");
			AddBehavior102(new Guid(Resources.Behavior_SetRiskAssessmentLikelihood_RiskTemplateResidual),
				type, "RiskTemplateAssessment", "RiskTemplateAssessment.ResidualLikelihoodPercent", "RiskTemplateAssessment.ResidualLikelihood");
			AddBehavior102(new Guid(Resources.Behavior_SetRiskAssessmentLikelihood_EntityRiskInherent),
				type, "EntityRiskAssessment", "EntityRiskAssessment.InherentLikelihoodPercent", "EntityRiskAssessment.InherentLikelihood");
			AddBehavior102(new Guid(Resources.Behavior_SetRiskAssessmentLikelihood_EntityRiskResidual),
				type, "EntityRiskAssessment", "EntityRiskAssessment.ResidualLikelihoodPercent", "EntityRiskAssessment.ResidualLikelihood");
			AddBehavior102(new Guid(Resources.Behavior_SetRiskAssessmentLikelihood_RiskInherent),
				type, "RiskAssessment", "RiskAssessment.InherentLikelihoodPercent", "RiskAssessment.InherentLikelihood");
			AddBehavior102(new Guid(Resources.Behavior_SetRiskAssessmentLikelihood_RiskResidual),
				type, "RiskAssessment", "RiskAssessment.ResidualLikelihoodPercent", "RiskAssessment.ResidualLikelihood");

			return type;
		}

		/// <summary>
		/// Creates one active behavior of the given type on the entity type resolved from the name
		/// and adds three string parameters; the percent path is passed both as the triggers value
		/// and as the percent value, so those two parameters hold the same path.
		/// </summary>
		private EntityModel AddBehavior102(Guid guid, EntityModel type, string entity, string trigger, string likelihood)
		{
			EntityModel r = BusinessRulesHelper.AddBehavior(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));
			BusinessRulesHelper.AddParameter(r, "triggers", "string", trigger);
			BusinessRulesHelper.AddParameter(r, "percent", "string", trigger);
			BusinessRulesHelper.AddParameter(r, "likelihood", "string", likelihood);
			return r;
		}
		#endregion

		#region Behavior 103: Calculate Risk Assessment Allowance
		private EntityModel AddBehavior103()
		{
			EntityModel type = null;
			// Same find-or-create step as the likelihood group, keyed on the allowance type GUID.
			if (!BusinessRulesHelper.Exists(Map, "BehaviorType", new Guid(Resources.Behavior_SetRiskAssessmentAllowance)))
			{ type = BusinessRulesHelper.AddBehaviorType(Map, new Guid(Resources.Behavior_SetRiskAssessmentAllowance), "SetRiskAssessmentAllowance"); }
			else
			{ type = Map.GetEntity(new UniqueKey(Resources.Behavior_SetRiskAssessmentAllowance, "BehaviorType")); }

			// Unlike the likelihood group, each allowance behavior has two input paths; for
			// RiskTemplateAssessment inherent these are InherentLikelihoodPercent and
			// InherentCost, with InherentAllowance as the allowance parameter.
			AddBehavior103(new Guid(Resources.Behavior_SetRiskAssessmentAllowance_RiskTemplateInherent),
				type, "RiskTemplateAssessment", "RiskTemplateAssessment.InherentLikelihoodPercent", "RiskTemplateAssessment.InherentCost", "RiskTemplateAssessment.InherentAllowance");
			AddBehavior103(new Guid(Resources.Behavior_SetRiskAssessmentAllowance_RiskTemplateResidual),
				type, "RiskTemplateAssessment", "RiskTemplateAssessment.ResidualLikelihoodPercent", "RiskTemplateAssessment.ResidualCost", "RiskTemplateAssessment.ResidualAllowance");
			AddBehavior103(new Guid(Resources.Behavior_SetRiskAssessmentAllowance_EntityRiskInherent),
				type, "EntityRiskAssessment", "EntityRiskAssessment.InherentLikelihoodPercent", "EntityRiskAssessment.InherentCost", "EntityRiskAssessment.InherentAllowance");
			AddBehavior103(new Guid(Resources.Behavior_SetRiskAssessmentAllowance_EntityRiskResidual),
				type, "EntityRiskAssessment", "EntityRiskAssessment.ResidualLikelihoodPercent", "EntityRiskAssessment.ResidualCost", "EntityRiskAssessment.ResidualAllowance");
			AddBehavior103(new Guid(Resources.Behavior_SetRiskAssessmentAllowance_RiskInherent),
				type, "RiskAssessment", "RiskAssessment.InherentLikelihoodPercent", "RiskAssessment.InherentCost", "RiskAssessment.InherentAllowance");
			AddBehavior103(new Guid(Resources.Behavior_SetRiskAssessmentAllowance_RiskResidual),
				type, "RiskAssessment", "RiskAssessment.ResidualLikelihoodPercent", "RiskAssessment.ResidualCost", "RiskAssessment.ResidualAllowance");

			return type;
		}

		/// <summary>
		/// The triggers parameter holds both input paths joined by TypeStore.JoinMids, while
		/// percent, value and allowance each hold a single path.
		/// </summary>
		private EntityModel AddBehavior103(Guid guid, EntityModel type, string entity, string percent, string value, string allowance)
		{
			EntityModel r = BusinessRulesHelper.AddBehavior(guid, type, "TriggerSet", true, TypeStore.GetEntityType(entity));
			BusinessRulesHelper.AddParameter(r, "triggers", "string", TypeStore.JoinMids(percent, value));
			BusinessRulesHelper.AddParameter(r, "percent", "string", percent);
			BusinessRulesHelper.AddParameter(r, "value", "string", value);
			BusinessRulesHelper.AddParameter(r, "allowance", "string", allowance);
			return r;
		}
		#endregion
	}
}
