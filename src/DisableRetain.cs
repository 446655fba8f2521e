/*
 * Turns off the RetainTime.Enabled and Retain.Enabled system settings by saving an update for each
 * one.
 */
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Disable Retain Time and Retain from systemsettings.
	/// </summary>
	public class DisableRetain
		: Customization
	{
		protected override void DoWork()
		{
			UpdateSystemSetting("RetainTime.Enabled");
			UpdateSystemSetting("Retain.Enabled");
		}

		/// <summary>
		/// The state carries only the uid and the Value property, set to false.ToString(), which is
		/// "False", and is marked Update so the existing setting is changed.
		/// </summary>
		private void UpdateSystemSetting(string name)
		{
			Messaging.EntityState es = new Messaging.EntityState(SystemSettingStore.GetUid(name));
			es.Properties["SystemSetting.Value"].Value.Set(false.ToString());
			es.Uid.ChangeCue = Messaging.UidChangeCue.Update;

			EntityServiceHelper.SaveEntity(EntityService, es);
		}
	}
}
