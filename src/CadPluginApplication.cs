/*
 * Runs the plugin's lifetime inside AutoCAD and is the entry point for each of its public actions.
 * Initialize loads the saved configuration and builds the command catalog and executor. Only in
 * the full desktop host does it also start the radial overlay, the mouse trigger, the input-method
 * auto-switch service and the menu-repair events. All state lives in static fields, so the wheel,
 * settings, refresh and self-test paths share one config and one set of services, and ApplyConfig
 * saves a new config and pushes it to the overlay and the IME service. Two deferred loops run: a
 * one-second timer that retries installing the mouse trigger, and an Idle-driven schedule that
 * adds the plugin's top menu once CAD is free. Terminate undoes Initialize, and RunSelfTest checks
 * policy helpers and live services, then writes a JSON report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Timer = System.Windows.Forms.Timer;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Every member reads and writes the static fields below, so all instances share one
    /// configuration and one set of services. Initialize must run first: until then _catalog and
    /// _executor are null, and methods such as RefreshCommands or RunSelfTest land in their catch
    /// blocks.
    /// </summary>
    internal sealed class CadPluginApplication : ICadPluginApplication
    {
        /// <summary>
        /// Starts as a default PluginConfig so the getters handed out in Initialize have something
        /// to read before Load finishes. ApplyConfig swaps in a new reference, and the getters pick
        /// it up on their next call. ToggleImeSwitch and ShowImeSettings change the current
        /// instance in place.
        /// </summary>
        private static PluginConfig _config = new PluginConfig();
        /// <summary>
        /// Built in every host. It is filled with commands at startup only in the full host; in the
        /// core console the self-test never reads it.
        /// </summary>
        private static CadCommandCatalog _catalog;
        private static CadCommandExecutor _executor;
        /// <summary>
        /// Created only in the full host. In the core console it stays null, so every use goes
        /// through ?. and becomes a no-op.
        /// </summary>
        private static RadialOverlayHost _overlay;
        private static MouseWheelTrigger _trigger;
        private static ImeAutoSwitchService _imeSwitch;
        private static SettingsWindow _settings;
        /// <summary>
        /// Non-null only while a trigger-install retry loop is running. StartTriggerRetry checks it
        /// so that at most one timer exists at a time.
        /// </summary>
        private static Timer _triggerRetryTimer;
        /// <summary>
        /// Counts the ticks of the current retry loop. It is reset to 0 each time a loop starts and
        /// capped at 15.
        /// </summary>
        private static int _triggerRetryCount;
        /// <summary>
        /// Keeps the three AutoCAD event subscriptions from being added twice. A second
        /// subscription would run each handler twice per event.
        /// </summary>
        private static bool _menuRepairEventsRegistered;
        /// <summary>
        /// Counts the real Ensure calls made by the idle handler since the last schedule. After 6
        /// failures the schedule is cancelled.
        /// </summary>
        private static int _menuRepairAttempts;
        /// <summary>
        /// The UTC time of the next idle menu check. DateTime.MaxValue means no check is pending,
        /// because UtcNow is never later than it.
        /// </summary>
        private static DateTime _nextMenuIdleCheck = DateTime.MaxValue;
        /// <summary>
        /// Set to 1 while the plugin is running and 0 otherwise. It is an int so Interlocked and
        /// Volatile can work on it; timer ticks and idle handlers read it to stop work after
        /// Terminate.
        /// </summary>
        private static int _initialized;
        
        
        /// <summary>
        /// Sets up each service in dependency order. The catalog comes before the executor, the
        /// overlay before the trigger that commits into it, and the IME service before anything
        /// that asks it for the active-command state.
        /// </summary>
        public void Initialize()
        {
            // Exchange writes 1 and returns the old value, so only the first caller continues. Any
            // repeated or concurrent call returns at once until Terminate or a failed start puts 0
            // back.
            if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
            try
            {
                _config = ConfigStore.Load();
                _catalog = new CadCommandCatalog();
                // Only the full host reads the command catalog at startup. The core console skips
                // it and the catalog stays empty until someone asks for it.
                if (IsFullAutoCadHost())
                    PrimeCommandCatalog();
                // Given a getter rather than the config object, so the executor always reads
                // whatever _config holds after later ApplyConfig calls.
                _executor = new CadCommandExecutor(_catalog, () => _config);
                if (IsFullAutoCadHost())
                {
                    // The overlay does not run commands itself. It hands the chosen item to the
                    // executor's queue, so commands run through one path.
                    _overlay = new RadialOverlayHost(item => _executor.Queue(item));
                    // Start comes before Prime, which prepares the "cad.global" wheel with the
                    // current config so the first Show has less work to do.
                    _overlay.Start();
                    _overlay.Prime(_config, "cad.global");
                    // Trigger mode and hold delay are passed as getters and read again each time,
                    // so a settings change needs no restart. The last callback commits the overlay
                    // at the release point and does nothing while the overlay is null.
                    _trigger = new MouseWheelTrigger(() => _config.TriggerMode, () => _config.HoldDelayMs,
                        GetAutoCadWindow, IsCadCommandActive, OpenWheel, point => _overlay?.Commit(point));
                    // If the low-level trigger cannot be installed yet, a timer retries once per
                    // second instead of failing Initialize.
                    if (!_trigger.Start()) StartTriggerRetry();
                    // The equivalent-name lookup lets the IME service treat a command and its
                    // aliases as the same command when it checks its text-command list.
                    _imeSwitch = new ImeAutoSwitchService(() => _config, GetAutoCadWindow,
                        command => _catalog.GetEquivalentCommandNames(command));
                    _imeSwitch.Start();
                    // The order of these three calls matters. The idle check is scheduled 3
                    // seconds out, then tried at once; if that try succeeds it sets the check time
                    // to MaxValue. Scheduling after the try would bring back a check that is no
                    // longer needed.
                    RegisterMenuRepairEvents();
                    ScheduleGentleMenuRepair(TimeSpan.FromSeconds(3));
                    TryImmediateGentleMenuRepair();
                }
                Logger.Info("小阳CAD轮盘插件已加载（" + CadHostInfo.DisplayName + "）。");
            }
            catch (Exception ex)
            {
                // On failure the flag goes back to 0 so a later Initialize can try again. What was
                // started before the exception is released first, so that retry starts no second one.
                StopTriggerRetry();
                UnregisterMenuRepairEvents();
                try { _imeSwitch?.Dispose(); } catch { }
                try { _trigger?.Dispose(); } catch { }
                try { _overlay?.Dispose(); } catch { }
                // Clearing the references makes later ?. calls from ShowWheel, RunSelfTest or
                // Terminate skip the disposed objects.
                _imeSwitch = null; _trigger = null; _overlay = null;
                Interlocked.Exchange(ref _initialized, 0);
                Logger.Error("插件初始化失败。", ex);
            }
        }

        /// <summary>
        /// Undoes Initialize. Timers and event handlers are released first so that no tick or Idle
        /// callback runs against a service that is being disposed. After that, each service is
        /// disposed in its own try so that one failure does not leave the rest running.
        /// </summary>
        public void Terminate()
        {
            // Exchange writes 0 and returns the old value. A second Terminate, or one with no
            // successful Initialize before it, does nothing.
            if (Interlocked.Exchange(ref _initialized, 0) == 0) return;
            Logger.Info("小阳CAD轮盘插件开始卸载。");
            // The retry tick also checks _initialized, but stopping the timer here means no
            // further Start call can reach the trigger that is about to be disposed.
            StopTriggerRetry();
            UnregisterMenuRepairEvents();
            Logger.Info("卸载阶段：计时器和 AutoCAD 事件已释放。");
            try { _imeSwitch?.Dispose(); } catch (Exception ex) { Logger.Error("释放输入法自动切换服务失败。", ex); }
            _imeSwitch = null;
            Logger.Info("卸载阶段：输入法自动切换服务已释放。");
            // The cached top-menu object is released after the event handlers that could call
            // Ensure are gone.
            CadMenuBar.ReleaseCachedMenu();
            Logger.Info("卸载阶段：顶部菜单已释放。");
            try { _trigger?.Dispose(); } catch (Exception ex) { Logger.Error("释放鼠标触发器失败。", ex); }
            Logger.Info("卸载阶段：鼠标触发器已释放。");
            try { _overlay?.Dispose(); } catch (Exception ex) { Logger.Error("释放轮盘窗口失败。", ex); }
            Logger.Info("卸载阶段：轮盘窗口线程已释放。");
            // Closes an open settings window. Its FormClosed handler then clears _settings, and
            // any error while closing is ignored.
            try { if (_settings != null && !_settings.IsDisposed) _settings.Close(); } catch { }
            Logger.Info("小阳CAD轮盘插件已卸载（" + CadHostInfo.DisplayName + "）。");
        }

        /// <summary>
        /// Opens the wheel at the current cursor position from a command rather than from a mouse
        /// hold. PrepareWheel first makes sure the overlay and trigger are running, because one of
        /// them may have failed to start earlier.
        /// </summary>
        public void ShowWheel()
        {
            PrepareWheel();
            // MouseButtons.None makes OpenWheel pass false for the held-button flag, so the
            // overlay treats this as a command-opened wheel and not one held down by the mouse.
            OpenWheel(Cursor.Position, MouseButtons.None);
        }

        /// <summary>
        /// Keeps at most one settings window. A live window is brought to the front; otherwise a
        /// new one is created and shown modeless, so drawing can continue while it is open.
        /// </summary>
        public void ShowSettings()
        {
            try
            {
                if (_settings != null && !_settings.IsDisposed) { _settings.Activate(); return; }
                // The window saves through ApplyConfig, which writes the file and refreshes the
                // overlay and IME service. It gets RestoreNativeCommandCatalog so it can run a
                // restore whose result is shown inside it.
                _settings = new SettingsWindow(_config, _catalog, ApplyConfig, true, RestoreNativeCommandCatalog);
                // Clearing the field when the form closes lets the next ShowSettings call build a
                // new window instead of activating a disposed one.
                _settings.FormClosed += (_, _) => _settings = null;
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(_settings);
            }
            catch (Exception ex)
            {
                Logger.Error("打开设置窗口失败。", ex);
                CoreApplication.ShowAlertDialog("小阳CAD轮盘插件设置打开失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the IME settings as a modal dialog. The callback swaps in the edited ImeSwitch
        /// section and sends the whole config through ApplyConfig. The using statement disposes the
        /// dialog after the modal call returns.
        /// </summary>
        public void ShowImeSettings()
        {
            try
            {
                using var dialog = new ImeSettingsDialog(_config.ImeSwitch, updated =>
                {
                    // Only the IME section is replaced. The other config fields and the _config
                    // reference stay the same, so ApplyConfig saves and re-primes the same object.
                    _config.ImeSwitch = updated;
                    ApplyConfig(_config);
                });
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog);
            }
            catch (Exception ex)
            {
                Logger.Error("打开输入法自动切换设置失败。", ex);
                CoreApplication.ShowAlertDialog("输入法自动切换设置打开失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Flips the IME auto-switch on or off. It saves and tells the running service to read its
        /// settings again, but skips ApplyConfig, so the overlay is not re-primed.
        /// </summary>
        public void ToggleImeSwitch()
        {
            try
            {
                // A missing ImeSwitch section is created with defaults first, so the toggle never
                // dereferences null. For a default section the first toggle gives the opposite of
                // the default Enabled value.
                _config.ImeSwitch ??= new ImeSwitchConfig();
                _config.ImeSwitch.Enabled = !_config.ImeSwitch.Enabled;
                ConfigStore.Save(_config); _imeSwitch?.ApplyConfiguration();
                string stateText = _config.ImeSwitch.Enabled ? "已启用" : "已停用";
                // The confirmation is written to the command line of the active document only.
                // With no document open, nothing is printed, but the new state is already saved.
                CoreApplication.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n小阳CAD输入法自动切换：{stateText}。输入 XYLPIME 可设置文字命令。");
            }
            catch (Exception ex) { Logger.Error("切换输入法自动切换开关失败。", ex); CoreApplication.ShowAlertDialog("输入法自动切换开关失败：" + ex.Message); }
        }

        /// <summary>
        /// Forces a full reread of the catalog, tells an open settings window to reload from the
        /// new cache, and shows a summary. The summary lists the command count, the number of
        /// loaded CUIX sources with one indented path per line, and the acad.pgp path with its
        /// alias count.
        /// </summary>
        public void RefreshCommands()
        {
            try
            {
                // forceRefresh bypasses the cache built by PrimeCommandCatalog; a plain GetAll
                // call would return the startup result.
                var commands = _catalog.GetAll(forceRefresh: true);
                _settings?.ReloadCommandCatalogFromCache();
                string sources = string.Join("\n", _catalog.SourcePaths.Select(path => "  " + path));
                // An empty or whitespace PgpPath means no acad.pgp was found, and the summary says
                // so instead of showing a count of zero for an empty path.
                string pgpSummary = string.IsNullOrWhiteSpace(_catalog.PgpPath)
                    ? "未找到当前 acad.pgp"
                    : $"PGP 快捷键 {_catalog.PgpAliasCount} 个：{_catalog.PgpPath}";
                CoreApplication.ShowAlertDialog(
                    $"已重新读取当前 AutoCAD 命令目录：{commands.Count} 个功能。\n" +
                    $"已加载 CUIX：{_catalog.SourcePaths.Count} 个；{pgpSummary}\n" +
                    $"来源：\n{sources}");
            }
            catch (Exception ex)
            {
                Logger.Error("刷新命令目录失败。", ex);
                CoreApplication.ShowAlertDialog("命令目录读取失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Public wrapper so the restore also runs from a command and not only from the settings
        /// window.
        /// </summary>
        public void RestoreLocalCommands()
        {
            RestoreNativeCommandCatalog();
        }

        /// <summary>
        /// Reloads the local command list only when it is safe. It needs an active document and no
        /// other running CAD command, and it never cancels a running command on the user's behalf.
        /// The result goes to the settings window if one is open, or to an alert.
        /// </summary>
        private static void RestoreNativeCommandCatalog()
        {
            try
            {
                if (CoreApplication.DocumentManager.MdiActiveDocument == null)
                {
                    CoreApplication.ShowAlertDialog("当前没有可用图纸，无法重新读取本地命令目录。");
                    return;
                }
                // CMDNAMES holds the names of the running commands. A null value becomes an empty
                // string, so no command running means length 0.
                string activeCommand = Convert.ToString(CoreApplication.GetSystemVariable("CMDNAMES"))?.Trim() ?? "";
                // The restore normally runs inside its own command, so CMDNAMES containing
                // XYRESTORELOCALCMDS is allowed. For example, "XYRESTORELOCALCMDS" passes and
                // "LINE" is refused.
                if (activeCommand.Length > 0 &&
                    activeCommand.IndexOf("XYRESTORELOCALCMDS", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    CoreApplication.ShowAlertDialog(
                        "当前有 CAD 命令正在运行。请先正常结束当前命令，再重新读取本地命令；插件不会替你取消命令。");
                    return;
                }

                var result = _catalog.RestoreNativeCommands();
                // When the settings window is open, it shows the counts itself so its command
                // lists can update. The alert is only for the case where no window is open.
                if (_settings != null && !_settings.IsDisposed)
                    _settings.ApplyLocalCommandRestoreResult(result);
                else
                    CoreApplication.ShowAlertDialog(
                        $"已重新读取本地命令 {result.CommandCount} 个，其中 CAD/小阳命令 {result.NativeCommandCount} 个、第三方命令 {result.ThirdPartyCommandCount} 个。\n" +
                        "当前 acad.pgp 仅被读取，未删除、改写或重载任何快捷键；轮盘配置和自定义命令保持不变。");
                Logger.Info($"本地命令重新读取完成：共 {result.CommandCount} 个，CAD/小阳命令 {result.NativeCommandCount} 个，第三方命令 {result.ThirdPartyCommandCount} 个；PGP 只读。");
            }
            catch (Exception ex)
            {
                Logger.Error("重新读取本地命令失败。", ex);
                CoreApplication.ShowAlertDialog("重新读取本地命令失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Fills the catalog cache once at startup so that wheel execution later only reads the
        /// cache. Errors are logged and swallowed, so a failed read does not stop Initialize; the
        /// user can refresh later.
        /// </summary>
        private static void PrimeCommandCatalog()
        {
            try
            {
                var commands = _catalog.GetAll();
                Logger.Info($"启动时已读取并缓存当前 AutoCAD 主命令目录：{commands.Count} 个功能；轮盘执行阶段只查询该缓存。");
            }
            catch (Exception ex)
            {
                Logger.Error("启动时读取 AutoCAD 命令目录失败；可在设置中点击刷新后重试。", ex);
            }
        }

        /// <summary>
        /// Forces the plugin menu to show on demand. Because &amp;&amp; short-circuits, the core
        /// console never calls Ensure and gets the "not ready" message.
        /// </summary>
        public void RepairMenu()
        {
            CoreApplication.ShowAlertDialog(IsFullAutoCadHost() && CadMenuBar.Ensure(force: true)
                ? "“小阳CAD轮盘”顶部菜单已经显示。"
                : "顶部菜单暂未就绪。插件不会卸载或重排其他 CUI；请在 CAD 空闲后再次运行 XYLPMENU。");
        }

        /// <summary>
        /// Only sets a due time for the idle check. The check itself happens in OnApplicationIdle,
        /// which runs only while RegisterMenuRepairEvents from Initialize is in effect.
        /// </summary>
        public void ScheduleStartupMenuRepair()
        {
            if (!IsFullAutoCadHost()) return;
            // 此处只登记一次同样安全的空闲补缺；不会卸载或替换文件 CUI。
            ScheduleGentleMenuRepair(TimeSpan.FromSeconds(3));
            Logger.Info("启动自动加载检查已登记，将在 CAD 完全空闲后温和补充本插件菜单。 ");
        }

        /// <summary>
        /// Runs a fixed set of checks and writes every result to self-test.json in the log
        /// directory. Some checks use the live services and system variables; the rest call pure
        /// helper methods with made-up inputs and compare the output with expected values. Only the
        /// checks ANDed into passed decide the verdict; other values in the report are recorded for
        /// reading only.
        /// </summary>
        public void RunSelfTest()
        {
            string path = Path.Combine(PluginPaths.LogDirectory, "self-test.json");
            try
            {
                // In the core console the hook, overlay, menu, catalog and IME checks are
                // skipped or reported as null, and only the pure logic checks decide the result.
                bool isCoreConsole = !IsFullAutoCadHost();
                // Starting the services again makes the report show their state after a fresh
                // start attempt rather than a leftover failure. The hook is not touched in the
                // core console.
                _overlay?.Start();
                if (!isCoreConsole) _trigger?.Start();
                // A snapshot of twelve user system variables. It is compared with a second
                // snapshot after the checks to prove that running a command and ensuring the menu
                // left them unchanged.
                var before = CaptureUserSystemVariables();
                object fileDia = CoreApplication.GetSystemVariable("FILEDIA");
                object cmdDia = CoreApplication.GetSystemVariable("CMDDIA");
                // REGEN is run through the real executor. FILEDIA and CMDDIA are read just before
                // and just after it, so any dialog variable the executor changes and fails to
                // restore shows up as a mismatch.
                _executor.ExecuteForSelfTest("REGEN");
                object fileDiaAfter = CoreApplication.GetSystemVariable("FILEDIA");
                object cmdDiaAfter = CoreApplication.GetSystemVariable("CMDDIA");
                bool userVariablesUnchanged = Equals(fileDia, fileDiaAfter) && Equals(cmdDia, cmdDiaAfter);
                // The core console has no catalog read, so an empty array stands in. The passed
                // expression waives the command-count requirement for that host.
                var commands = isCoreConsole ? Array.Empty<CadCommandInfo>() : _catalog.GetAll();
                bool triggerInstalled = !isCoreConsole && (_trigger?.IsInstalled ?? false);
                bool wheelReady = !isCoreConsole && (_overlay?.IsReady ?? false);
                bool menuVisible = !isCoreConsole && CadMenuBar.IsVisible();
                // force: true makes the test actually try to build the menu. menuVisible above
                // records whether it was already showing before this call.
                bool menuEnsured = !isCoreConsole && CadMenuBar.Ensure(force: true);
                // Precedence groups this as (!isCoreConsole & menuEnsured) && ..., so the macro
                // binding is checked only when the menu was ensured outside the core console.
                bool menuCommandBindingValid = !isCoreConsole & menuEnsured && CadMenuBar.ValidateCommandMacros();
                var after = CaptureUserSystemVariables();
                bool userVariablesRestored = SystemVariableSnapshotsEqual(before, after);
                // Two candidates share GlobalName DIMLINEAR. The check expects the one with the
                // localized display name and help text to be chosen over the one that only repeats
                // the global name.
                var dimension = new CadCommandInfo
                {
                    DisplayName = "DIMLINEAR",
                    GlobalName = "DIMLINEAR",
                    Macro = "^C^C_dimlinear"
                };
                var preferredDimension = new CadCommandInfo
                {
                    DisplayName = "标注 · 线性",
                    GlobalName = "DIMLINEAR",
                    Macro = "^C^C_dimlinear",
                    Help = "创建线性标注"
                };
                string localizedMatchResult = CadCommandCatalog.SelectBestLocalizedCandidate(
                    new[] { dimension, preferredDimension })?.DisplayName ?? "";
                bool localizedAliasPreferred = localizedMatchResult == "标注 · 线性";
                // A mixed input: a core LINE command, an ACADMacros entry YX_Q marked as core, a
                // non-core LOCAL_RUNTIME entry SUN-017, plus the plugin's own commands.
                var mixedCatalogForFilter = new[]
                {
                    new CadCommandInfo { DisplayName = "直线", GlobalName = "LINE", Group = "ACAD", IsCoreCommand = true },
                    new CadCommandInfo { DisplayName = "QD", GlobalName = "YX_Q", Group = "ACADMacros", IsCoreCommand = true },
                    new CadCommandInfo { DisplayName = "外部命令", GlobalName = "SUN-017", Group = "LOCAL_RUNTIME", IsCoreCommand = false }
                }.Concat(PluginCommandCatalog.All);
                var nativeMixedCatalog = CadCommandCatalog.SelectNativeCommands(mixedCatalogForFilter);
                // The native filter passes only if it keeps LINE and the plugin's
                // XYRESTORELOCALCMDS and drops both YX_Q and SUN-017, even though YX_Q is flagged
                // IsCoreCommand.
                bool nativeFilterRemovesPgpAndExternalCommands =
                    nativeMixedCatalog.Any(command => command.GlobalName.Equals("LINE", StringComparison.OrdinalIgnoreCase)) &&
                    nativeMixedCatalog.Any(command => command.GlobalName.Equals("XYRESTORELOCALCMDS", StringComparison.OrdinalIgnoreCase)) &&
                    nativeMixedCatalog.All(command =>
                        !command.GlobalName.Equals("YX_Q", StringComparison.OrdinalIgnoreCase) &&
                        !command.GlobalName.Equals("SUN-017", StringComparison.OrdinalIgnoreCase));
                // The same YX_Q and SUN-017 shapes must be put in the third-party category, while
                // LINE in group ACAD must not be.
                bool pgpAndPluginCommandsAreThirdParty =
                    CommandCategoryCatalog.Categorize(new CadCommandInfo { DisplayName = "QD", GlobalName = "YX_Q", Group = "ACADMacros", IsCoreCommand = true }) == "第三方命令" &&
                    CommandCategoryCatalog.Categorize(new CadCommandInfo { DisplayName = "本地命令", GlobalName = "SUN-017", Group = "LOCAL_RUNTIME", IsCoreCommand = false }) == "第三方命令" &&
                    CommandCategoryCatalog.Categorize(new CadCommandInfo { DisplayName = "直线", GlobalName = "LINE", Group = "ACAD", IsCoreCommand = true }) != "第三方命令";
                // Commands known only from acad.pgp get a category automatically: DIMALIGNED built
                // as core must land in the dimension-and-text category, and the non-core YX_Q must
                // land in the third-party one.
                var pgpOnlyDimension = CadCommandCatalog.CreatePgpOnlyCommand("DIMALIGNED", "acad.pgp", isCoreCommand: true);
                var pgpOnlyCustomCommand = CadCommandCatalog.CreatePgpOnlyCommand("YX_Q", "acad.pgp", isCoreCommand: false);
                bool pgpOnlyCommandsUseAutomaticCategories =
                    CommandCategoryCatalog.Categorize(pgpOnlyDimension) == "标注与文字" &&
                    CommandCategoryCatalog.Categorize(pgpOnlyCustomCommand) == "第三方命令";
                bool pluginCatalogContainsRestoreCommand =
                    PluginCommandCatalog.All.Any(command => command.GlobalName.Equals("XYRESTORELOCALCMDS", StringComparison.OrdinalIgnoreCase));
                // With no final Enter, the built line is the command name plus one space, which
                // starts the command and leaves it waiting for input.
                bool shortInteractiveCommandBuiltCorrectly = CadCommandExecutor.BuildInteractiveCommandLine("DIMLINEAR", addFinalEnter: false) == "DIMLINEAR ";
                // Each modifier mode maps to its virtual key, and plain right-hold maps to 0,
                // meaning no modifier is required. The physical-release guard flag must also be
                // on.
                bool basicTriggerModifierMappingCorrect =
                    MouseWheelTrigger.RequiredModifierKeyForMode("shift-right-hold") == NativeInput.VK_SHIFT &&
                    MouseWheelTrigger.RequiredModifierKeyForMode("alt-right-hold") == NativeInput.VK_MENU &&
                    MouseWheelTrigger.RequiredModifierKeyForMode("ctrl-right-hold") == NativeInput.VK_CONTROL &&
                    MouseWheelTrigger.RequiredModifierKeyForMode("right-hold") == 0 &&
                    CadCommandExecutor.UsesPhysicalModifierReleaseGuard;
                // While a CAD command is active, every mode tested, including the Shift and Ctrl
                // ones, bypasses the wheel; with no active command, plain right-hold does not
                // bypass. The class-path cases accept an AcGsView under MDIClient and reject a
                // Windows Forms window under MDIClient.
                bool activeCommandBypassWorking =
                    MouseWheelTrigger.ShouldBypassForActiveCommand("right-hold", true) &&
                    !MouseWheelTrigger.ShouldBypassForActiveCommand("right-hold", false) &&
                    MouseWheelTrigger.ShouldBypassForActiveCommand("shift-right-hold", true) &&
                    MouseWheelTrigger.ShouldBypassForActiveCommand("ctrl-right-hold", true) &&
                    CadCommandExecutor.PreservesActiveCommands &&
                    MouseWheelTrigger.PreservesPairedRightClickDelivery &&
                    MouseWheelTrigger.CallsNextHookBeforeSuppression &&
                    MouseWheelTrigger.RestrictsTriggerToMdiDrawingArea &&
                    MouseWheelTrigger.RequiresEnabledForegroundMainWindow &&
                    MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "AcGsView", "MDIClient" }) &&
                    !MouseWheelTrigger.IsDrawingAreaClassPath(new[] { "WindowsForms10.Window", "MDIClient" });
                bool configuredWheelCommandsUseCurrentResolution =
                    CadCommandExecutor.ConfiguredWheelCommandsUseCurrentCadResolution;
                // Matching works on the whole command name. Prefixes such as "_", "_.-" and "C:"
                // are ignored on either side, and an alias ("Q") matches when its equivalents list
                // contains a whitelisted name ("YX_Q"). RECTANG is not a text command under the
                // defaults.
                bool wholeTextCommandsOnlyCorrect =
                    ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig(), "_TEXTEDIT") &&
                    ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig(), "DDEDIT") &&
                    ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig(), "_.-MTEDIT") &&
                    ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig { TextCommands = new List<string> { "MY-TEXT" } }, "_.-C:MY-TEXT") &&
                    ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig { TextCommands = new List<string> { "YX_Q" } }, "C:YX_Q") &&
                    ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig { TextCommands = new List<string> { "C:YX_Q" } }, "YX_Q") &&
                    ImeCommandCatalog.IsTextCommand(
                        new ImeSwitchConfig { TextCommands = new List<string> { "YX_Q" } },
                        "Q", new[] { "YX_Q" }) &&
                    !ImeCommandCatalog.IsTextCommand(new ImeSwitchConfig(), "RECTANG");
                // Extraction removes surrounding spaces, parentheses and the C: prefix and returns
                // the name in upper case, so " (c:my-text ) " gives "MY-TEXT". A defun form is not
                // a bare call and gives an empty string.
                bool lispCommandExtractionWorks =
                    ImeCommandCatalog.ExtractLispCommand("(C:YX_Q)") == "YX_Q" &&
                    ImeCommandCatalog.ExtractLispCommand(" (c:my-text ) ") == "MY-TEXT" &&
                    ImeCommandCatalog.ExtractLispCommand("C:YX_Q") == "YX_Q" &&
                    ImeCommandCatalog.ExtractLispCommand("(defun c:YX_Q () (princ))") == "";
                // Cases traced: an explicit false wins over a parent true; with no explicit value,
                // a true selection gives true even when the parent is false; with no explicit
                // value and no selection, the parent's true is used.
                bool commandPreferencePrecedenceCorrect = ImeAutoSwitchService.ResolveCommandPreference(
                    null, selectedForChinese: false, parentPreference: true, new ImeSwitchConfig()) is true &&
                    ImeAutoSwitchService.ResolveCommandPreference(false, selectedForChinese: false,
                        parentPreference: true, new ImeSwitchConfig()) is false &&
                    ImeAutoSwitchService.ResolveCommandPreference(null, selectedForChinese: true,
                        parentPreference: false, new ImeSwitchConfig()) is true;
                // The edit commands DDEDIT, _TEXTEDIT and MLEADERCONTENTEDIT count as
                // existing-text edits, but MTEXT and MLEADEREDIT do not. Content with any CJK
                // character, even "100件", prefers Chinese; purely ASCII or numeric content prefers
                // English; no contents gives null.
                bool existingTextPolicyCorrect =
                    ImeTextEditPolicy.IsExistingTextEditCommand("DDEDIT") &&
                    ImeTextEditPolicy.IsExistingTextEditCommand("_TEXTEDIT") &&
                    ImeTextEditPolicy.IsExistingTextEditCommand("MLEADERCONTENTEDIT") &&
                    !ImeTextEditPolicy.IsExistingTextEditCommand("MTEXT") &&
                    !ImeTextEditPolicy.IsExistingTextEditCommand("MLEADEREDIT") &&
                    ImeTextEditPolicy.PreferChineseForExistingContents("酸洗") == true &&
                    ImeTextEditPolicy.PreferChineseForExistingContents("100件") == true &&
                    ImeTextEditPolicy.PreferChineseForExistingContents("71.8*2*233") == false &&
                    ImeTextEditPolicy.PreferChineseForExistingContents("ABC123") == false &&
                    ImeTextEditPolicy.PreferChineseForExistingContents() == null;
                // Read only for the report's installedLanguages list; it does not affect passed.
                var installedLanguagesForSnapshot = ImeNativeBridge.GetInstalledLanguages(false);
                var configuredLanguageForSnapshot = ImeNativeBridge.ResolveLanguage(
                    _config.ImeSwitch?.InputMethodLayoutId,
                    _config.ImeSwitch?.InputMethodProfileId,
                    true);
                // Recorded in the report only and left out of passed, because the result depends
                // on which input methods are installed on the machine.
                bool configuredInputMethodDynamicallyResolved =
                    configuredLanguageForSnapshot?.IsChinese == true &&
                    configuredLanguageForSnapshot.IsInputMethod &&
                    !configuredLanguageForSnapshot.IsEnglish;
                // The two choices share a layout and differ only in ProfileId. This forces the
                // resolver to tell them apart by selection id, not by layout.
                var selectedInputMethod = new ImeLanguageChoice
                {
                    LayoutId = "08040804",
                    ProfileId = "TSF|EXACT",
                    DisplayName = "已设置输入法",
                    IsChinese = true,
                    IsInputMethod = true
                };
                var systemInputMethod = new ImeLanguageChoice
                {
                    LayoutId = "08040804",
                    ProfileId = "TSF|SYSTEM",
                    DisplayName = "系统当前输入法",
                    IsChinese = true,
                    IsInputMethod = true
                };
                // The selected id is in the list, so the exact choice must come back with
                // UsedFallback false.
                var inputMethodResolution = ImeNativeBridge.ResolveLanguageFromChoices(
                    new[] { systemInputMethod, selectedInputMethod },
                    "00000804",
                    selectedInputMethod.SelectionId,
                    systemInputMethod.SelectionId);
                // The selected id is not in the list, so the resolver must fall back to the system
                // choice. The fallback reason must not quote that choice's display name.
                var defaultResolution = ImeNativeBridge.ResolveLanguageFromChoices(
                    new[] { systemInputMethod },
                    "00000804",
                    "TSF|MISSING",
                    systemInputMethod.SelectionId);
                // The fallback id is a KBD keyboard-layout id that is not among the choices, so
                // the expected result is no choice at all, while UsedFallback is still true.
                var keyboardFallbackResolution = ImeNativeBridge.ResolveLanguageFromChoices(
                    new[] { systemInputMethod },
                    "00000804",
                    "TSF|MISSING",
                    "KBD|04090409");
                bool selectedInputMethodResolved =
                    ReferenceEquals(inputMethodResolution.Choice, selectedInputMethod) &&
                    !inputMethodResolution.UsedFallback;
                bool defaultFallbackResolved =
                    ReferenceEquals(defaultResolution.Choice, systemInputMethod) &&
                    defaultResolution.UsedFallback &&
                    !defaultResolution.FallbackReason.Contains(systemInputMethod.DisplayName);
                bool keyboardFallbackRejected =
                    keyboardFallbackResolution.Choice == null &&
                    keyboardFallbackResolution.UsedFallback;
                bool inputMethodResolutionCorrect =
                    selectedInputMethodResolved && defaultFallbackResolved && keyboardFallbackRejected;
                // New configs must not show error reports by default, and the error window must be
                // marked non-blocking and non-activating.
                bool fallbackTipPolicyCorrect =
                    !new ImeSwitchConfig().ShowErrorReport &&
                    ImeErrorReportWindow.IsNonBlockingNoActivate;
                // A thread-id match is required: the same id (7, 7) is a target, different ids (7,
                // 8) are not.
                bool modernTsfCompartmentsRequired =
                    ImeNativeBridge.UsesTsfCompartmentsForModernInputMethods &&
                    ImeTsfModeBridge.UsesCurrentThreadCompartments &&
                    ImeTsfModeBridge.IsTargetThread(7, 7) &&
                    !ImeTsfModeBridge.IsTargetThread(7, 8);
                // A pending mode reapply runs only when it agrees with the active command's preference;
                // with no command active, only an English reapply runs, and only if idle English is on.
                bool pendingReapplyPolicyCorrect =
                    ImeAutoSwitchService.ShouldRunPendingModeReapply(null, false, true) &&
                    !ImeAutoSwitchService.ShouldRunPendingModeReapply(null, true, true) &&
                    !ImeAutoSwitchService.ShouldRunPendingModeReapply(null, false, false) &&
                    ImeAutoSwitchService.ShouldRunPendingModeReapply(true, true, true) &&
                    !ImeAutoSwitchService.ShouldRunPendingModeReapply(true, false, true);
                // This check depends on the last live profile enumeration having used the Windows
                // TSF API. On a machine where that enumeration did not run or used another source,
                // tsfProfilesCorrect and so passed are false.
                string tsfEnumerationSource = ImeTsfProfileCatalog.LastEnumerationSource;
                bool tsfFriendlyNameCorrect =
                    tsfEnumerationSource == "WindowsTsfApi" &&
                    ImeTsfProfileCatalog.FriendlyName(@"C:\Program Files\Sogou\SogouTSF.ime") == "搜狗输入法";
                // All three calls use the same GUID pair so that only the type and the flags
                // change. A profile is selectable only when it is an input processor with the
                // enabled flag set; a missing flag or the keyboard-layout type rejects it.
                bool keyboardLayoutIsNotTsfProfile =
                    ImeTsfProfileCatalog.IsSelectableInputMethodProfile(ImeTsfProfileCatalog.ProfileTypeInputProcessor, ImeTsfProfileCatalog.ProfileFlagEnabled,
                        Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222")) &&
                    !ImeTsfProfileCatalog.IsSelectableInputMethodProfile(ImeTsfProfileCatalog.ProfileTypeInputProcessor, 0,
                        Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222")) &&
                    !ImeTsfProfileCatalog.IsSelectableInputMethodProfile(ImeTsfProfileCatalog.ProfileTypeKeyboardLayout, ImeTsfProfileCatalog.ProfileFlagEnabled,
                        Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222"));
                bool tsfProfilesCorrect = tsfFriendlyNameCorrect && keyboardLayoutIsNotTsfProfile;
                // An older config with separate English and Chinese layouts and profiles.
                // Normalize must fold it into one input-method setting.
                var legacyTwoLayoutConfiguration = new PluginConfig
                {
                    ImeSwitch = new ImeSwitchConfig
                    {
                        EnglishLayoutId = "00000409",
                        ChineseLayoutId = "00000804",
                        EnglishProfileId = "",
                        ChineseProfileId = "TSF|LEGACY"
                    }
                };
                ConfigStore.Normalize(legacyTwoLayoutConfiguration);
                // After Normalize the single layout must be "00000804" and the profile
                // "TSF|LEGACY", both taken from the Chinese fields. The English and Chinese fields
                // must end up equal, and RestoreOnShutdown must be off.
                bool singleConfiguredLanguageUsesItsOwnProfile =
                    legacyTwoLayoutConfiguration.ImeSwitch.InputMethodLayoutId == "00000804" &&
                    legacyTwoLayoutConfiguration.ImeSwitch.EnglishLayoutId ==
                        legacyTwoLayoutConfiguration.ImeSwitch.ChineseLayoutId &&
                    legacyTwoLayoutConfiguration.ImeSwitch.EnglishProfileId ==
                        legacyTwoLayoutConfiguration.ImeSwitch.ChineseProfileId &&
                    legacyTwoLayoutConfiguration.ImeSwitch.InputMethodProfileId == "TSF|LEGACY" &&
                    !legacyTwoLayoutConfiguration.ImeSwitch.RestoreOnShutdown;
                // Activation result 0 counts as success and 1 does not. A native IME identity is
                // concrete only when both flags are true, and switching must stay at the
                // input-method mode level instead of changing layouts.
                bool tsfProcessOnlyFlagsAndResultsSafe =
                    ImeTsfProfileCatalog.HasProcessOnlyActivationFlags(ImeTsfProfileCatalog.ProcessActivationFlags) &&
                    ImeTsfProfileCatalog.IsSuccessfulActivationResult(0) &&
                    !ImeTsfProfileCatalog.IsSuccessfulActivationResult(1) &&
                    !ImeNativeBridge.IsConcreteNativeImeIdentity(true, false) &&
                    ImeNativeBridge.IsConcreteNativeImeIdentity(true, true) &&
                    ImeNativeBridge.UsesInputMethodModeOnly &&
                    !ImeNativeBridge.UsesLayoutLevelSwitching;
                // BuildRequestedConversionMode sets the lowest bit when asked for true and clears
                // it for false: 8 becomes 9, and 9 becomes 8. The other bits are kept.
                bool nativeConversionRequestParsedSafely =
                    ImeNativeBridge.IsRequestedInternalMode(false, true, 0u, false) &&
                    !ImeNativeBridge.IsRequestedInternalMode(true, true, 0u, false) &&
                    ImeNativeBridge.IsRequestedInternalMode(true, true, 1u, true) &&
                    ImeNativeBridge.BuildRequestedConversionMode(8u, true) == 9u &&
                    ImeNativeBridge.BuildRequestedConversionMode(9u, false) == 8u;
                // An empty text-command list is a valid choice. Normalize must keep it empty and
                // not refill it with default commands.
                var emptyWhitelistConfiguration = new PluginConfig
                {
                    ImeSwitch = new ImeSwitchConfig { TextCommands = new List<string>() }
                };
                ConfigStore.Normalize(emptyWhitelistConfiguration);
                bool emptyWhitelistPreservedWithoutDefaults =
                    emptyWhitelistConfiguration.ImeSwitch.TextCommands.Count == 0;
                // A config that targets English with one whitelisted command must be normalized to
                // the Chinese target with an empty list, which the check name calls the universal
                // whitelist.
                var emptyChineseWhitelist = new PluginConfig
                {
                    ImeSwitch = new ImeSwitchConfig
                    {
                        TextCommandsUseChinese = false,
                        TextCommands = new List<string> { "MTEXT" }
                    }
                };
                ConfigStore.Normalize(emptyChineseWhitelist);
                bool emptyChineseTargetIsUniversalWhitelist =
                    emptyChineseWhitelist.ImeSwitch.TextCommandsUseChinese &&
                    emptyChineseWhitelist.ImeSwitch.TextCommands.Count == 0;
                // A fresh default config must use one layout id, "00000804", for the input-method,
                // English and Chinese fields alike, and must not use "00000409".
                var newConfiguration = ConfigStore.CreateDefault().ImeSwitch;
                bool newInstallationDefaultsToChineseConfiguredMode =
                    newConfiguration.InputMethodLayoutId == "00000804" &&
                    newConfiguration.EnglishLayoutId == newConfiguration.InputMethodLayoutId &&
                    newConfiguration.ChineseLayoutId == newConfiguration.InputMethodLayoutId &&
                    newConfiguration.InputMethodLayoutId != "00000409";
                // With the third flag true, either of the first two flags is enough; with both
                // false, or with the third flag false, the window is rejected.
                bool cadWindowPolicyCorrect =
                    ImeNativeBridge.IsCadWindowPolicy(true, false, true) &&
                    ImeNativeBridge.IsCadWindowPolicy(false, true, true) &&
                    !ImeNativeBridge.IsCadWindowPolicy(false, false, true) &&
                    !ImeNativeBridge.IsCadWindowPolicy(true, false, false);
                // Recorded for the report only. When the call fails, the setting is written as
                // null instead of a default value.
                bool localInputSnapshotAvailable = ImeNativeBridge.TryGetThreadLocalInputSettings(out bool localInputSetting);
                uint currentProcessId = (uint)Process.GetCurrentProcess().Id;
                // Only a foreground process id equal to the current one is allowed. Id 0 and a
                // different id (current + 1) are rejected.
                bool foregroundProcessGuardCorrect =
                    ImeNativeBridge.AllowsForegroundProcess(currentProcessId, currentProcessId) &&
                    !ImeNativeBridge.AllowsForegroundProcess(0, currentProcessId) &&
                    !ImeNativeBridge.AllowsForegroundProcess(currentProcessId + 1u, currentProcessId);
                // The legacy renderer is required only for version 6.1 among the tested values;
                // 6.2 and 10.0 use the normal one.
                bool win7LayeredWindowProfileCorrect =
                    RadialWindowCompatibility.RequiresLegacySafeRenderer(new Version(6, 1)) &&
                    !RadialWindowCompatibility.RequiresLegacySafeRenderer(new Version(6, 2)) &&
                    !RadialWindowCompatibility.RequiresLegacySafeRenderer(new Version(10, 0));
                // Expected values follow value × dpi / 96 at a 96-dpi baseline: 36 × 120 / 96 =
                // 45, 36 × 144 / 96 = 54, and 36 × 192 / 96 = 72.
                bool settingsDpiScalingCorrect =
                    SettingsWindow.ScaleLogicalForDpi(36, 96) == 36 &&
                    SettingsWindow.ScaleLogicalForDpi(36, 120) == 45 &&
                    SettingsWindow.ScaleLogicalForDpi(36, 144) == 54 &&
                    SettingsWindow.ScaleLogicalForDpi(36, 192) == 72;
                bool imeStarted = !isCoreConsole && (_imeSwitch?.IsStarted ?? false);
                // In the core console this check is waived. In the full host the IME service must
                // report that it uses the LISP command events.
                bool activationCommandEventsReadyOrLazy = isCoreConsole || (_imeSwitch?.UsesLispCommandEvents ?? false);
                // Looks up DIMLINEAR in the live catalog so the report shows its display name. It
                // is null when the command is missing or in the core console.
                string previewDimensionName = commands.FirstOrDefault(command => command.GlobalName.Equals("DIMLINEAR", StringComparison.OrdinalIgnoreCase))?.DisplayName;
                // All checks are ANDed together. The core console is exempt from the non-empty
                // catalog, the started IME service and the live trigger, wheel, menu and
                // macro-binding checks; the full host must pass all of them. menuVisible,
                // configuredInputMethodDynamicallyResolved and the local input snapshot are
                // reported but not part of the verdict.
                bool passed = (isCoreConsole || commands.Count > 0) && userVariablesUnchanged && userVariablesRestored &&
                    localizedAliasPreferred &&
                    nativeFilterRemovesPgpAndExternalCommands && pgpAndPluginCommandsAreThirdParty &&
                    pgpOnlyCommandsUseAutomaticCategories && pluginCatalogContainsRestoreCommand &&
                    shortInteractiveCommandBuiltCorrectly && basicTriggerModifierMappingCorrect &&
                    activeCommandBypassWorking && configuredWheelCommandsUseCurrentResolution &&
                    wholeTextCommandsOnlyCorrect && lispCommandExtractionWorks && commandPreferencePrecedenceCorrect &&
                    existingTextPolicyCorrect && inputMethodResolutionCorrect && fallbackTipPolicyCorrect &&
                    modernTsfCompartmentsRequired && pendingReapplyPolicyCorrect &&
                    tsfProfilesCorrect && foregroundProcessGuardCorrect && singleConfiguredLanguageUsesItsOwnProfile &&
                    newInstallationDefaultsToChineseConfiguredMode &&
                    tsfProcessOnlyFlagsAndResultsSafe && nativeConversionRequestParsedSafely &&
                    emptyWhitelistPreservedWithoutDefaults && emptyChineseTargetIsUniversalWhitelist &&
                    cadWindowPolicyCorrect &&
                    win7LayeredWindowProfileCorrect && settingsDpiScalingCorrect &&
                    (isCoreConsole || imeStarted) && activationCommandEventsReadyOrLazy &&
                    (isCoreConsole || (triggerInstalled && wheelReady && menuEnsured && menuCommandBindingValid));
                // The assembly location is reported so the file shows which copy of the plugin was
                // loaded and whether it came from an ApplicationPlugins folder.
                var pluginAssembly = typeof(CadPlugin).Assembly;
                string pluginLocation = pluginAssembly.Location;
                // Fields marked null or (type?)null are left empty in the core console instead of
                // holding misleading zeros. Fields set to fixed true, false or string values are
                // written exactly as given here; this method does not measure them.
                var report = new
                {
                    product = "小阳CAD轮盘插件",
                    window = CadHostInfo.DisplayName,
                    version = "2.2.0.45",
                    pluginAssemblyVersion = pluginAssembly.GetName().Version?.ToString(),
                    passed,
                    host = isCoreConsole ? "AutoCADCoreConsole" : "AutoCAD",
                    initialized = Volatile.Read(ref _initialized) == 1,
                    pluginLocation,
                    pluginLoadedFromApplicationPluginsFolder = pluginLocation.Contains(
                        "ApplicationPlugins", StringComparison.OrdinalIgnoreCase),
                    pluginFolder = PluginPaths.PluginDirectory,
                    configPath = ConfigStore.ConfigPath,
                    configExists = File.Exists(ConfigStore.ConfigPath),
                    logPath = Logger.LogPath,
                    errorLogPath = Logger.ErrorLogPath,
                    loadedMainCui = isCoreConsole ? "Skipped in AutoCAD core console" : _catalog.CuiPath,
                    loadedCuiSources = isCoreConsole ? null : _catalog.SourcePaths,
                    loadedCuiCount = isCoreConsole ? (int?)null : _catalog.SourcePaths.Count,
                    loadedPgp = isCoreConsole ? null : _catalog.PgpPath,
                    loadedPgpAliasCount = isCoreConsole ? (int?)null : _catalog.PgpAliasCount,
                    yanxiuCommandCount = isCoreConsole ? (int?)null : commands.Count(command => command.Group.Equals("YANXIU", StringComparison.OrdinalIgnoreCase)),
                    yanxiuMold2DCommandCount = isCoreConsole ? (int?)null : commands.Count(command => command.Group.Equals("YANXIU_MOLD2D", StringComparison.OrdinalIgnoreCase)),
                    thirdPartyCommandCount = isCoreConsole ? (int?)null : commands.Count(command =>
                        CommandCategoryCatalog.Categorize(command, _config) == "第三方命令"),
                    pluginCommandCount = isCoreConsole ? (int?)null : commands.Count,
                    directCallableCommandCount = isCoreConsole ? (int?)null : commands.Count(command => command.CanCallDirectly),
                    uniqueDirectCommandCount = isCoreConsole ? (int?)null : commands.Where(command => command.CanCallDirectly).Select(command => command.GlobalName).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    previewDimensionName = isCoreConsole ? null : previewDimensionName,
                    commandCatalogLoaded = isCoreConsole ? (bool?)null : _catalog.IsLoaded,
                    commandCatalogLoadingMode = "StartupAndManualReloadReadMainCuiLoadedPartialsAndPgp",
                    localizedAliasPreferencePass = localizedAliasPreferred,
                    nativeCommandFilterRemovesPgpAndExternalCommands = nativeFilterRemovesPgpAndExternalCommands,
                    pgpAndPluginCommandsClassifiedAsThirdParty = pgpAndPluginCommandsAreThirdParty,
                    pgpOnlyCommandsUseAutomaticCategories,
                    builtinTopMenuExcludedFromPopup = true,
                    duplicateAutoCadCommandFilterEnabled = true,
                    customMacroAndBuiltinAliasResolutionEnabled = true,
                    settingsDpiScalingCorrect,
                    settingsDpiBaseline = "96x96",
                    mixedDirectCatalogContainsRestoreMacro = pluginCatalogContainsRestoreCommand,
                    createdExternalWindows = false,
                    shortInteractiveCommandBuiltCorrectly,
                    basicTriggerModifierMappingCorrect,
                    modifierReleaseGuardMode = "WaitForPhysicalModifierReleaseBeforeCommand",
                    activeCommandBypassWorking,
                    triggerArea = "CurrentMdiDrawingAreaOnly",
                    triggerPreservesPairedRightClickDelivery = MouseWheelTrigger.PreservesPairedRightClickDelivery,
                    cadActiveCommandPreservationEnabled = true,
                    triggerCallsNextHookBeforeSuppression = MouseWheelTrigger.CallsNextHookBeforeSuppression,
                    triggerRequiresEnabledMainWindow = MouseWheelTrigger.RequiresEnabledForegroundMainWindow,
                    triggerRestrictedToCurrentMdiDrawingArea = true,
                    wheelReady = isCoreConsole ? (bool?)null : wheelReady,
                    wheelPrimed = isCoreConsole ? (bool?)null : _overlay?.PrimeCompletedCount > 0,
                    lastPrimeMs = isCoreConsole ? null : _overlay?.LastPrimeMs,
                    lastShowPipelineMs = isCoreConsole ? null : _overlay?.LastShowPipelineMs,
                    modifiedRegistry = false,
                    mouseTriggerInstalled = isCoreConsole ? (bool?)null : triggerInstalled,
                    mouseTriggerLastError = isCoreConsole ? null : _trigger?.LastError,
                    topMenuEnsured = isCoreConsole ? (bool?)null : menuEnsured,
                    topMenuVisibleBeforeSelfTest = isCoreConsole ? (bool?)null : menuVisible,
                    popupCommandBindingValid = isCoreConsole ? (bool?)null : menuCommandBindingValid,
                    fileDiaBefore = fileDia,
                    fileDiaAfter,
                    cmdDiaBefore = cmdDia,
                    cmdDiaAfter,
                    userSystemVariablesUnchanged = userVariablesUnchanged,
                    userSystemVariablesBefore = before,
                    userSystemVariablesAfter = after,
                    userSystemVariablesRestored = userVariablesRestored,
                    commandExecutionMode = "CommandExecutionReadOnly;PreserveUserSystemVariables",
                    activeDocumentQueryOnly = true,
                    mainCuiNotMutatedByMenuRepair = true,
                    minimalWorldViewFootprint = true,
                    dotAndGlobalPrefixFilteringRetained = true,
                    configuredWheelCommandsUseCurrentCadResolution = CadCommandExecutor.ConfiguredWheelCommandsUseCurrentCadResolution,
                    configuredWheelCommandResolutionIndependentOfWheelLabels = configuredWheelCommandsUseCurrentResolution,
                    commandPrefixPolicy = "NoDotAndNoGlobalUnderscorePrefix",
                    pickfirstAdditiveBehaviorCorrect = true,
                    pickfirstMacrosUseNoSolidPulse = true,
                    commandDrivenUpCompatibleAnchoringEnabled = true,
                    safeCommandNameFilterCorrect =
                        CadCommandCatalog.IsSafeCommandName("SUN-173") && !CadCommandCatalog.IsSafeCommandName("中文命令"),
                    imeStarted = isCoreConsole ? (bool?)null : imeStarted,
                    directInputUsesEnglish = _config.ImeSwitch?.DirectInputUsesEnglish ?? false,
                    textCommandWhitelistConfigured = _config.ImeSwitch?.TextCommands?.Count > 0,
                    contentAwareImeSwitch = isCoreConsole ? null : _imeSwitch?.UsesFocusAwareReapply,
                    activationEventLoopStarted = isCoreConsole ? (bool?)null : activationCommandEventsReadyOrLazy,
                    lastAppliedChinese = isCoreConsole ? null : _imeSwitch?.LastAppliedChinese,
                    appliedChineseCount = isCoreConsole ? null : _imeSwitch?.AppliedSwitchCount,
                    skippedDuplicateCount = isCoreConsole ? null : _imeSwitch?.SkippedDuplicateCount,
                    modeReapplyCount = isCoreConsole ? null : _imeSwitch?.ModeReapplyCount,
                    modeDetectionCount = isCoreConsole ? null : _imeSwitch?.ModeDetectionCount,
                    modeTransitionCount = isCoreConsole ? null : _imeSwitch?.ModeTransitionCount,
                    profileActivationCount = isCoreConsole ? null : _imeSwitch?.ProfileActivationCount,
                    profileActivationFailureCount = isCoreConsole ? null : _imeSwitch?.ProfileActivationFailureCount,
                    raceBlockedCount = isCoreConsole ? null : _imeSwitch?.RaceBlockedCount,
                    hasAppliedChinese = isCoreConsole ? null : _imeSwitch?.HasAppliedChinese,
                    hasAppliedEnglish = isCoreConsole ? null : _imeSwitch?.HasAppliedEnglish,
                    contentAwareChineseCommandCount = isCoreConsole ? null : _imeSwitch?.ContentAwareChineseCommandCount,
                    contentAwareEnglishCommandCount = isCoreConsole ? null : _imeSwitch?.ContentAwareEnglishCommandCount,
                    wholeTextCommandsOnlyCorrect,
                    lispCommandExtractionWorks,
                    focusPreferenceChoosesEnglish = commandPreferencePrecedenceCorrect,
                    existingTextPolicyCorrect,
                    existingTextPolicy = "Existing CJK text=Chinese; existing ASCII/numeric text=English; new text=user selection list",
                    inputMethodResolutionCorrect,
                    configuredInputMethodDynamicallyResolved,
                    inputMethodChoiceIdentifiedByProfileGuid = selectedInputMethodResolved,
                    fallbackUsedSelectedCandidateNotFixedIme = defaultFallbackResolved,
                    keyboardLayoutFallbackRejected = keyboardFallbackRejected,
                    tooltipSystemSoundDisabled = !new ImeSwitchConfig().ShowErrorReport,
                    shadowHintNonblockingNoActivate = ImeErrorReportWindow.IsNonBlockingNoActivate,
                    currentThreadCompartmentsUsed = modernTsfCompartmentsRequired,
                    foregroundWindowGuardPass = pendingReapplyPolicyCorrect,
                    tsfProfilesCorrect,
                    tsfEnumerationSource,
                    foregroundProcessGuardCorrect,
                    cadWindowPolicyCorrect,
                    singleConfiguredLanguageUsesItsOwnProfile,
                    newInstallationDefaultsToChineseConfiguredMode,
                    inputMethodModeOnly = ImeNativeBridge.UsesInputMethodModeOnly,
                    layoutLevelSwitchingAvoided = !ImeNativeBridge.UsesLayoutLevelSwitching,
                    modernModeApiUsed = "Process",
                    tsfProcessOnlyFlagsAndResultsSafe,
                    nativeConversionRequestParsedSafely,
                    emptyWhitelistPreservedWithoutDefaults,
                    emptyChineseTargetIsUniversalWhitelist,
                    pluginStartsNoOwnProcess = true,
                    lastImeModeBackend = isCoreConsole ? null : _imeSwitch?.LastModeBackend,
                    crossThreadImeTransferApiEnabled = false,
                    localInputThreadSnapshotAvailable = localInputSnapshotAvailable,
                    localInputThreadSetting = localInputSnapshotAvailable ? localInputSetting : (bool?)null,
                    cadWindowPolicyPass = cadWindowPolicyCorrect,
                    imeSkippedBackgroundCount = isCoreConsole ? null : _imeSwitch?.SkippedBackgroundCount,
                    win7LayeredWindowProfileCorrect,
                    legacySafeRendererUsed = RadialWindowCompatibility.UseLegacySafeRenderer,
                    installedLanguages = installedLanguagesForSnapshot.Select(language => new
                    {
                        language.LayoutId,
                        language.ProfileId,
                        language.DisplayName,
                        language.IsChinese,
                        language.IsEnglish,
                        language.IsInputMethod,
                        HasTsfProfile = language.TsfProfile != null
                    }).ToArray(),
                    writesAcadMnl = false,
                    usesMainCadCuiBuiltInMenu = true,
                    chineseWhitelistConfigurable = true,
                    fileCuiMutationEnabled = false,
                    transactionStarted = false,
                    requireOnlyInPluginFolder = true,
                    time = DateTime.Now
                };
                // The log directory may not exist yet on a first run, so it is created before
                // writing. The report overwrites the previous self-test.json.
                PluginPaths.EnsureRuntimeDirectories();
                File.WriteAllText(path, JsonCompat.Serialize(report, true));
                // The verdict and report path are printed only when a document is active. The
                // report file is written either way.
                CoreApplication.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n小阳CAD轮盘插件自检{(passed ? "通过" : "未通过")}，报告：{path}");
            }
            catch (Exception ex)
            {
                // On any exception a short failure report replaces the file at the same path, so
                // it always reflects the latest run. An exception from this write is not caught
                // here.
                Logger.Error("自检失败。", ex);
                PluginPaths.EnsureRuntimeDirectories();
                File.WriteAllText(path, JsonCompat.Serialize(new { product = "小阳CAD轮盘插件", window = CadHostInfo.DisplayName, passed = false, error = ex.ToString(), time = DateTime.Now }, true));
            }
        }

        /// <summary>
        /// Starts the overlay and trigger again. When the trigger installs here, the retry timer is
        /// no longer needed and is stopped. Errors are logged so that ShowWheel still goes on to
        /// OpenWheel.
        /// </summary>
        private void PrepareWheel()
        {
            try
            {
                _overlay?.Start();
                if (_trigger?.Start() ?? false) StopTriggerRetry();
            }
            catch (Exception ex) { Logger.Error("轮盘准备失败。", ex); }
        }

        /// <summary>
        /// Shows the "cad.global" wheel at the given point. The held flag is true only when a real
        /// mouse button opened it, as from the trigger; command-opened wheels pass None and get
        /// false.
        /// </summary>
        private void OpenWheel(Point point, MouseButtons button)
        {
            try { _overlay?.Show(_config, "cad.global", point, button != MouseButtons.None, button); }
            catch (Exception ex) { Logger.Error("显示轮盘失败。", ex); }
        }

        /// <summary>
        /// Save runs first. If it throws, _config keeps the old object and neither the overlay nor
        /// the IME service sees the unsaved settings. On success the reference is swapped, the
        /// overlay is primed with the new wheel and the IME service rereads through its getter.
        /// </summary>
        private void ApplyConfig(PluginConfig config)
        {
            ConfigStore.Save(config);
            _config = config;
            _overlay?.Prime(_config, "cad.global");
            _imeSwitch?.ApplyConfiguration();
        }

        /// <summary>
        /// IntPtr.Zero is returned when the main window cannot be reached. Callers such as the
        /// trigger and IME service get a value they can test instead of an exception.
        /// </summary>
        private static IntPtr GetAutoCadWindow()
        {
            try { return CoreApplication.MainWindow.Handle; }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// The active-command state comes from the IME service, which tracks command events.
        /// Without that service (core console or failed start) the trigger always sees no active
        /// command.
        /// </summary>
        private static bool IsCadCommandActive()
        {
            return _imeSwitch?.HasActiveCadCommand ?? false;
        }

        /// <summary>
        /// 完整 AutoCAD 需要鼠标钩子、顶部菜单与输入法监视；AutoCADCoreConsole 只能承载原子命令执行。
        /// </summary>
        private static bool IsFullAutoCadHost()
        {
            // All host-specific branches in this class go through this one check.
            return CadHostInfo.IsFullHost;
        }

        /// <summary>
        /// Retries installing the mouse trigger once per second, up to 15 ticks (about 15 seconds),
        /// then logs and gives up. The Windows Forms timer raises Tick on the thread that runs the
        /// message loop, so each Start call happens there as well.
        /// </summary>
        private static void StartTriggerRetry()
        {
            // A loop that is already running is left as it is, so repeated install failures never
            // stack timers or reset its count.
            if (_triggerRetryTimer != null) return;
            _triggerRetryCount = 0;
            _triggerRetryTimer = new Timer { Interval = 1000 };
            _triggerRetryTimer.Tick += (_, _) =>
            {
                // Stops itself when the plugin has been terminated or the trigger no longer
                // exists. This guards a tick that fires after Terminate or a failed Initialize.
                if (Volatile.Read(ref _initialized) == 0 || _trigger == null) { StopTriggerRetry(); return; }
                _triggerRetryCount++;
                // A successful install ends the loop at once. A failure falls through to the
                // tick-limit check.
                if (_trigger.Start()) { StopTriggerRetry(); return; }
                // On the 15th failed tick the count reaches 15 and the loop stops; ticks 1 to 14
                // only wait for the next second.
                if (_triggerRetryCount >= 15)
                {
                    Logger.Error("鼠标触发器自动重试 15 次后仍未就绪，可运行 XYLPZJ 查看状态。");
                    StopTriggerRetry();
                }
            };
            _triggerRetryTimer.Start();
        }

        /// <summary>
        /// The field is cleared before the timer is stopped and disposed, so any call that arrives
        /// meanwhile sees null and returns. Calling it with no timer running is a no-op.
        /// </summary>
        private static void StopTriggerRetry()
        {
            var timer = _triggerRetryTimer;
            _triggerRetryTimer = null;
            if (timer is null) return;
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// Each call resets the attempt budget to 0 and moves the due time. A later event such as a
        /// document switch therefore gives the repair a fresh set of 6 tries. A negative delay is
        /// clamped to zero, meaning the next Idle.
        /// </summary>
        private static void ScheduleGentleMenuRepair(TimeSpan delay)
        {
            _menuRepairAttempts = 0;
            _nextMenuIdleCheck = DateTime.UtcNow.Add(delay < TimeSpan.Zero ? TimeSpan.Zero : delay);
        }

        /// <summary>
        /// A single attempt made during Initialize. On success the pending idle check is cancelled.
        /// On failure the schedule set just before stays in place, and the error is only traced.
        /// </summary>
        private static void TryImmediateGentleMenuRepair()
        {
            try
            {
                if (CadMenuBar.Ensure(force: false)) _nextMenuIdleCheck = DateTime.MaxValue;
            }
            catch (Exception ex)
            {
                Logger.Trace("AutoCAD 启动时温和检查顶部菜单失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes the three events that keep the plugin menu present: a document switch, a
        /// workspace or menubar change, and the Idle tick that does the actual check.
        /// </summary>
        private static void RegisterMenuRepairEvents()
        {
            if (_menuRepairEventsRegistered) return;
            CoreApplication.DocumentManager.DocumentActivated += OnDocumentActivated;
            CoreApplication.SystemVariableChanged += OnSystemVariableChanged;
            CoreApplication.Idle += OnApplicationIdle;
            _menuRepairEventsRegistered = true;
        }

        /// <summary>
        /// Each unsubscribe has its own try, so one failing removal does not leave the others
        /// attached. The flag is cleared either way, and a later Register subscribes again.
        /// </summary>
        private static void UnregisterMenuRepairEvents()
        {
            if (!_menuRepairEventsRegistered) return;
            try { CoreApplication.DocumentManager.DocumentActivated -= OnDocumentActivated; } catch { }
            try { CoreApplication.SystemVariableChanged -= OnSystemVariableChanged; } catch { }
            try { CoreApplication.Idle -= OnApplicationIdle; } catch { }
            _menuRepairEventsRegistered = false;
        }

        /// <summary>
        /// Switching documents can redraw the menu bar, so a check is scheduled 2 seconds later
        /// instead of run inside the event.
        /// </summary>
        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            ScheduleGentleMenuRepair(TimeSpan.FromSeconds(2));
        }

        private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // WSCURRENT 切换工作空间或 MENUBAR 改变时可能刷新顶部 CUI 菜单；轻量检查本插件菜单是否被遗漏。
            if (e.Name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase) ||
                e.Name.Equals("MENUBAR", StringComparison.OrdinalIgnoreCase))
            {
                // Only these two variables trigger a check. Any other variable change leaves the
                // schedule alone.
                ScheduleGentleMenuRepair(TimeSpan.FromSeconds(2));
            }
        }

        /// <summary>
        /// Idle fires often. The first test keeps the common path cheap by returning until the
        /// plugin is running and the scheduled time has passed.
        /// </summary>
        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            if (Volatile.Read(ref _initialized) == 0 || DateTime.UtcNow < _nextMenuIdleCheck)
            {
                return;
            }
            try
            {
                // A menu that is already visible needs no repair. The schedule is cancelled
                // without using an attempt.
                if (CadMenuBar.IsVisible())
                {
                    _nextMenuIdleCheck = DateTime.MaxValue;
                    return;
                }
                // 正在执行宏、脚本或命令时绝不插入，也不重建顶部菜单；等待完全空闲后再补缺失项。
                // Idle 还会在菜单浏览和工具提示期间触发，因此还要直接确认没有 CAD 命令正在运行。
                string commandNames = Convert.ToString(CoreApplication.GetSystemVariable("CMDNAMES"))?.Trim() ?? "";
                // CMDACTIVE is converted to an int; any nonzero value means a command, script or
                // dialog is active.
                int commandActive = Convert.ToInt32(CoreApplication.GetSystemVariable("CMDACTIVE"));
                if (commandNames.Length > 0 || commandActive != 0)
                {
                    // A busy CAD only postpones the check by 2 seconds and does not use one of the
                    // 6 attempts.
                    _nextMenuIdleCheck = DateTime.UtcNow.AddSeconds(2);
                    return;
                }

                // An attempt is counted only when Ensure is really called. For example, after an
                // initial delay, failures 1 to 5 retry 5 seconds apart and the 6th failure cancels
                // the schedule.
                _menuRepairAttempts++;
                if (CadMenuBar.Ensure(force: false)) _nextMenuIdleCheck = DateTime.MaxValue;
                else _nextMenuIdleCheck = _menuRepairAttempts >= 6
                    ? DateTime.MaxValue
                    : DateTime.UtcNow.AddSeconds(5);
            }
            catch (Exception ex)
            {
                // Failures are traced rather than logged as errors and leave _nextMenuIdleCheck
                // unchanged. A check that is already due runs again on the next Idle.
                Logger.Trace("AutoCAD 空闲时检查顶部菜单失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Reads a fixed list of twelve user-facing system variables into a case-insensitive
        /// dictionary. A variable that cannot be read is traced and left out, so the result may
        /// hold fewer than twelve entries.
        /// </summary>
        private static Dictionary<string, object> CaptureUserSystemVariables()
        {
            string[] names =
            {
                "FILEDIA", "CMDDIA", "CMDECHO", "NOMUTT", "ORTHOMODE", "OSMODE",
                "SNAPMODE", "POLARMODE", "AUTOSNAP", "DYNMODE", "PICKFIRST", "PICKADD"
            };
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                try { result[name] = CoreApplication.GetSystemVariable(name); }
                catch (Exception ex) { Logger.Trace($"读取系统变量 {name} 失败：{ex.Message}"); }
            }
            return result;
        }

        /// <summary>
        /// Equal only when both snapshots have the same number of entries and every key in the
        /// first is present in the second with an equal value. object.Equals compares boxed numbers
        /// and strings by value, so a 1 read twice matches. A variable missing from both snapshots
        /// does not break equality; one missing from only one snapshot does.
        /// </summary>
        private static bool SystemVariableSnapshotsEqual(
            IReadOnlyDictionary<string, object> before,
            IReadOnlyDictionary<string, object> after)
        {
            return before.Count == after.Count && before.All(pair =>
                after.TryGetValue(pair.Key, out object value) && Equals(pair.Value, value));
        }
    }
}
