/*
 * Tests the plugin's input-method switching with xUnit. The settings dialog is worked by WinForms
 * timers while it runs modally. The toggle command is checked against the saved config and the
 * printed text. The switching service is fed command start and end events and selected text to see
 * which language it asks for. Private fields and methods are reached by reflection through Get and
 * Call. Tests that write the config first save the default with ConfigStore.Save, and the shared
 * "config-file" collection keeps them from running alongside other tests that use the same file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Application = System.Windows.Forms.Application;
using Timer = System.Windows.Forms.Timer;

namespace CalriVik.AutoCADPlugin.Tests
{
    [Collection("config-file")]
    public class ImeTests
    {
        /// <summary>
        /// Covers both instance and static non-public members, so one flag set serves a dialog's
        /// fields and a type's static fields alike.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// A Type argument is read as the owner of a static field and null is passed as the target;
        /// any other object is read as an instance. A wrong field name makes GetField return null,
        /// so the call throws instead of returning null.
        /// </summary>
        private static object Get(object owner, string name) =>
            (owner as Type ?? owner.GetType()).GetField(name, Private).GetValue(owner is Type ? null : owner);

        /// <summary>
        /// Only parameterless non-public methods on the owner's runtime type are found; an
        /// exception thrown inside arrives wrapped in TargetInvocationException.
        /// </summary>
        private static void Call(object owner, string name) => owner.GetType().GetMethod(name, Private).Invoke(owner, null);

        /// <summary>
        /// Looked up on every use, so it is whichever document is active at that moment.
        /// </summary>
        private static Document Drawing => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

        // XYLPIME: timers do in the modal dialog what the user would.
        [Fact]
        public void ImeDialogAddsRefusesDeletesRestoresAndSaves()
        {
            // The default config has every recommended command checked and no custom ones, which
            // the first two snapshots in seen rely on.
            ConfigStore.Save(ConfigStore.CreateDefault());
            string refusedCaption = null;
            // Snapshots taken inside the tick handler, compared in one assertion once the modal
            // dialog has returned.
            var seen = new List<string>();
            // A second timer answers the message box, as a timer does not tick inside its own handler.
            using var closer = new Timer { Interval = 50 };
            closer.Tick += delegate
            {
                // The refusal box is found by its caption, and the caption is kept before closing
                // so the final assertion proves the empty entry was refused through that box.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "命令格式无效");
                if (box != null) { refusedCaption = box.Text; box.Close(); }
            };
            using var timer = new Timer { Interval = 50 };
            // Polls every 50 ms until the dialog is open, then runs the whole script in one tick.
            timer.Tick += delegate
            {
                var dialog = Application.OpenForms.OfType<ImeSettingsDialog>().FirstOrDefault();
                if (dialog == null) return;
                // Stopped first so the script runs only once even though the dialog stays open
                // until SaveAndClose.
                timer.Stop();
                var recommended = (CheckedListBox)Get(dialog, "_recommendedCommands");
                var custom = (ListBox)Get(dialog, "_customCommands");
                var input = (TextBox)Get(dialog, "_customCommand");
                // With twelve recommended commands, for example, this records "recommended 12/12".
                seen.Add("recommended " + recommended.Items.Count + "/" + recommended.CheckedItems.Count);
                // The prefixed, lower-case form is stored as HZQ-155, as the later custom snapshot
                // shows.
                input.Text = "_.c:hzq-155";
                Call(dialog, "AddCustomCommand");
                // MTEXT does not end up among the custom commands, so this add changes nothing in
                // that list.
                input.Text = "MTEXT";
                Call(dialog, "AddCustomCommand");
                input.Text = "";
                // closer runs only around the empty add; that add blocks in the refusal box until
                // closer closes it, and closer is then stopped so it answers nothing else.
                closer.Start();
                Call(dialog, "AddCustomCommand");
                closer.Stop();
                input.Text = "SUN-TEXT";
                Call(dialog, "AddCustomCommand");
                // Expected "custom HZQ-155,SUN-TEXT": neither the MTEXT add nor the empty add left
                // an entry.
                seen.Add("custom " + string.Join(",", custom.Items.Cast<object>()));
                // Index 1 is SUN-TEXT, so the delete leaves only HZQ-155.
                custom.SelectedIndex = 1;
                Call(dialog, "DeleteCustomCommand");
                seen.Add("after delete " + string.Join(",", custom.Items.Cast<object>()));
                // Restore empties the custom list and checks every recommended command again,
                // giving "after restore 0 N".
                Call(dialog, "RestoreRecommended");
                seen.Add("after restore " + custom.Items.Count + " " + recommended.CheckedItems.Count);
                // No Chinese input method exists here, so saving needs the switch off.
                ((CheckBox)Get(dialog, "_enabled")).Checked = false;
                // Enter in the box adds the command and does not save: it goes the message loop's
                // way, pre-processing first, then KeyDown.
                input.Text = "HZQ-155";
                // 0x100 is the Win32 WM_KEYDOWN message, carrying Enter as its key code.
                var enter = Message.Create(input.Handle, 0x100, (IntPtr)Keys.Enter, IntPtr.Zero);
                // If pre-processing does not consume the key, it goes to OnKeyDown as the message
                // loop would send it next; either way the key must add HZQ-155 again and leave the
                // dialog open for the save below.
                if (input.PreProcessControlMessage(ref enter) != PreProcessControlState.MessageProcessed)
                    typeof(Control).GetMethod("OnKeyDown", Private).Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });
                Call(dialog, "SaveAndClose");
            };
            timer.Start();
            // Blocks while the dialog is shown modally; both timers tick inside its message loop.
            TestEnvironment.WhileLoaded(CadPlugin.ShowImeSettings);

            // Taken from the catalogue, so the expectations hold whatever size the recommended
            // list has.
            int count = ImeCommandCatalog.Recommended.Count;
            Assert.Equal(new[]
            {
                "recommended " + count + "/" + count, "custom HZQ-155,SUN-TEXT", "after delete HZQ-155", "after restore 0 " + count
            }, seen);
            Assert.Equal("命令格式无效", refusedCaption);
            var saved = ConfigStore.Load().ImeSwitch;
            Assert.False(saved.Enabled);
            // The saved list is the recommended commands plus HZQ-155 re-added by Enter, sorted
            // case-insensitively.
            Assert.Equal(ImeCommandCatalog.Recommended.Concat(new[] { "HZQ-155" }).OrderBy(name => name, StringComparer.OrdinalIgnoreCase), saved.TextCommands);
        }

        // XYLPIMETOGGLE: off and on, saved, printed, and the running service follows.
        [Fact]
        public void ToggleSavesPrintsAndReachesTheService()
        {
            // The default config has the switch on, so the first toggle turns it off.
            ConfigStore.Save(ConfigStore.CreateDefault());
            string printed = TestEnvironment.WhileLoaded(() =>
            {
                // The running service instance is read from CadPluginApplication's static
                // _imeSwitch field.
                var service = (ImeAutoSwitchService)Get(typeof(CadPluginApplication), "_imeSwitch");
                CadPlugin.ToggleImeSwitch();
                Assert.False(ConfigStore.Load().ImeSwitch.Enabled);
                // The baseline is taken between the two toggles, so only the re-enable is
                // measured.
                int skipped = service.SkippedBackgroundCount;
                CadPlugin.ToggleImeSwitch();
                Assert.True(ConfigStore.Load().ImeSwitch.Enabled);
                // Applying the switched-on config asks Windows for English at once; without
                // user32 the CAD window never counts as foreground and the switch is skipped.
                Assert.Equal(skipped + 1, service.SkippedBackgroundCount);
            });
            // printed is the text captured during WhileLoaded; both the off and the on messages
            // must appear in it.
            Assert.Contains("小阳CAD输入法自动切换：已停用。", printed);
            Assert.Contains("小阳CAD输入法自动切换：已启用。", printed);
        }

        // Typing MTEXT, then LINE: Chinese, then English, each handed to ImeNativeBridge.
        [Fact]
        public void ServiceDecidesChineseForMtextThenEnglishForLine()
        {
            var config = new PluginConfig();
            ConfigStore.Normalize(config);
            // The service reads config through the first delegate each time, and the second
            // delegate gives it a zero window handle.
            var service = new ImeAutoSwitchService(() => config, () => IntPtr.Zero);
            // Reads the private preference: true for Chinese, as after MTEXT, and false for
            // English, as after LINE.
            bool? Preference() => (bool?)service.GetType().GetProperty("CurrentCommandPreference", Private).GetValue(service);
            try
            {
                service.Start();
                // The baseline is read after Start, so only the switches asked for by the four
                // command events are counted.
                int skipped = service.SkippedBackgroundCount;
                Drawing.RaiseCommandWillStart("MTEXT");
                Assert.True(Preference());
                Drawing.RaiseCommandEnded("MTEXT");
                Drawing.RaiseCommandWillStart("LINE");
                Assert.False(Preference());
                // Stays true from LINE's start until its end event.
                Assert.True(service.HasActiveCadCommand);
                Drawing.RaiseCommandEnded("LINE");
                Assert.False(service.HasActiveCadCommand);
                // Four switches were asked for (Chinese, English at the end, English, English) and
                // each was declined by the bridge here without an exception.
                Assert.Equal(skipped + 4, service.SkippedBackgroundCount);
                // No switch was applied, so no language is recorded as applied.
                Assert.Null(service.LastAppliedChinese);
            }
            finally { service.Dispose(); }

            // A direct call with a zero window handle reports failure together with a non-empty
            // stage name.
            var outcome = ImeNativeBridge.TrySwitch("00000804", "", true, IntPtr.Zero);
            Assert.False(outcome.Success);
            Assert.NotEmpty(outcome.ModeFailureStage);
        }

        // The self-test checks the other cases of these rules.
        [Fact]
        public void ImeRules()
        {
            // Command names and lists.
            Assert.Equal("MY-TEXT", ImeCommandCatalog.Normalize("_.-C:my-text "));
            // An empty TextCommands list makes even MTEXT count as a non-text command.
            Assert.False(ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig { TextCommands = new List<string>() }, "MTEXT"));
            // Recommended names are left out and the rest come back upper-cased.
            Assert.Equal(new[] { "HZQ-155" }, ImeCommandCatalog.CustomCommands(new ImeSwitchConfig { TextCommands = new List<string> { "MTEXT", "hzq-155" } }));

            // Existing text and command preference.
            Assert.False(ImeTextEditPolicy.PreferChineseForExistingContents(new List<string> { "71.8*2*233", "ABC" }));
            Assert.Equal(false, ImeAutoSwitchService.ResolveCommandPreference(false, true, null, new ImeSwitchConfig()));
            // With a null first argument and both English options off, no preference is returned.
            Assert.Null(ImeAutoSwitchService.ResolveCommandPreference(null, false, null, new ImeSwitchConfig { OtherCommandsUseEnglish = false, DirectInputUsesEnglish = false }));

            // The configured input method, by profile identity (in any case), else the system's.
            var system = new ImeLanguageChoice { LayoutId = "08040804", ProfileId = "TSF|SYSTEM", DisplayName = "系统", IsChinese = true, IsInputMethod = true };
            var chosen = new ImeLanguageChoice { LayoutId = "08040804", ProfileId = "TSF|EXACT", DisplayName = "已设置", IsChinese = true, IsInputMethod = true };
            // The profile id matches TSF|EXACT regardless of case, so that choice wins over the
            // system selection passed last, without a fallback.
            var exact = ImeNativeBridge.ResolveLanguageFromChoices(new[] { system, chosen }, "00000804", "tsf|exact", system.SelectionId);
            Assert.Same(chosen, exact.Choice);
            Assert.False(exact.UsedFallback);
            // With neither a profile id nor a selection, the only choice given is returned.
            Assert.Same(system, ImeNativeBridge.ResolveLanguageFromChoices(new[] { system }, "00000804", "", "").Choice);

            // Layout ids and conversion modes.
            Assert.Equal("00000804", ImeNativeBridge.NormalizeLayoutId("0x804", "X"));
            Assert.Equal("X", ImeNativeBridge.NormalizeLayoutId("pinyin", "X"));
            Assert.True(ImeNativeBridge.SameLayout("08040804", "00000804"));
            Assert.False(ImeNativeBridge.SameLayout("04090409", "00000804"));
            Assert.True(ImeNativeBridge.IsRequestedInternalMode(true, true, 9u, true));
            Assert.False(ImeNativeBridge.IsRequestedInternalMode(false, true, 1u, true));
            Assert.True(ImeNativeBridge.IsRequestedInternalMode(false, true, 1u, false));
            Assert.False(ImeNativeBridge.IsRequestedInternalMode(false, false, 0u, false));
        }

        // Editing existing text follows its content, picked before or after the command starts.
        [Fact]
        public void ServiceFollowsExistingTextContent()
        {
            var config = new PluginConfig();
            ConfigStore.Normalize(config);
            var service = new ImeAutoSwitchService(() => config, () => IntPtr.Zero);
            // The DBText holds Chinese characters; the MText holds only a font code with Latin
            // letters and digits.
            var chinese = Drawing.Database.Add(new DBText { TextString = "酸洗" });
            var english = Drawing.Database.Add(new MText { Contents = "{\\fArial;ABC123}" });
            try
            {
                service.Start();
                // The first case: the text is selected before the command starts.
                Drawing.Editor.SetImpliedSelection(new[] { chinese });
                Drawing.RaiseCommandWillStart("DDEDIT");
                Drawing.RaiseCommandEnded("DDEDIT");
                Assert.Equal(1, service.ContentAwareChineseCommandCount);
                // Selection cleared, so the second case must be found from the object opened for
                // write while the command runs.
                Drawing.Editor.SetImpliedSelection(null);
                Drawing.RaiseCommandWillStart("_MTEDIT");
                // The MText is opened for write between the start and end events, as an edit
                // command would open it.
                using (var transaction = Drawing.Database.TransactionManager.StartTransaction())
                    transaction.GetObject(english, OpenMode.ForWrite, false);
                Drawing.RaiseCommandEnded("_MTEDIT");
                Assert.Equal(1, service.ContentAwareEnglishCommandCount);
            }
            finally { service.Dispose(); }
        }
    }
}
