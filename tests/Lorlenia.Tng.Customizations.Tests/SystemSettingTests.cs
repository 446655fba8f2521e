/*
 * Runs each settings customization through the shared test host against four seeded system
 * settings. It checks the values written, the change report, and what happens on failure: exit
 * code 1, a "failed:" message, and settings left as they were. Every test builds a fresh run from
 * the same record text, so no state passes between tests.
 */
using Xunit;
using static Lorlenia.Tng.Customizations.Tests.TestHost;

namespace Lorlenia.Tng.Customizations.Tests
{
    public class SystemSettingTests
    {
        /// <summary>
        /// Each tri-state setting starts as Unset, so every theory row shows exactly which settings
        /// a customization touched; the suffix setting starts empty.
        /// </summary>
        private const string Settings =
            "<SystemSetting Guid=\"11000000-0000-4000-8000-000000000001\" Name=\"Retain.Enabled\" Value=\"Unset\" />" +
            "<SystemSetting Guid=\"11000000-0000-4000-8000-000000000002\" Name=\"RetainTime.Enabled\" Value=\"Unset\" />" +
            "<SystemSetting Guid=\"11000000-0000-4000-8000-000000000003\" Name=\"Appearance.STE\" Value=\"Unset\" />" +
            "<SystemSetting Guid=\"11000000-0000-4000-8000-000000000004\" Name=\"Hyperlink.VisionLinkSuffix\" Value=\"\" />";

        /// <summary>
        /// Row order is customization, then the expected Retain, RetainTime and STE values.
        /// DisableRetain also forces RetainTime to False and EnableRetainTime also forces Retain to
        /// True, while the STE pair touches only its own setting.
        /// </summary>
        [Theory]
        [InlineData("EnableRetain", "True", "Unset", "Unset")]
        [InlineData("DisableRetain", "False", "False", "Unset")]
        [InlineData("EnableRetainTime", "True", "True", "Unset")]
        [InlineData("DisableRetainTime", "Unset", "False", "Unset")]
        [InlineData("EnableSTE", "Unset", "Unset", "True")]
        [InlineData("DisableSTE", "Unset", "Unset", "False")]
        public void SwitchesItsSettings(string customization, string retain, string retainTime, string ste)
        {
            Run run = Run(customization, Settings);

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(retain, run.Setting("Retain.Enabled"));
            Assert.Equal(retainTime, run.Setting("RetainTime.Enabled"));
            Assert.Equal(ste, run.Setting("Appearance.STE"));
        }

        [Fact]
        public void SetVisionLinkSuffixStoresTheConfiguredSuffix()
        {
            Run run = Run("SetVisionLinkSuffix", Settings, "Config.xml", "<root>\n  <VisionLinkSuffix>?view=full</VisionLinkSuffix>\n</root>");

            Assert.Equal("?view=full", run.Setting("Hyperlink.VisionLinkSuffix"));
            // The change line shows the empty old value as a pair of quotes, then the new suffix.
            Assert.Contains("Value: \"\" -> ?view=full", run.Output);
        }

        [Fact]
        public void AFailingCustomizationIsReportedAndChangesNothing()
        {
            Run run = Run("ExceptionCustomization", Settings);

            Assert.Equal(1, run.ExitCode);
            Assert.Equal("failed: Alex's Tng Exception", run.Output.Trim());
            // Retain still reads Unset, so the failed run wrote nothing.
            Assert.Equal("Unset", run.Setting("Retain.Enabled"));
        }

        [Fact]
        public void AMissingSettingFailsTheRunNamingIt()
        {
            // An empty record string means no settings exist, so the STE lookup fails and the
            // message names the missing setting.
            Run run = Run("EnableSTE", "");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("failed: System setting Appearance.STE does not exist", run.Output);
        }
    }
}
