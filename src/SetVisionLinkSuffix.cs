/*
 * Reads the VisionLinkSuffix element from Config.xml in the customization's directory and saves
 * its text as the value of the Hyperlink.VisionLinkSuffix system setting.
 */
using System.IO;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;
using System.Xml;

namespace Lorlenia.Tng.Customizations
{   
    /// <summary>
    /// CUstomization to change vision link
    /// </summary>
    public class SetVisionLinkSuffix : Lorlenia.Tng.Core.Customization
    {
        private const string CONFIG_FILE_NAME = "Config.xml";

        private string VisionLinkSuffix;

        protected override void DoWork()
        {
            this.ReadConfiguration();

            // Update Vision Link
            SetSystemSetting("Hyperlink.VisionLinkSuffix", VisionLinkSuffix);
        }

        private void ReadConfiguration()
        {
            using XmlReader reader = XmlReader.Create(Path.Combine(DirectoryName, CONFIG_FILE_NAME));
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    // The root element is skipped, and the switch ignores any element other than
                    // VisionLinkSuffix.
                    if (reader.Name != "root")
                    {
                        switch (reader.Name)
                        {
                            case "VisionLinkSuffix":
                                // ReadString returns the element's text; if the element appears
                                // more than once the last one wins, and if it never appears the
                                // field stays null.
                                VisionLinkSuffix = reader.ReadString();
                                break;
                        }
                    }
                }
            }
        }

        private void SetSystemSetting(string name, object value)
        {
            // Updates the existing setting record looked up by name through SystemSettingStore
            // rather than creating a new one, storing the value as text via ToString.
            EntityState entityState = new EntityState(SystemSettingStore.GetUid(name));
            entityState.Properties["SystemSetting.Value"].Value.Set(value.ToString());
            entityState.Uid.ChangeCue = UidChangeCue.Update;         
            EntityServiceHelper.SaveEntity(this.EntityService, entityState);
        }
    }
}
