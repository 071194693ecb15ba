/*
 * Drives MainForm through MainFormDriver to its preparation page, then checks the two device
 * cards, btnNext and the dialogs for each set of devices in the DevicesFile. Card 1 is slot 1 (the
 * mouse over Bluetooth or a Bridge E child), and card 2 is slot 2 (the dongle). The DevicesFile is
 * always created before the driver, so the form finds those devices from its first listing. Some
 * tests then rewrite the file to plug or unplug devices while the page is shown. Texts are
 * compared through Text(key), so the expectations follow the program's start language. Private
 * MainForm members are reached through reflection.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using FwUpdateTool.Controls;
using Xunit;
using static FwUpdateTool.Tests.MainFormDriver;

namespace FwUpdateTool.Tests
{
    public class PreparationTests
    {
        [Fact]
        public void WithoutDevicesBothCardsAskForAConnectionAndNextIsDisabled()
        {
            // An empty file means no device matches either slot.
            using (new DevicesFile())
            using (var driver = OnPreparation())
            {
                Assert.Equal(Text("NoticeConnectBluetooth"), Card(driver, 1).NoticeText);
                Assert.Equal(Text("NoticeConnectHid"), Card(driver, 2).NoticeText);
                Assert.Equal(Text("PreparationVersionUnknown"), Card(driver, 2).VersionText);
                // With both slots disconnected there is nothing to start, so Next stays disabled.
                Assert.False(driver.Find<IconTextButton>("btnNext").Enabled);
            }
        }

        [Fact]
        public void CardsShowTheVersionAndBatteryReadFromTheDevicesAndNextOffersStart()
        {
            using (new DevicesFile(DevicesFile.Mouse("1.0.0", "80"), DevicesFile.Dongle("1.3.0")))
            using (var driver = OnPreparation())
            {
                // Versions and batteries fill in after the page appears, so the test pumps until
                // the notice changes. A mouse at 1.0.0 is behind, while a dongle at 1.3.0 is
                // treated as latest.
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeUpdatable")));
                Assert.Contains("1.0.0", Card(driver, 1).VersionText);
                // The battery value 80 is shown as "80%".
                Assert.Equal("80%", Card(driver, 1).BatteryText);
                Assert.True(driver.PumpUntil(() => Card(driver, 2).NoticeText == Text("NoticeLatest")));
                Assert.Contains("1.3.0", Card(driver, 2).VersionText);
                // With one slot updatable and the other latest, Next offers to start the update.
                Assert.Equal(Text("ButtonStartUpdate"), driver.Find<IconTextButton>("btnNext").Text);
                Assert.True(driver.Find<IconTextButton>("btnNext").Enabled);
            }
        }

        [Fact]
        public void WhenEverySlotIsLatestNextFinishesAndClosesTheProgram()
        {
            // Mouse 1.1.0 and dongle 1.3.0 are both treated as latest, so Next turns into a finish
            // button.
            using (new DevicesFile(DevicesFile.Mouse("1.1.0"), DevicesFile.Dongle("1.3.0")))
            using (var driver = OnPreparation())
            {
                Assert.True(driver.PumpUntil(() => driver.Find<IconTextButton>("btnNext").Text == Text("ButtonFinishUpdate")));
                driver.Click("btnNext");
                // Finishing disposes the form instead of moving to another page.
                Assert.True(driver.PumpUntil(() => driver.Form.IsDisposed));
            }
        }

        [Fact]
        public void TwoMatchingDevicesShowDuplicateAndBlockTheStart()
        {
            using (new DevicesFile(DevicesFile.Mouse(), DevicesFile.Mouse(path: DevicesFile.SecondMousePath, bt: "E4:11:22:33:44:77")))
            using (var driver = OnPreparation())
            {
                // Two matching mice leave slot 1 without a single device to read, so its version
                // stays unknown. This is checked straight after reaching the page, with no wait.
                Assert.Equal(Text("NoticeDuplicate"), Card(driver, 1).NoticeText);
                Assert.Equal(Text("PreparationVersionUnknown"), Card(driver, 1).VersionText);
                Assert.False(driver.Find<IconTextButton>("btnNext").Enabled);
            }
        }

        [Fact]
        public void ANoticeSetBeforeTheCardIsShownKeepsRoomForItsIcon()
        {
            // The card sits in a plain form, not MainForm, to check that its layout is right when
            // the notice is set before the card is first shown.
            using (var form = new Form())
            {
                var card = new DeviceStatusCard();
                form.Controls.Add(card);
                card.NoticeStyle = DeviceNoticeStyle.UpdateAvailable;
                card.NoticeText = Text("NoticeUpdatable");
                form.Show();
                // The notice label must start at or right of the icon's right edge, not overlap
                // it.
                Assert.True(card.Controls.OfType<Label>().Single().Left >= card.Controls.OfType<PictureBox>().Single().Right);
            }
        }

        [Fact]
        public void BridgeEChildShowsOnSlot1AndFollowsItsConnectedFlag()
        {
            // No mouse is listed, so slot 1 can only be filled by the dongle's child. The child
            // reports version 1.0.5 and 65% battery.
            using (var devices = new DevicesFile(DevicesFile.Dongle("1.2.0", childConnected: true, childVersion: "1.0.5", childBattery: "65")))
            using (var driver = OnPreparation())
            {
                Assert.True(driver.PumpUntil(() => Card(driver, 1).VersionText.Contains("1.0.5")));
                Assert.Equal("65%", Card(driver, 1).BatteryText);
                // The child is shown with the wireless icon.
                Assert.True(Card(driver, 1).UseWirelessIcon);

                devices.Write(DevicesFile.Dongle("1.2.0", childConnected: false));
                // When the child drops off, a dongle is still present, so the notice asks for
                // Bluetooth or Bridge E rather than Bluetooth alone.
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeConnectBluetoothOrBridgeE")));

                devices.Write(DevicesFile.Dongle("1.2.0", childConnected: true, childVersion: "1.1.0"));
                // When the child comes back at 1.1.0 it counts as latest.
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeLatest")));
            }
        }

        [Fact]
        public void PluggingAndUnpluggingWhileShownUpdatesTheCardsAndNext()
        {
            using (var devices = new DevicesFile(DevicesFile.Dongle("1.3.0")))
            using (var driver = OnPreparation())
            {
                // Card 2 is latest, but slot 1 is disconnected, so Next stays disabled.
                Assert.True(driver.PumpUntil(() => Card(driver, 2).NoticeText == Text("NoticeLatest")));
                Assert.False(driver.Find<IconTextButton>("btnNext").Enabled);

                devices.Write(DevicesFile.Dongle("1.3.0"), DevicesFile.Mouse());
                // Plugging in the mouse makes slot 1 updatable, which enables Next.
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeUpdatable")));
                Assert.True(driver.Find<IconTextButton>("btnNext").Enabled);

                devices.Write(DevicesFile.Mouse());
                // Unplugging the dongle resets card 2 to its connect notice, while card 1 keeps
                // its own state.
                Assert.True(driver.PumpUntil(() => Card(driver, 2).NoticeText == Text("NoticeConnectHid")));
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeUpdatable")));
            }
        }

        [Fact]
        public void CardsAndTroubleshootingOpenTheirGuidesInTheCurrentLanguage()
        {
            using (new DevicesFile())
            using (var driver = OnPreparation())
            {
                // The guide dialog is closed with btnClose. Its recorded message is the dialog
                // title, because the dialog has no lblMessage.
                driver.AnswerNextDialog("btnClose");
                // The card has no public click method, so Control's protected OnClick is called
                // through reflection.
                typeof(Control).GetMethod("OnClick", Private).Invoke(Card(driver, 2), new object[] { EventArgs.Empty });
                Assert.Equal(new[] { Text("PreparationGuideDialogTitle") }, driver.DialogMessages);
                // Mono's browser drops DocumentText, so the HTML is read as ShowPreparationGuide reads it.
                Assert.Equal(Resource(driver, "device2-setup"), Invoke(driver.Form, "GetPreparationGuideHtml", 2));

                // The troubleshooting button is expected to be visible on this page.
                Assert.True(driver.Find<IconTextButton>("btnTroubleshooting").Visible);
                driver.AnswerNextDialog("btnClose");
                driver.Click("btnTroubleshooting");
                // This is the second dialog answered, so its title is at index 1.
                Assert.Equal(Text("TroubleshootingDialogTitle"), driver.DialogMessages[1]);
                Assert.Equal(Resource(driver, "trouble-shooting"), Invoke(driver.Form, "GetTroubleshootingHtml"));
            }
        }

        [Fact]
        public void StartWithOneSlotNotReadyWarnsCloseStaysAndStartGoesOn()
        {
            // A mouse at 25% battery needs an update but is low on battery, while the dongle at
            // 1.2.0 is updatable.
            using (new DevicesFile(DevicesFile.Mouse("1.0.0", "25"), DevicesFile.Dongle("1.2.0")))
            using (var driver = OnPreparation())
            {
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeLowBattery")));
                // btnSecondary declines the warning that appears when Next is clicked.
                driver.AnswerNextDialog("btnSecondary");
                driver.Click("btnNext");
                Assert.True(driver.PumpUntil(() => driver.DialogMessages.Count == 1));
                Assert.Equal(Text("DialogDisconnectedDeviceMessage"), driver.DialogMessages[0]);
                // Declining the warning leaves the program on the preparation page.
                Assert.Equal("Preparation", driver.Page);

                // The second time, btnPrimary accepts the warning and the update goes ahead.
                driver.AnswerNextDialog("btnPrimary");
                driver.Click("btnNext");
                Assert.True(driver.PumpUntil(() => driver.Page != "Preparation"));
                // The update itself runs within the 30 second allowance until the complete page
                // shows.
                Assert.True(driver.PumpUntil(() => driver.Page == "Complete", 30000));
            }
        }

        [Fact]
        public void StartDecisionFollowsBothSlotStates()
        {
            // The driver stays on the first page. Only the form instance is needed to call its
            // decision methods.
            using (new DevicesFile())
            using (var driver = new MainFormDriver())
            {
                // Each result reads as action, whether to warn, and the slots to update. Updatable
                // plus Disconnected starts slot 1 with a warning, and Duplicate plus Updatable
                // starts slot 2 with a warning.
                Assert.Equal("Start True 1", Decide(driver, "Updatable", "Disconnected"));
                Assert.Equal("Start False 2", Decide(driver, "Latest", "Updatable"));
                Assert.Equal("Start False 1,2", Decide(driver, "Updatable", "Updatable"));
                Assert.Equal("Start True 2", Decide(driver, "Duplicate", "Updatable"));
                // When no slot needs updating, string.Join of an empty array leaves a trailing
                // space after the warning flag.
                Assert.Equal("Finish False ", Decide(driver, "Latest", "Latest"));
                Assert.Equal("Disabled False ", Decide(driver, "Latest", "Disconnected"));
                Assert.Equal("Disabled False ", Decide(driver, "LowBattery", "NotReady"));
                Assert.Equal("Finish False ", Decide(driver, "Latest"));
                Assert.Equal("Disabled False ", Decide(driver, "LowBattery"));
            }
        }

        [Fact]
        public void VersionsAreThreeNumbersComparedPartByPart()
        {
            object[] newer = { " 1.2.10 ", null };
            object[] older = { "1.2.9", null };
            // Reflection copies the out value back into the argument array, so newer[1] and
            // older[1] hold the parsed Version. The surrounding spaces in " 1.2.10 " are accepted.
            Assert.True((bool)Invoke(null, "TryParseVersion", newer));
            Assert.True((bool)Invoke(null, "TryParseVersion", older));
            // Parts are compared as numbers, so 1.2.10 is after 1.2.9, even though "10" sorts
            // before "9" as text.
            Assert.True(((Version)newer[1]).CompareTo(older[1]) > 0);
            // Two parts, or a part that is not a number, are rejected.
            Assert.False((bool)Invoke(null, "TryParseVersion", "1.2", null));
            Assert.False((bool)Invoke(null, "TryParseVersion", "1.2.x", null));
            Assert.False((bool)Invoke(null, "TryParseVersion", "", null));
        }

        [Fact]
        public void LowBatteryIsThirtyPercentOrLessAndOnlyWhenAnUpdateIsNeeded()
        {
            // A battery level of exactly 30 already counts as low.
            using (var devices = new DevicesFile(DevicesFile.Mouse("1.0.0", "30")))
            using (var driver = OnPreparation())
            {
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeLowBattery")));

                // The new path and address make this a different device. At 31 it is no longer low
                // and shows as updatable.
                devices.Write(DevicesFile.Mouse("1.0.0", "31", DevicesFile.SecondMousePath, "E4:11:22:33:44:77"));
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeUpdatable")));

                // At 1.1.0 no update is needed, so even 5% shows as latest.
                devices.Write(DevicesFile.Mouse("1.1.0", "5"));
                Assert.True(driver.PumpUntil(() => Card(driver, 1).NoticeText == Text("NoticeLatest")));
            }
        }

        [Fact]
        public void BridgeEChildIsNotUsedBehindADongleBelowTheMinimumVersion()
        {
            using (new DevicesFile(DevicesFile.Dongle("1.0.9", childConnected: true)))
            using (var driver = OnPreparation())
            {
                // A dongle at 1.0.9 still reports a connected child, yet slot 1 must not use it.
                Assert.True(driver.PumpUntil(() => Card(driver, 2).NoticeText == Text("NoticeUpdatable")));
                // One extra pump gives the child time to appear if it were going to, before card 1
                // is checked.
                driver.Pump();
                Assert.Equal(Text("NoticeConnectBluetooth"), Card(driver, 1).NoticeText);
            }
        }

        private static DeviceStatusCard Card(MainFormDriver driver, int slot)
        {
            return driver.Find<DeviceStatusCard>("cardDevice" + slot);
        }

        private static string Resource(MainFormDriver driver, string name)
        {
            // cmbLanguage index 1 selects the English files, and any other index selects the
            // Japanese ones. "device2-setup" with index 1 reads
            // "FwUpdateTool.EmbeddedFiles.Web.device2-setup-en.html".
            string language = driver.Find<FocusRingComboBox>("cmbLanguage").SelectedIndex == 1 ? "en" : "ja";
            return (string)Invoke(null, "ReadPreparationGuideResource", "FwUpdateTool.EmbeddedFiles.Web." + name + "-" + language + ".html");
        }

        private static string Decide(MainFormDriver driver, string left, string right = null)
        {
            // The private nested enum is looked up so the state names can be parsed into its
            // values.
            Type state = typeof(MainForm).GetNestedType("PreparationStartSlotState", Private);
            // Without a right state the single-slot resolver is used, otherwise the dual-slot one.
            object decision = right == null
                ? Invoke(driver.Form, "ResolveSingleSlotPreparationStartDecision", Enum.Parse(state, left))
                : Invoke(driver.Form, "ResolveDualSlotPreparationStartDecision", Enum.Parse(state, left), Enum.Parse(state, right));
            Func<string, object> read = name => decision.GetType().GetProperty(name).GetValue(decision);
            // The three decision properties are joined as "Action ShowWarning slots", for example
            // "Start True 1".
            return read("Action") + " " + read("ShowWarning") + " " + string.Join(",", (int[])read("UpdateSlots"));
        }

        private static MainFormDriver OnPreparation()
        {
            var driver = new MainFormDriver();
            // Two Next clicks move from the language page through the release notes.
            driver.Click("btnNext");
            driver.Click("btnNext");
            Assert.True(driver.PumpUntil(() => driver.Page == "Preparation"));
            // One more pump lets the page's first device updates run, which the tests that assert
            // without waiting rely on.
            driver.Pump();
            return driver;
        }
    }
}
