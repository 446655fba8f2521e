/*
 * Turns on the RetainTime.Enabled and Retain.Enabled system settings by saving an update for each
 * one.
 */
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Enables Retain Time and Retain from systemsettings.
	/// </summary>
	public class EnableRetainTime
		: Customization
	{
		protected override void DoWork()
		{
			UpdateSystemSetting("RetainTime.Enabled");
			UpdateSystemSetting("Retain.Enabled");
		}

		/// <summary>
		/// The state carries only the uid and the Value property, set to true.ToString(), which is
		/// "True", and is marked Update.
		/// </summary>
		private void UpdateSystemSetting(string name)
		{
			Messaging.EntityState es = new Messaging.EntityState(SystemSettingStore.GetUid(name));
			es.Properties["SystemSetting.Value"].Value.Set(true.ToString());
			es.Uid.ChangeCue = Messaging.UidChangeCue.Update;

			EntityServiceHelper.SaveEntity(EntityService, es);
		}
	}
}
