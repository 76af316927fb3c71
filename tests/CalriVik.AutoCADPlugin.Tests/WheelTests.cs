using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;

namespace CalriVik.AutoCADPlugin.Tests
{
    // Shares the collection with the tests that load the plug-in, which also send strings to the
    // stand-in document and run a wheel thread.
    [Collection("config-file")]
    public class WheelTests
    {
        private static string SendThroughExecutor(MenuItemConfig item, PluginConfig config)
        {
            var sent = new List<string>();
            Action<Document, string> listener = (_, text) => { lock (sent) sent.Add(text); };
            Document.StringSent += listener;
            try
            {
                new CadCommandExecutor(new CadCommandCatalog(), () => config).Queue(item);
                // The executor posts to the thread that created it, so this thread pumps messages.
                for (int i = 0; i < 500 && sent.Count == 0; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
                lock (sent) return sent.Count > 0 ? sent[0] : null;
            }
            finally { Document.StringSent -= listener; }
        }

        [Fact]
        public void BuiltInItemReachesTheDrawingByItsCatalogName()
        {
            // The stand-in acad.pgp maps DLI to DIMLINEAR; the label plays no part.
            var item = new MenuItemConfig { Kind = ActionKinds.CadCommand, Value = "_dli", Label = "直线" };
            Assert.Equal("DIMLINEAR ", SendThroughExecutor(item, new PluginConfig()));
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
        public void CommitOnEmptySlotCancelsAndFilledSlotPicks()
        {
            var config = new PluginConfig();
            var ring = new RingConfig { Index = 0, Slots = 8 };
            ring.Items.Add(new MenuItemConfig { Slot = 0, Label = "直线", Value = "LINE" });
            config.Menus["cad.global"] = new SceneMenuConfig { Key = "cad.global", Rings = { ring } };
            var picked = new List<MenuItemConfig>();
            var host = new RadialOverlayHost(item => { lock (picked) picked.Add(item); });
            try
            {
                host.Start();
                Assert.True(host.IsReady);
                var center = new Point(320, 240);
                var slot0 = new Point(320, 240 - 150);
                var slot2 = new Point(320 + 150, 240);
                void Settle()
                {
                    // Prime is posted after the other calls, so its count shows they have run.
                    // Under Mono the wheel lives on this thread, which then pumps its messages.
                    int count = host.PrimeCompletedCount;
                    host.Prime(config, "cad.global");
                    for (int i = 0; i < 500 && host.PrimeCompletedCount == count; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
                }
                host.Show(config, "cad.global", center, true, MouseButtons.Right);
                host.Commit(slot2);
                // The cancel hid the wheel, so this release picks nothing.
                host.Commit(slot0);
                Settle();
                Assert.Empty(picked);
                host.Show(config, "cad.global", center, true, MouseButtons.Right);
                Settle();
                host.Commit(slot0);
                Settle();
                Assert.Equal("LINE", Assert.Single(picked).Value);
                Assert.True(host.PrimeCompletedCount >= 2);
            }
            finally { host.Dispose(); }
        }

        [Fact]
        public void TriggerAndCommandLineRules()
        {
            Assert.Equal(NativeInput.VK_SHIFT, MouseWheelTrigger.RequiredModifierKeyForMode("shift-right-hold"));
            Assert.Equal(NativeInput.VK_MENU, MouseWheelTrigger.RequiredModifierKeyForMode("Alt-Right-Hold"));
            Assert.Equal(NativeInput.VK_CONTROL, MouseWheelTrigger.RequiredModifierKeyForMode("ctrl-right-hold"));
            Assert.Equal(0, MouseWheelTrigger.RequiredModifierKeyForMode("right-hold"));
            Assert.Equal(0, MouseWheelTrigger.RequiredModifierKeyForMode("middle-hold"));
            // An unknown mode falls back to Shift + right hold.
            Assert.Equal(NativeInput.VK_SHIFT, MouseWheelTrigger.RequiredModifierKeyForMode("bogus"));

            Assert.True(MouseWheelTrigger.ShouldBypassForActiveCommand("right-hold", true));
            Assert.True(MouseWheelTrigger.ShouldBypassForActiveCommand("alt-right-hold", true));
            Assert.False(MouseWheelTrigger.ShouldBypassForActiveCommand("right-hold", false));
            Assert.False(MouseWheelTrigger.ShouldBypassForActiveCommand("middle-hold", true));

            Assert.True(MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "AcGsView", "MDIClient" }));
            Assert.True(MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "AcGsView", "AfxFrame", "MDIClient", "Afx:Main" }));
            Assert.False(MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "WindowsForms10.Window", "MDIClient" }));
            Assert.False(MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "AcGsView" }));

            Assert.True(RadialWindowCompatibility.RequiresLegacySafeRenderer(new Version(6, 1)));
            Assert.False(RadialWindowCompatibility.RequiresLegacySafeRenderer(new Version(6, 2)));
            Assert.False(RadialWindowCompatibility.RequiresLegacySafeRenderer(new Version(10, 0)));

            Assert.Equal("DIMLINEAR ", CadCommandExecutor.BuildInteractiveCommandLine("DIMLINEAR", addFinalEnter: false));
            Assert.Equal("DIMLINEAR\n", CadCommandExecutor.BuildInteractiveCommandLine("DIMLINEAR", addFinalEnter: true));

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Without user32 the hook cannot be installed: Start reports it and does not throw.
                using var trigger = new MouseWheelTrigger(() => "right-hold", () => 300, () => IntPtr.Zero, () => false, (_, _) => { }, _ => { });
                Assert.False(trigger.Start());
                Assert.False(trigger.IsInstalled);
                Assert.NotEmpty(trigger.LastError);
                Assert.False(RadialWindowCompatibility.UseLegacySafeRenderer);
            }
        }
    }
}
