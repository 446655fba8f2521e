/*
 * Turns off only the RetainTime.Enabled system setting and leaves Retain.Enabled unchanged.
 */
using Lorlenia.Tng.Core;

namespace Lorlenia.Tng.Customizations
{
	/// <summary>
	/// Disable Retain Time from systemsettings.
	/// </summary>
	public class DisableRetainTime
		: Customization
	{
		protected override void DoWork()
		{
			UpdateSystemSetting("RetainTime.Enabled");
		}

		/// <summary>
		/// The Value is saved as "False" through an Update on the existing setting's uid.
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
