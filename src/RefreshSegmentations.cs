/*
 * Refreshes permission settings for each segmentation name in the segmentations input, one at a
 * time in list order.
 */
using System;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using System.Reflection;
using System.Collections.Generic;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Refresh permission settings for each segmentation passed in the input parameters.
	/// </summary>
	public class RefreshSegmentations
		: Procedure
	{	
		protected override void Invoke()
		{
			List<String> segmentations = (List<String>)InputParameters["segmentations"];

			foreach (String segmentation in segmentations)
			{
				RefreshSegmentation(segmentation);
			}
		}

		protected override void GetOutputParameters(IDictionary<String, Object> parameters)
		{
		}

		/// <summary>
		/// Loads the ApplyPermissionSetting behavior plugin, builds an instance and calls its
		/// RefreshSegmentation method by reflection, passing the current Map and the name; a new
		/// instance is built for each segmentation.
		/// </summary>
		private void RefreshSegmentation(String segmentation)
		{
			Plugin plugin = PluginFactory.GetPlugin("Behaviors/ApplyPermissionSetting");
		
			Object behavior = plugin.BuildObject();
			
			behavior.GetType()
				.GetMethod("RefreshSegmentation")
				.Invoke(behavior,  
					new Object[]
					{ 
						Map,
						segmentation
					});
		}
	}
}
