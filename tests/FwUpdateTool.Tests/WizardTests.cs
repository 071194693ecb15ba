/*
 * Drives the main form through a driver while a devices file holding a mouse and a dongle exists,
 * checking that it opens on the language page, that picking the second language retranslates the
 * title, buttons and device card, and that next and back step through the release notes and
 * preparation pages. A second test checks that text lookup differs by language flag and that
 * missing keys read as empty.
 */
using System.Globalization;
using System.Threading;
using FwUpdateTool.Controls;
using FwUpdateTool.Properties;
using Xunit;

namespace FwUpdateTool.Tests
{
    public class WizardTests
    {
        [Fact]
        public void StartsOnLanguageInTheUiCultureSwitchesLanguageAndMovesBetweenPages()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            // The UI culture is set so the form starts under a known culture; the finally block
            // restores it for later tests on this thread.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            try
            {
                using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Dongle()))
                using (var driver = new MainFormDriver())
                {
                    Assert.Equal("Language", driver.Page);
                    Assert.Equal(ResourceCatalog.GetLocalizedText("AppTitle", false), driver.Form.Text);
                    Assert.False(driver.Find<IconTextButton>("btnBack").Visible);

                    // The asserts that follow expect texts read with the flag true, so index 1
                    // selects that language.
                    driver.Find<FocusRingComboBox>("cmbLanguage").SelectedIndex = 1;
                    Assert.Equal(ResourceCatalog.GetLocalizedText("LanguageScreenTitle", true), driver.Find<System.Windows.Forms.Label>("lblTitle").Text);
                    Assert.Equal(ResourceCatalog.GetLocalizedText("ButtonNext", true), driver.Find<IconTextButton>("btnNext").Text);
                    Assert.Equal(ResourceCatalog.GetLocalizedText("Device2Title", true), driver.Find<DeviceStatusCard>("cardDevice2").DeviceTitle);

                    driver.Click("btnNext");
                    Assert.Equal("ReleaseNotes", driver.Page);
                    Assert.True(driver.Find<IconTextButton>("btnBack").Visible);

                    driver.Click("btnNext");
                    // Reaching preparation is waited for by pumping, since the check expects it
                    // may not happen within the click.
                    Assert.True(driver.PumpUntil(() => driver.Page == "Preparation"));
                    Assert.Equal(ResourceCatalog.GetLocalizedText("ButtonStartUpdate", true), driver.Find<IconTextButton>("btnNext").Text);
                    // The longer start-update caption must widen the next button past the back
                    // button.
                    Assert.True(driver.Find<IconTextButton>("btnNext").Width > driver.Find<IconTextButton>("btnBack").Width);

                    driver.Click("btnBack");
                    Assert.Equal("ReleaseNotes", driver.Page);
                    driver.Click("btnBack");
                    Assert.Equal("Language", driver.Page);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void TextsAreReadPerLanguageAndAMissingKeyReadsEmpty()
        {
            Assert.NotEqual(ResourceCatalog.GetLocalizedText("ButtonNext", false), ResourceCatalog.GetLocalizedText("ButtonNext", true));
            // Missing keys give an empty string rather than an error, for texts and product values
            // alike.
            Assert.Equal(string.Empty, ResourceCatalog.GetLocalizedText("NoSuchText", true));
            Assert.Equal(string.Empty, ResourceCatalog.GetUpdateProductValue("NoSuchValue"));
            Assert.Equal("0x10FF", ResourceCatalog.GetUpdateProductValue("DeviceFilter2ProductId"));
        }
    }
}
