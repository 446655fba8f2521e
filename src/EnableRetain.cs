/*
 * Turns the "Retain.Enabled" system setting on by saving a new entity state, keyed by the
 * setting's uid, whose value is the text form of true.
 */
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a customization that activates retain.
    /// </summary>
	public class EnableRetain : Customization
	{
        /// <summary>
        /// Performs the customization.
        /// </summary>
        protected override void DoWork()
        {
            UpdateSystemSetting("Retain.Enabled");
        }

        private void UpdateSystemSetting(string name)
        {
            EntityState state = new EntityState(SystemSettingStore.GetUid(name));
            // The value is written as text, and true.ToString() gives "True".
            state.Properties["SystemSetting.Value"].Value.Set(true.ToString());
            state.Uid.ChangeCue = UidChangeCue.NoAssign;
            EntityServiceHelper.SaveEntity(this.EntityService, state);
        }
	}
}
