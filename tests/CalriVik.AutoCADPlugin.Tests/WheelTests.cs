using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;

namespace CalriVik.AutoCADPlugin.Tests
{
    // Shares the collection with the tests that load the plug-in, which also send strings to the
    // stand-in document.
    [Collection("config-file")]
    public class WheelTests
    {
        // XYLP: the wheel opens at the cursor; a click on an empty cell closes it, and a click on
        // a filled cell sends its command, found through the catalog (acad.pgp maps DLI to
        // DIMLINEAR; the label plays no part).
        [Fact]
        public void WheelCommandOpensTheWheelAndAClickSendsTheCellsCommand()
        {
            var config = ConfigStore.CreateDefault();
            config.Menus["cad.global"].Rings[0].Items.Add(new MenuItemConfig { Slot = 0, Label = "直线", Value = "_dli" });
            ConfigStore.Save(config);
            var sent = new List<string>();
            Action<Document, string> listener = (_, text) => sent.Add(text);
            Document.StringSent += listener;
            try
            {
                TestEnvironment.WhileLoaded(() =>
                {
                    var overlay = (RadialOverlayHost)typeof(CadPluginApplication).GetField("_overlay", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                    bool Shown() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(form => form.Visible && form.Controls.OfType<RadialMenuControl>().Any());
                    var center = Cursor.Position;
                    CadPlugin.ShowWheel();
                    Assert.True(PumpUntil(Shown));
                    overlay.Commit(new Point(center.X + 150, center.Y));
                    Assert.True(PumpUntil(() => !Shown()));
                    CadPlugin.ShowWheel();
                    Assert.True(PumpUntil(Shown));
                    overlay.Commit(new Point(center.X, center.Y - 150));
                    Assert.True(PumpUntil(() => sent.Count > 0));
                    Assert.False(Shown());
                });
            }
            finally { Document.StringSent -= listener; }
            Assert.Equal(new[] { "DIMLINEAR " }, sent);
        }

        // Under Mono the wheel lives on this thread, and the executor posts to the thread that
        // created it, so this thread pumps messages while it waits.
        private static bool PumpUntil(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        private static string SendThroughExecutor(MenuItemConfig item, PluginConfig config)
        {
            var sent = new List<string>();
            Action<Document, string> listener = (_, text) => sent.Add(text);
            Document.StringSent += listener;
            try
            {
                new CadCommandExecutor(new CadCommandCatalog(), () => config).Queue(item);
                PumpUntil(() => sent.Count > 0);
                return sent.FirstOrDefault();
            }
            finally { Document.StringSent -= listener; }
        }

        [Fact]
        public void CustomItemReachesTheDrawingWithItsArguments()
        {
            var config = new PluginConfig();
            config.CustomCommands.Add(new CustomCommandConfig { Id = "c1", CommandName = "CIRCLE", Arguments = new List<string> { "0,0", "50" } });
            var item = new MenuItemConfig { Kind = ActionKinds.CustomCommand, Value = "c1" };
            Assert.Equal("CIRCLE 0,0 50 ", SendThroughExecutor(item, config));
        }

        [Fact]
        public void TriggerRules()
        {
            // The self-test checks the lower-case modes; the rest are these.
            Assert.Equal(NativeInput.VK_MENU, MouseWheelTrigger.RequiredModifierKeyForMode("Alt-Right-Hold"));
            Assert.Equal(0, MouseWheelTrigger.RequiredModifierKeyForMode("middle-hold"));
            // An unknown mode falls back to Shift + right hold.
            Assert.Equal(NativeInput.VK_SHIFT, MouseWheelTrigger.RequiredModifierKeyForMode("bogus"));

            Assert.True(MouseWheelTrigger.ShouldBypassForActiveCommand("alt-right-hold", true));
            Assert.False(MouseWheelTrigger.ShouldBypassForActiveCommand("middle-hold", true));

            Assert.True(MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "AcGsView", "AfxFrame", "MDIClient", "Afx:Main" }));
            Assert.False(MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "AcGsView" }));

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Without user32 the hook cannot be installed: Start reports it and does not throw.
                using var trigger = new MouseWheelTrigger(() => "right-hold", () => 300, () => IntPtr.Zero, () => false, (_, _) => { }, _ => { });
                Assert.False(trigger.Start());
                Assert.False(trigger.IsInstalled);
                Assert.NotEmpty(trigger.LastError);
            }
        }
    }
}
