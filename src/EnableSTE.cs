/*
 * Switches the "Appearance.STE" system setting on by saving a new entity state for its uid with
 * the value "True". The disabling customization writes "False" to the same setting.
 */
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a customization that activates STE.
    /// </summary>
	public class EnableSTE : Customization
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
            // The setting receives the string "True", the capitalized text of the boolean.
            state.Properties["SystemSetting.Value"].Value.Set(true.ToString());
            state.Uid.ChangeCue = UidChangeCue.NoAssign;
            EntityServiceHelper.SaveEntity(this.EntityService, state);
        }
	}
}
