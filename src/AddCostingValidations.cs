/*
 * Attaches a percentage check to the six likelihood-percent properties, inherent and residual, of
 * RiskTemplateAssessment, EntityRiskAssessment and RiskAssessment. The ValidationType is loaded by
 * its resource key rather than created, so it must already exist in the map. Each instance is then
 * added active, with the PropertySet kind, against one property type.
 */
using System;
using System.Collections.Generic;

using Lorlenia.Tng.Core;
using Lorlenia.Tng.Customizations.Properties;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Add Validations to the system that assist with working with Costing Module.
	/// </summary>
	public class AddCostingValidations
		: Procedure
	{
		protected override void Invoke()
		{
			AddValidationInstances52();
		}

		protected override void GetOutputParameters(IDictionary<String, Object> parameters)
		{
		}

		private EntityModel AddValidationInstances52()
		{
			// This only looks the type up; unlike the behavior setup, no type is created here when
			// it is missing.
			EntityModel type = Map.GetEntity(new UniqueKey(Resources.Validation_CheckNumberIsPercentage, "ValidationType"));

			AddValidationInstance52(new Guid(Resources.Validation_CheckNumberIsPercentage_RiskTemplateAssessmentInherentLikelihood), type, "RiskTemplateAssessment.InherentLikelihoodPercent");
			AddValidationInstance52(new Guid(Resources.Validation_CheckNumberIsPercentage_RiskTemplateAssessmentResidualLikelihood), type, "RiskTemplateAssessment.ResidualLikelihoodPercent");
			AddValidationInstance52(new Guid(Resources.Validation_CheckNumberIsPercentage_EntityRiskAssessmentInherentLikelihood), type, "EntityRiskAssessment.InherentLikelihoodPercent");
			AddValidationInstance52(new Guid(Resources.Validation_CheckNumberIsPercentage_EntityRiskAssessmentResidualLikelihood), type, "EntityRiskAssessment.ResidualLikelihoodPercent");
			AddValidationInstance52(new Guid(Resources.Validation_CheckNumberIsPercentage_RiskAssessmentInherentLikelihood), type, "RiskAssessment.InherentLikelihoodPercent");
			AddValidationInstance52(new Guid(Resources.Validation_CheckNumberIsPercentage_RiskAssessmentResidualLikelihood), type, "RiskAssessment.ResidualLikelihoodPercent");

			return type;
		}

		/// <summary>
		/// The property path, for example RiskAssessment.InherentLikelihoodPercent, is resolved to
		/// its property type, and the validation is created active under the given GUID.
		/// </summary>
		private EntityModel AddValidationInstance52(Guid guid, EntityModel type, string property)
		{
			return BusinessRulesHelper.AddValidation(guid, type, "PropertySet", true, TypeStore.GetPropertyType(property));
		}
	}
}
