/*
 * Switches the "Appearance.STE" system setting off by saving a new entity state, keyed by that
 * setting's uid, whose value is the text form of false.
 */
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a customization that deactivates STE.
    /// </summary>
	public class DisableSTE : Customization
	{
        /// <summary>
        /// Performs the customization.
        /// </summary>
		protected override void DoWork()
		{
            UpdateSystemSetting("Appearance.STE");
        }

        private void UpdateSystemSetting(string name)
        {
            EntityState state = new EntityState(SystemSettingStore.GetUid(name));
            // bool.ToString() writes the capitalized text "False", not a lowercase or numeric
            // form.
            state.Properties["SystemSetting.Value"].Value.Set(false.ToString());
            state.Uid.ChangeCue = UidChangeCue.NoAssign;
            EntityServiceHelper.SaveEntity(this.EntityService, state);
        }
	}
}
