/*
 * Switches the active input method between its Chinese and English modes as AutoCAD commands and
 * LISP expressions start and end, as the user picks text to edit, and as the drawing or input
 * focus changes. Start subscribes to document-manager and idle events and attaches command, LISP
 * and database handlers to each document. Each started command or LISP call pushes a
 * CommandModeFrame, and the innermost frame's preference, chosen by ResolveCommandPreference,
 * decides the wanted mode. Every real change goes through Switch, which checks foreground and
 * input target before calling ImeNativeBridge.TrySwitch and updating the counters. Failed or early
 * switches are retried from the idle handler, and ApplyConfiguration, document activation and
 * Dispose reset the tracking state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Nothing is tracked until Start runs; ApplyConfiguration and Dispose return immediately while
    /// the service is not started.
    /// </summary>
    internal sealed class ImeAutoSwitchService : IDisposable
    {
        private readonly Func<PluginConfig> _configProvider;
        private readonly Func<IntPtr> _mainWindowProvider;
        private readonly Func<string, IReadOnlyList<string>> _equivalentCommandNamesProvider;
        /// <summary>
        /// Documents whose events are currently subscribed; Attach and Detach use the Add and
        /// Remove results so that no handler is added twice or removed from an unattached document.
        /// </summary>
        private readonly HashSet<Document> _documents = new HashSet<Document>();
        /// <summary>
        /// Stack of active commands, innermost last; CurrentCommandPreference reads only the last
        /// entry, and TakeCommandFrame removes entries from the top down.
        /// </summary>
        private readonly List<CommandModeFrame> _commandFrames = new List<CommandModeFrame>();
        /// <summary>
        /// One entry per LispWillStart event, popped per document by TakeLispExecution, so each
        /// LISP start and finish pair up even when no mode frame was created.
        /// </summary>
        private readonly List<LispExecutionFrame> _lispExecutions = new List<LispExecutionFrame>();
        private bool _started;
        private bool? _lastAppliedChinese;
        /// <summary>
        /// Window handle last seen as the input target; resetting it to zero makes the next idle
        /// tick treat whatever target it finds as a focus change and reapply the mode.
        /// </summary>
        private IntPtr _lastInputTarget;
        /// <summary>
        /// Throttles OnApplicationIdle to one check every 100 ms.
        /// </summary>
        private DateTime _nextFocusCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Earliest time at which the next pending mode retry may run.
        /// </summary>
        private DateTime _nextModeReapplyUtc = DateTime.MinValue;
        /// <summary>
        /// Counts of frames preferring Chinese and of all other frames, always recomputed from
        /// _commandFrames by RecalculateCommandDepths rather than adjusted step by step.
        /// </summary>
        private int _activeTextCommandDepth;
        private int _activeOtherCommandDepth;
        /// <summary>
        /// Counts command and LISP starts minus finishes, including those made while switching is
        /// disabled; it is changed only through Interlocked and read with Volatile.Read, and
        /// clamped at zero.
        /// </summary>
        private int _activeCadCommandDepth;
        private int _appliedSwitchCount;
        private int _skippedDuplicateCount;
        private bool _hasAppliedChinese;
        private bool _hasAppliedEnglish;
        /// <summary>
        /// Remaining retries of the pending mode; ScheduleModeReapply sets it to six, and zero
        /// means no retry is pending.
        /// </summary>
        private int _pendingModeReapplyCount;
        private bool _pendingModeReapplyChinese;
        private int _modeReapplyCount;
        private int _skippedBackgroundCount;
        private int _modeDetectionCount;
        private int _modeTransitionCount;
        private int _profileActivationCount;
        private int _profileActivationFailureCount;
        private int _raceBlockedCount;
        private int _contentAwareChineseCommandCount;
        private int _contentAwareEnglishCommandCount;
        /// <summary>
        /// True while an English switch requested by ApplyConfiguration has not yet succeeded; the
        /// next foreground idle tick consumes it once.
        /// </summary>
        private bool _pendingConfigurationApply;
        /// <summary>
        /// These signatures hold the last reported failure, so each distinct failure is logged and
        /// shown only once until it changes or a success clears it.
        /// </summary>
        private string _lastInputMethodFallbackSignature = "";
        private string _lastModeErrorSignature = "";
        private ImeErrorReportWindow _errorReportWindow;

        /// <summary>
        /// Updated only when Switch confirms a mode, so it keeps the backend of the last successful
        /// switch.
        /// </summary>
        public string LastModeBackend { get; private set; } = "";

        public ImeAutoSwitchService(
            Func<PluginConfig> configProvider,
            Func<IntPtr> mainWindowProvider,
            Func<string, IReadOnlyList<string>> equivalentCommandNamesProvider = null)
        {
            _configProvider = configProvider;
            _mainWindowProvider = mainWindowProvider;
            // Without a provider, a command is matched only by its own normalized name, with no
            // aliases.
            _equivalentCommandNamesProvider = equivalentCommandNamesProvider ??
                delegate(string command) { return new[] { ImeCommandCatalog.Normalize(command) }; };
        }

        public bool IsStarted { get { return _started; } }
        public bool UsesFocusAwareReapply { get { return true; } }
        /// <summary>
        /// True only after Start and while at least one document is attached.
        /// </summary>
        public bool UsesLispCommandEvents { get { return _started && _documents.Count > 0; } }
        public bool? LastAppliedChinese { get { return _lastAppliedChinese; } }
        public int AppliedSwitchCount { get { return _appliedSwitchCount; } }
        public int SkippedDuplicateCount { get { return _skippedDuplicateCount; } }
        public bool HasAppliedChinese { get { return _hasAppliedChinese; } }
        public bool HasAppliedEnglish { get { return _hasAppliedEnglish; } }
        public int ModeReapplyCount { get { return _modeReapplyCount; } }
        public int SkippedBackgroundCount { get { return _skippedBackgroundCount; } }
        public int ModeDetectionCount { get { return _modeDetectionCount; } }
        public int ModeTransitionCount { get { return _modeTransitionCount; } }
        public int ProfileActivationCount { get { return _profileActivationCount; } }
        public int ProfileActivationFailureCount { get { return _profileActivationFailureCount; } }
        public int RaceBlockedCount { get { return _raceBlockedCount; } }
        public int ContentAwareChineseCommandCount { get { return _contentAwareChineseCommandCount; } }
        public int ContentAwareEnglishCommandCount { get { return _contentAwareEnglishCommandCount; } }
        /// <summary>
        /// Read with Volatile because the depth is changed through Interlocked in the event
        /// handlers and in Dispose.
        /// </summary>
        public bool HasActiveCadCommand { get { return System.Threading.Volatile.Read(ref _activeCadCommandDepth) > 0; } }

        public void Start()
        {
            // Calling Start twice is harmless; the second call returns before any event is
            // subscribed again.
            if (_started) return;
            _started = true;
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            Application.Idle += OnApplicationIdle;
            // The current document is attached directly; other documents are attached when they
            // are activated.
            Attach(Application.DocumentManager.MdiActiveDocument);
            ApplyConfiguration();
            Logger.Info("CAD 输入法自动切换服务已就绪；启用=" + CurrentConfig.Enabled + "；仅切换同一输入法的中英文模式。");
        }

        /// <summary>
        /// Discards all command and LISP tracking, closes the error window when reporting is off,
        /// and tries English right away when a config flag asks for English outside commands.
        /// </summary>
        public void ApplyConfiguration()
        {
            if (!_started) return;
            Attach(Application.DocumentManager.MdiActiveDocument);
            var config = CurrentConfig;
            // Frames are dropped while commands may still be running; their later finish events
            // find no frame in TakeCommandFrame and cause no switch, while _activeCadCommandDepth
            // is left unchanged here.
            _activeTextCommandDepth = 0;
            _activeOtherCommandDepth = 0;
            _commandFrames.Clear();
            _lispExecutions.Clear();
            _pendingModeReapplyCount = 0;
            _lastInputMethodFallbackSignature = "";
            _lastModeErrorSignature = "";
            // The report window is closed when the service is disabled or reporting is turned off,
            // so no stale report stays on screen.
            if (!config.Enabled || !config.ShowErrorReport)
            {
                try { _errorReportWindow?.Close(); } catch { }
                _errorReportWindow = null;
            }
            if (!config.Enabled)
            {
                _pendingConfigurationApply = false;
                return;
            }
            // Forces the next idle tick to see a focus change and reapply the mode.
            _lastInputTarget = IntPtr.Zero;
            _pendingConfigurationApply = config.DirectInputUsesEnglish || config.DocumentActivatedUsesEnglish;
            if (_pendingConfigurationApply)
            {
                // The flag stays set only if Switch fails, for example while CAD is in the
                // background; OnApplicationIdle then applies the preference once CAD is in front.
                _pendingConfigurationApply = !Switch(false, "配置应用/命令行直接输入待命");
            }
        }

        /// <summary>
        /// Reverses Start: clears the depth, unsubscribes every event, detaches every document and
        /// closes the report window; each unsubscribe is guarded so one failure does not stop the
        /// rest.
        /// </summary>
        public void Dispose()
        {
            if (!_started) return;
            _started = false;
            System.Threading.Interlocked.Exchange(ref _activeCadCommandDepth, 0);
            try { Application.DocumentManager.DocumentActivated -= OnDocumentActivated; } catch { }
            try { Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed; } catch { }
            try { Application.Idle -= OnApplicationIdle; } catch { }
            // A copy is iterated because Detach removes each document from the set.
            foreach (var document in _documents.ToArray()) Detach(document);
            _lispExecutions.Clear();
            try { _errorReportWindow?.Close(); } catch { }
            _errorReportWindow = null;
            Logger.Info("CAD 输入法自动切换服务已释放。");
        }

        /// <summary>
        /// Falls back to a default ImeSwitchConfig when the provider returns null or has no
        /// ImeSwitch section, so callers never see null.
        /// </summary>
        private ImeSwitchConfig CurrentConfig
        {
            get { return _configProvider()?.ImeSwitch ?? new ImeSwitchConfig(); }
        }

        /// <summary>
        /// Activating a drawing drops all command and LISP tracking and zeroes every depth; finish
        /// events of commands started before the switch then find no frame, and the clamps keep the
        /// depth from going negative.
        /// </summary>
        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            Attach(e.Document);
            _activeTextCommandDepth = 0;
            _activeOtherCommandDepth = 0;
            System.Threading.Interlocked.Exchange(ref _activeCadCommandDepth, 0);
            _commandFrames.Clear();
            _lispExecutions.Clear();
            _pendingModeReapplyCount = 0;
            var config = CurrentConfig;
            // Only the English request happens here; a Chinese command in the new drawing switches
            // when its own start event arrives.
            if (config.Enabled && (config.DirectInputUsesEnglish || config.DocumentActivatedUsesEnglish)) Switch(false, "切换图纸/命令行直接输入待命");
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // The cast to object makes the null check plain reference comparison, bypassing any
            // equality operator the Document type may define.
            if (e == null || (object)e.Document == null) return;
            Detach(e.Document);
            // Frames and LISP entries of the closing drawing are removed so they no longer decide
            // the mode, then the depths are recomputed.
            _commandFrames.RemoveAll(delegate(CommandModeFrame frame) { return ReferenceEquals(frame.Document, e.Document); });
            _lispExecutions.RemoveAll(delegate(LispExecutionFrame frame) { return ReferenceEquals(frame.Document, e.Document); });
            RecalculateCommandDepths();
        }

        /// <summary>
        /// Subscribes a document once; CommandEnded, CommandCancelled and CommandFailed share one
        /// handler, as do LispEnded and LispCancelled, so every way a command stops pops its frame.
        /// </summary>
        private void Attach(Document document)
        {
            if ((object)document == null || !_documents.Add(document)) return;
            document.CommandWillStart += OnCommandWillStart;
            document.CommandEnded += OnCommandFinished;
            document.CommandCancelled += OnCommandFinished;
            document.CommandFailed += OnCommandFinished;
            document.LispWillStart += OnLispWillStart;
            document.LispEnded += OnLispFinished;
            document.LispCancelled += OnLispFinished;
            // Database modify events let an edit command refine its mode once the user picks the
            // object to edit.
            document.Database.ObjectOpenedForModify += OnObjectOpenedForModify;
        }

        private void Detach(Document document)
        {
            if ((object)document == null || !_documents.Remove(document)) return;
            try { document.CommandWillStart -= OnCommandWillStart; } catch { }
            try { document.CommandEnded -= OnCommandFinished; } catch { }
            try { document.CommandCancelled -= OnCommandFinished; } catch { }
            try { document.CommandFailed -= OnCommandFinished; } catch { }
            try { document.LispWillStart -= OnLispWillStart; } catch { }
            try { document.LispEnded -= OnLispFinished; } catch { }
            try { document.LispCancelled -= OnLispFinished; } catch { }
            try { document.Database.ObjectOpenedForModify -= OnObjectOpenedForModify; } catch { }
        }

        /// <summary>
        /// The depth is raised before the enabled check and an execution entry is always added, so
        /// OnLispFinished can pop exactly one entry and lower the depth once per start.
        /// </summary>
        private void OnLispWillStart(object sender, LispWillStartEventArgs e)
        {
            System.Threading.Interlocked.Increment(ref _activeCadCommandDepth);
            var document = (sender as Document) ?? Application.DocumentManager.MdiActiveDocument;
            var config = CurrentConfig;
            if (!config.Enabled) { _lispExecutions.Add(new LispExecutionFrame(document, null, false)); return; }
            // An empty name means no command could be taken from the first line; the entry then
            // carries no mode frame and the finish causes no switch.
            var command = ImeCommandCatalog.ExtractLispCommand(e?.FirstLine);
            if (command.Length == 0) { _lispExecutions.Add(new LispExecutionFrame(document, null, false)); return; }
            var selectedForChinese = ImeCommandCatalog.IsTextCommand(config, command, _equivalentCommandNamesProvider(command));
            if (selectedForChinese) Logger.Info("已匹配需要中文输入的 LISP/第三方命令：收到=" + e.FirstLine + "；规范=" + command + "。");
            var parentPreference = CurrentCommandPreference;
            // LISP calls never read selected text, so the first argument is null. Example: a LISP
            // command not in the list running inside a Chinese command inherits true; with no
            // parent and OtherCommandsUseEnglish set it gets false.
            var preferredChinese = ResolveCommandPreference(null, selectedForChinese, parentPreference, config);
            // LISP frames are never content-aware candidates, so OnObjectOpenedForModify ignores
            // them.
            var frame = new CommandModeFrame(document, command, preferredChinese, false);
            _commandFrames.Add(frame);
            _lispExecutions.Add(new LispExecutionFrame(document, frame, selectedForChinese));
            RecalculateCommandDepths();
            if (preferredChinese == true)
            {
                var reason = selectedForChinese ? "已勾选的 LISP/第三方命令" : "继承上层中文命令";
                var applied = Switch(true, reason + "开始：" + command);
                if (selectedForChinese && applied) Logger.Info("LISP/第三方命令输入法已应用中文模式：命令=" + command + "；后端=" + LastModeBackend + "。");
                // Retries are scheduled even after a successful switch, so the mode is asserted
                // again on later idle ticks.
                ScheduleModeReapply(true);
            }
            else if (preferredChinese == false) Switch(false, "普通 LISP/第三方命令开始：" + command);
        }

        /// <summary>
        /// Pops the latest LISP entry of the document and, when it had a mode frame, restores the
        /// mode of the enclosing command or, with no command left, English if configured.
        /// </summary>
        private void OnLispFinished(object sender, EventArgs e)
        {
            if (System.Threading.Interlocked.Decrement(ref _activeCadCommandDepth) < 0)
                System.Threading.Interlocked.Exchange(ref _activeCadCommandDepth, 0);
            var document = (sender as Document) ?? Application.DocumentManager.MdiActiveDocument;
            // The most recent entry of the same document is taken, matching nested LISP calls in
            // last-in first-out order.
            var execution = TakeLispExecution(document);
            if (execution == null || execution.ModeFrame == null) return;
            _commandFrames.Remove(execution.ModeFrame);
            RecalculateCommandDepths();
            // Retries scheduled for the finished call no longer apply; a new schedule may follow
            // below.
            _pendingModeReapplyCount = 0;
            var config = CurrentConfig;
            if (!config.Enabled) return;
            var command = execution.ModeFrame.Command;
            var parentPreference = CurrentCommandPreference;
            // A remaining frame with a preference wins: its mode is restored and reasserted by
            // retries.
            if (parentPreference != null)
            {
                Switch(parentPreference.Value, "返回上层命令：" + command);
                ScheduleModeReapply(parentPreference.Value);
                return;
            }
            // English is restored only when no frame is left at all; if frames remain but none has
            // a preference, the mode is left unchanged.
            if (_commandFrames.Count == 0 && (config.DirectInputUsesEnglish || config.CommandEndUsesEnglish))
            {
                var applied = Switch(false, "LISP/第三方命令结束或取消，恢复直接输入英文：" + command);
                ScheduleModeReapply(false);
                if (execution.SelectedForChinese && applied) Logger.Info("LISP/第三方命令结束后已恢复英文模式：命令=" + command + "；后端=" + LastModeBackend + "。");
            }
        }

        /// <summary>
        /// Unlike the LISP handler, no frame is pushed while switching is disabled;
        /// OnCommandFinished also returns early then, so both stay in step.
        /// </summary>
        private void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            System.Threading.Interlocked.Increment(ref _activeCadCommandDepth);
            var config = CurrentConfig;
            if (!config.Enabled) return;
            // The normalized global name is also the key that OnCommandFinished uses to find this
            // frame again.
            var command = ImeCommandCatalog.Normalize(e.GlobalCommandName);
            var document = (sender as Document) ?? Application.DocumentManager.MdiActiveDocument;
            // Text-editing commands become content-aware candidates, so picking an object later
            // can still change their mode.
            var existingTextEdit = ImeTextEditPolicy.IsExistingTextEditCommand(command);
            // For a text-edit command with a pre-selection, the selected text decides before the
            // configured command list.
            var contentAwarePreference = TryGetExistingTextPreference(document, command);
            var selectedForChinese = ImeCommandCatalog.IsTextCommand(config, command, _equivalentCommandNamesProvider(command));
            if (selectedForChinese) Logger.Info("已匹配需要中文输入的命令：收到=" + e.GlobalCommandName + "；规范=" + command + "。");
            var parentPreference = CurrentCommandPreference;
            var preferredChinese = ResolveCommandPreference(
                contentAwarePreference,
                selectedForChinese,
                parentPreference,
                config);
            _commandFrames.Add(new CommandModeFrame(document, command, preferredChinese, existingTextEdit));
            RecalculateCommandDepths();
            // These counters record only preferences read from pre-selected text.
            if (contentAwarePreference == true) _contentAwareChineseCommandCount++;
            else if (contentAwarePreference == false) _contentAwareEnglishCommandCount++;
            if (preferredChinese == true)
            {
                // The reason follows the same precedence as ResolveCommandPreference and only
                // labels the log entry.
                var reason = contentAwarePreference == true ? "编辑现有中文文字"
                    : selectedForChinese ? "已勾选的文字命令"
                    : parentPreference == true ? "继承上层中文命令"
                    : "中文命令";
                Switch(true, reason + "开始：" + command);
                ScheduleModeReapply(true);
            }
            else if (preferredChinese == false)
            {
                var reason = contentAwarePreference == false ? "编辑现有数字/英文文字" : "普通命令";
                Switch(false, reason + "开始：" + command);
                // Plain English commands are switched once without retries; only an English choice
                // read from existing text is reasserted.
                if (contentAwarePreference == false) ScheduleModeReapply(false);
            }
        }

        /// <summary>
        /// Chooses a frame's mode in fixed precedence: existing text content, then the configured
        /// command list, then a Chinese parent frame, then the English flags. Example: (null,
        /// false, true, config) gives true; (false, true, null, config) gives false; null means the
        /// mode is left alone.
        /// </summary>
        internal static bool? ResolveCommandPreference(
            bool? existingTextPreference,
            bool selectedForChinese,
            bool? parentPreference,
            ImeSwitchConfig config)
        {
            if (existingTextPreference.HasValue) return existingTextPreference.Value;
            if (selectedForChinese) return true;
            if (parentPreference == true) return true;
            // A null config skips the English flags and yields null.
            if (config?.OtherCommandsUseEnglish == true || config?.DirectInputUsesEnglish == true) return false;
            return null;
        }

        private void OnCommandFinished(object sender, CommandEventArgs e)
        {
            // Same clamp as for LISP: more finish events than start events, for example after
            // a document switch reset the depth, must not leave the counter
            // below zero.
            if (System.Threading.Interlocked.Decrement(ref _activeCadCommandDepth) < 0)
                System.Threading.Interlocked.Exchange(ref _activeCadCommandDepth, 0);
            var config = CurrentConfig;
            if (!config.Enabled) return;
            var command = ImeCommandCatalog.Normalize(e.GlobalCommandName);
            var document = (sender as Document) ?? Application.DocumentManager.MdiActiveDocument;
            // A finish with no matching frame, for example after tracking was reset, causes no
            // switch.
            if (TakeCommandFrame(document, command) == null) return;
            RecalculateCommandDepths();
            // Retries scheduled for the finished command are dropped before deciding the next
            // mode.
            _pendingModeReapplyCount = 0;
            var parentPreference = CurrentCommandPreference;
            if (parentPreference != null)
            {
                Switch(parentPreference.Value, "返回上层命令：" + command);
                ScheduleModeReapply(parentPreference.Value);
                return;
            }
            // English is restored only after the outermost command ends and one of the English
            // flags is set.
            if (_commandFrames.Count == 0 && (config.DirectInputUsesEnglish || config.CommandEndUsesEnglish))
            {
                Switch(false, "命令结束/取消/失败，恢复直接输入英文：" + command);
                ScheduleModeReapply(false);
            }
        }

        /// <summary>
        /// Refines the mode of the innermost command when it is a text-edit candidate and the user
        /// opens an object for modification in the active drawing's database.
        /// </summary>
        private void OnObjectOpenedForModify(object sender, ObjectEventArgs e)
        {
            if (!CurrentConfig.Enabled || e?.DBObject == null || _commandFrames.Count == 0) return;
            var frame = _commandFrames[_commandFrames.Count - 1];
            if (!frame.ContentAwareCandidate) return;
            var document = Application.DocumentManager.MdiActiveDocument;
            // Events from other drawings or from a database other than the active document's are
            // ignored.
            if (document == null || !ReferenceEquals(frame.Document, document) || !ReferenceEquals(sender, document.Database)) return;
            var objectId = e.DBObject.ObjectId;
            // Opening the same object again does not repeat the switch; objects with a null id are
            // always evaluated.
            if (!objectId.IsNull && objectId.Equals(frame.LastResolvedObjectId)) return;
            var preference = TryGetDatabaseObjectTextPreference(e.DBObject);
            // Objects without text leave the frame's current preference in place.
            if (!preference.HasValue) return;
            frame.LastResolvedObjectId = objectId;
            // The frame's preference is overwritten, so later restores from nested commands use
            // the mode read from this text.
            frame.PreferredChinese = preference;
            RecalculateCommandDepths();
            if (preference.Value) _contentAwareChineseCommandCount++;
            else _contentAwareEnglishCommandCount++;
            Switch(
                preference.Value,
                "已选择待编辑的" + (preference.Value ? "中文" : "数字/英文") + "文字：" + frame.Command);
            ScheduleModeReapply(preference.Value);
        }

        /// <summary>
        /// Runs at most every 100 ms while started and enabled; it applies a pending configuration
        /// switch, reapplies the mode when the input target changes, and otherwise works through
        /// pending retries.
        /// </summary>
        private void OnApplicationIdle(object sender, EventArgs e)
        {
            if (!_started || DateTime.UtcNow < _nextFocusCheckUtc) return;
            _nextFocusCheckUtc = DateTime.UtcNow.AddMilliseconds(100);
            var config = CurrentConfig;
            if (!config.Enabled) return;
            var mainWindow = _mainWindowProvider();
            // While CAD is in the background, the target is forgotten so that returning to CAD
            // counts as a focus change, retries are cancelled and the report window is hidden.
            if (!ImeNativeBridge.IsCurrentProcessForeground(mainWindow))
            {
                _lastInputTarget = IntPtr.Zero;
                _pendingModeReapplyCount = 0;
                try { _errorReportWindow?.Hide(); } catch { }
                return;
            }
            var target = ImeNativeBridge.ResolveInputTarget(mainWindow);
            // Without an input target nothing is done and the stored target is kept until one
            // appears.
            if (target == IntPtr.Zero) return;
            var focusChanged = target != _lastInputTarget;
            _lastInputTarget = target;
            // The flag is cleared before switching, so this runs once; when no command has a
            // preference it applies English, and on failure retries take over.
            if (_pendingConfigurationApply)
            {
                _pendingConfigurationApply = false;
                var preferred = CurrentCommandPreference ?? false;
                if (!Switch(preferred, "设置窗口关闭后应用输入法配置")) ScheduleModeReapply(preferred);
                return;
            }
            var activePreference = CurrentCommandPreference;
            // A focus change reapplies the innermost preference, or English outside commands when
            // configured; pending retries wait until a tick without a focus change.
            if (focusChanged)
            {
                if (activePreference.HasValue)
                {
                    if (!Switch(activePreference.Value, "当前命令输入焦点已建立"))
                        ScheduleModeReapply(activePreference.Value);
                }
                else if (config.DirectInputUsesEnglish && !Switch(false, "命令行直接输入焦点已建立"))
                    ScheduleModeReapply(false);
            }
            else if (_pendingModeReapplyCount > 0 && DateTime.UtcNow >= _nextModeReapplyUtc)
            {
                // A retry runs only while its mode still matches the innermost preference, or,
                // outside commands, when it is English and an English flag is set; otherwise it is
                // dropped.
                if (!ShouldRunPendingModeReapply(
                    activePreference,
                    _pendingModeReapplyChinese,
                    config.DirectInputUsesEnglish || config.CommandEndUsesEnglish || config.DocumentActivatedUsesEnglish))
                {
                    _pendingModeReapplyCount = 0;
                    return;
                }
                // Success counts a reapply and stops; failure uses one attempt and waits 120 ms.
                // Six attempts start no earlier than 80 ms after scheduling and end no earlier
                // than 80 + 5 × 120 = 680 ms, later if idle ticks are sparse.
                if (Switch(_pendingModeReapplyChinese, "等待输入控件就绪后重试")) { _modeReapplyCount++; _pendingModeReapplyCount = 0; }
                else { _pendingModeReapplyCount--; _nextModeReapplyUtc = DateTime.UtcNow.AddMilliseconds(120); }
            }
        }

        /// <summary>
        /// Example: (true, true, any) gives true; (false, true, any) gives false; (null, false,
        /// true) gives true; (null, true, true) gives false, because a Chinese retry outside
        /// commands is never wanted.
        /// </summary>
        internal static bool ShouldRunPendingModeReapply(
            bool? activePreference,
            bool pendingChinese,
            bool idleEnglishPreferred)
        {
            return activePreference.HasValue
                ? activePreference.Value == pendingChinese
                : idleEnglishPreferred && !pendingChinese;
        }

        /// <summary>
        /// Replaces any earlier pending retry, so only the latest wanted mode is retried; the first
        /// attempt waits 80 ms.
        /// </summary>
        private void ScheduleModeReapply(bool chinese)
        {
            _pendingModeReapplyChinese = chinese; _pendingModeReapplyCount = 6;
            _nextModeReapplyUtc = DateTime.UtcNow.AddMilliseconds(80);
        }

        /// <summary>
        /// Reads the text of the implied selection of a text-edit command; null means no selection,
        /// no readable text, no decision from ImeTextEditPolicy, or an exception, after which the
        /// command list decides.
        /// </summary>
        private static bool? TryGetExistingTextPreference(Document document, string command)
        {
            if ((object)document == null || !ImeTextEditPolicy.IsExistingTextEditCommand(command)) return null;
            try
            {
                var selection = document.Editor.SelectImplied();
                if (selection == null || selection.Status != PromptStatus.OK || selection.Value == null) return null;
                var selectedObjectIds = selection.Value.GetObjectIds();
                if (selectedObjectIds == null || selectedObjectIds.Length == 0) return null;
                var contents = new List<string>();
                // The transaction only opens objects for read and is disposed without Commit.
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    foreach (var objectId in selectedObjectIds)
                    {
                        if (objectId.IsNull || objectId.IsErased) continue;
                        var databaseObject = transaction.GetObject(
                            objectId,
                            OpenMode.ForRead,
                            false);
                        // A block reference contributes the text of its attributes instead of its
                        // own, then the loop moves on.
                        var reference = databaseObject as BlockReference;
                        if (reference != null)
                        {
                            foreach (ObjectId attributeId in reference.AttributeCollection)
                            {
                                if (attributeId.IsNull || attributeId.IsErased) continue;
                                AddDatabaseObjectText(
                                    transaction.GetObject(attributeId, OpenMode.ForRead, false),
                                    contents);
                            }
                            continue;
                        }
                        AddDatabaseObjectText(databaseObject, contents);
                    }
                }
                // The collected strings, which may be empty, are judged by ImeTextEditPolicy; its
                // result may be null.
                return ImeTextEditPolicy.PreferChineseForExistingContents(contents);
            }
            catch (Exception ex)
            {
                Logger.Trace("读取现有文字内容失败，回退到用户命令名单：" + command + "；" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Judges the text of one opened object the same way as a pre-selection, for
        /// OnObjectOpenedForModify.
        /// </summary>
        private static bool? TryGetDatabaseObjectTextPreference(object databaseObject)
        {
            var contents = new List<string>();
            AddDatabaseObjectText(databaseObject, contents);
            return ImeTextEditPolicy.PreferChineseForExistingContents(contents);
        }

        /// <summary>
        /// Adds at most one string per object: DBText gives TextString, MText its visible text,
        /// other types their first non-null string DimensionText or TextString property, and last
        /// an MText property; objects without any add nothing.
        /// </summary>
        private static void AddDatabaseObjectText(object databaseObject, ICollection<string> contents)
        {
            var text = databaseObject as DBText;
            if ((object)text != null)
            {
                contents.Add(text.TextString);
                return;
            }
            var multiline = databaseObject as MText;
            if ((object)multiline != null)
            {
                contents.Add(GetVisibleMText(multiline));
                return;
            }
            var type = databaseObject?.GetType();
            if (type == null) return;
            // Reflection covers object types without a known text property; a property that is
            // missing, not a string, null or throws is skipped and the next name is tried.
            foreach (var propertyName in new[] { "DimensionText", "TextString" })
            {
                try
                {
                    var property = type.GetProperty(propertyName);
                    if (property?.PropertyType != typeof(string)) continue;
                    if (property.GetValue(databaseObject, null) is string value)
                    {
                        contents.Add(value);
                        return;
                    }
                }
                catch { }
            }
            // Reached only when neither string property gave a value; the object's MText property,
            // if any, is read as visible text.
            try
            {
                var mtext = type.GetProperty("MText")?.GetValue(databaseObject, null) as MText;
                if (mtext != null) contents.Add(GetVisibleMText(mtext));
            }
            catch { }
        }

        /// <summary>
        /// Prefers a string Text property found by reflection and falls back to Contents when it is
        /// missing, not a string, null or throws.
        /// </summary>
        private static string GetVisibleMText(MText mtext)
        {
            try
            {
                var textProperty = mtext.GetType().GetProperty("Text");
                if (textProperty?.PropertyType == typeof(string) &&
                    textProperty.GetValue(mtext, null) is string text) return text;
            }
            catch { }
            return mtext.Contents;
        }

        /// <summary>
        /// Searches from the innermost frame outward for the same drawing and command name,
        /// ignoring case, and removes the first match even if it is not on top; null when nothing
        /// matches.
        /// </summary>
        private CommandModeFrame TakeCommandFrame(Document document, string command)
        {
            for (var i = _commandFrames.Count - 1; i >= 0; i--)
            {
                var frame = _commandFrames[i];
                if (!ReferenceEquals(frame.Document, document) || !frame.Command.Equals(command, StringComparison.OrdinalIgnoreCase)) continue;
                _commandFrames.RemoveAt(i);
                return frame;
            }
            return null;
        }

        /// <summary>
        /// Removes and returns the latest LISP entry of the drawing, or null when there is none.
        /// </summary>
        private LispExecutionFrame TakeLispExecution(Document document)
        {
            for (var i = _lispExecutions.Count - 1; i >= 0; i--)
            {
                var execution = _lispExecutions[i];
                if (!ReferenceEquals(execution.Document, document)) continue;
                _lispExecutions.RemoveAt(i);
                return execution;
            }
            return null;
        }

        /// <summary>
        /// Null both when no command is active and when the innermost frame has no preference.
        /// </summary>
        private bool? CurrentCommandPreference
        {
            get { return _commandFrames.Count == 0 ? null : _commandFrames[_commandFrames.Count - 1].PreferredChinese; }
        }

        /// <summary>
        /// Example: frames preferring true, null and false give a text depth of 1 and an other
        /// depth of 2.
        /// </summary>
        private void RecalculateCommandDepths()
        {
            _activeTextCommandDepth = _commandFrames.Count(delegate(CommandModeFrame frame) { return frame.PreferredChinese == true; });
            _activeOtherCommandDepth = _commandFrames.Count - _activeTextCommandDepth;
        }

        /// <summary>
        /// Returns true when the wanted mode was confirmed or the current Windows input method was
        /// kept after a fallback; returns false when CAD is in the background, there is no input
        /// target, or the switch failed.
        /// </summary>
        private bool Switch(bool chinese, string reason)
        {
            var config = CurrentConfig;
            var mainWindow = _mainWindowProvider();
            // A background skip clears the stored target so that regaining focus counts as a focus
            // change.
            if (!ImeNativeBridge.IsCurrentProcessForeground(mainWindow))
            {
                _skippedBackgroundCount++; _lastInputTarget = IntPtr.Zero;
                Logger.Trace("CAD 当前不在前台，已跳过输入法切换；原因=" + reason + "。");
                return false;
            }
            var target = ImeNativeBridge.ResolveInputTarget(mainWindow);
            // A missing target also counts as a background skip but leaves the stored target
            // unchanged.
            if (target == IntPtr.Zero) { _skippedBackgroundCount++; return false; }
            var outcome = ImeNativeBridge.TrySwitch(config.InputMethodLayoutId, config.InputMethodProfileId, chinese, mainWindow);
            ReportInputMethodFallback(outcome);
            if (outcome.ProfileActivationAttempted)
            {
                if (outcome.ProfileActivatedForProcess) _profileActivationCount++;
                else _profileActivationFailureCount++;
            }
            if (outcome.ModeDetected) _modeDetectionCount++;
            if (outcome.RaceBlocked) _raceBlockedCount++;
            if (!outcome.Success)
            {
                // The failure is logged and shown only when selection, wanted mode or backend
                // differs from the last reported failure.
                var signature = outcome.SelectionId + "|" + chinese + "|" + outcome.ModeBackend;
                if (!signature.Equals(_lastModeErrorSignature, StringComparison.Ordinal))
                {
                    _lastModeErrorSignature = signature;
                    Logger.Error("CAD 输入法内部" + (chinese ? "中文" : "英文") + "模式未能确认；输入法=" + outcome.SelectionId + "；后端=" + outcome.ModeBackend + "；阶段=" + outcome.ModeFailureStage + "；原因=" + reason + "。");
                    ShowErrorReportIfEnabled(
                        "输入法中英文状态切换没有完成。插件已停止本次切换，Windows 当前输入法继续保持可用。" + Environment.NewLine + Environment.NewLine +
                        "你可以继续正常使用 CAD；如需重新选择输入法，请运行 XYLPIME。" + Environment.NewLine + Environment.NewLine +
                        "记录时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                        "CAD：" + CadHostInfo.DisplayName + Environment.NewLine +
                        "详细日志：" + Logger.ErrorLogPath);
                }
                return false;
            }
            // A fallback without a selection and without mode detection counts as success but
            // records no mode, backend or switch count.
            if (outcome.UsedFallback && !outcome.ModeDetected && string.IsNullOrWhiteSpace(outcome.SelectionId))
            {
                _skippedDuplicateCount++; _lastInputTarget = target;
                Logger.Trace("已停止指定输入法切换并沿用 Windows 当前输入法；原因=" + reason + "。");
                return true;
            }
            // Clearing the signature lets the same failure be reported again if it comes back
            // after this success.
            _lastModeErrorSignature = "";
            if (outcome.AlreadyCorrect) _skippedDuplicateCount++;
            if (outcome.ModeChanged) _modeTransitionCount++;
            _lastAppliedChinese = chinese;
            LastModeBackend = outcome.ModeBackend;
            // Storing the outcome's target stops the next idle tick from treating it as a focus
            // change.
            _lastInputTarget = outcome.Target; _appliedSwitchCount++;
            _hasAppliedChinese |= chinese; _hasAppliedEnglish |= !chinese;
            Logger.Trace(string.Format(
                "CAD 输入法内部模式已确认为{0}：{1}；后端={2}；变化={3}；原因={4}。",
                chinese ? "中文" : "英文", outcome.SelectionId, outcome.ModeBackend,
                outcome.ModeChanged, reason));
            return true;
        }

        /// <summary>
        /// Reports each distinct fallback once; the stored signature is cleared only by a
        /// successful switch without fallback, so a repeated fallback stays quiet until then.
        /// </summary>
        private void ReportInputMethodFallback(ImeSwitchOutcome outcome)
        {
            if (outcome == null || string.IsNullOrWhiteSpace(outcome.FallbackReason))
            {
                if (outcome?.Success == true && !outcome.UsedFallback) _lastInputMethodFallbackSignature = "";
                return;
            }
            var signature = outcome.RequestedSelectionId + "|" + outcome.SelectionId + "|" + outcome.FallbackReason;
            if (signature.Equals(_lastInputMethodFallbackSignature, StringComparison.Ordinal)) return;
            _lastInputMethodFallbackSignature = signature;
            Logger.Error("CAD 输入法设置当前不可用，已沿用 Windows 当前输入法。");
            ShowErrorReportIfEnabled(
                "输入法设置当前不可用。插件没有改用其他输入法，已直接沿用 Windows 当前输入法。" + Environment.NewLine + Environment.NewLine +
                "你可以继续正常使用 CAD；如需重新选择输入法，请运行 XYLPIME。" + Environment.NewLine + Environment.NewLine +
                "记录时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                "CAD：" + CadHostInfo.DisplayName + Environment.NewLine +
                "详细日志：" + Logger.ErrorLogPath);
        }

        /// <summary>
        /// Creates the report window when needed and shows the text over the main window; any error
        /// is only traced.
        /// </summary>
        private void ShowErrorReportIfEnabled(string text)
        {
            if (!CurrentConfig.ShowErrorReport) return;
            try
            {
                if (_errorReportWindow == null || _errorReportWindow.IsDisposed)
                {
                    // The window's callback turns reporting off in the stored configuration and
                    // saves it, so later failures are only logged.
                    _errorReportWindow = new ImeErrorReportWindow(delegate
                    {
                        var configuration = _configProvider();
                        if (configuration?.ImeSwitch == null) return;
                        configuration.ImeSwitch.ShowErrorReport = false;
                        ConfigStore.Save(configuration);
                        Logger.Info("用户已关闭输入法文本错误报告；错误仍会写入插件日志。");
                    });
                    // Clearing the field on close makes the next report create a new window.
                    _errorReportWindow.FormClosed += delegate
                    {
                        _errorReportWindow = null;
                    };
                }
                _errorReportWindow.ShowReport(text, _mainWindowProvider());
            }
            catch (Exception ex)
            {
                Logger.Trace("显示输入法文本报告失败：" + ex.Message);
            }
        }

        /// <summary>
        /// One active command; PreferredChinese is settable so OnObjectOpenedForModify can replace
        /// it after an object is picked, and LastResolvedObjectId starts as the null id.
        /// </summary>
        private sealed class CommandModeFrame
        {
            public CommandModeFrame(Document document, string command, bool? preferredChinese, bool contentAwareCandidate)
            {
                Document = document;
                // A null command becomes empty, so the Equals call in TakeCommandFrame always has
                // an instance to call on.
                Command = command ?? "";
                PreferredChinese = preferredChinese;
                ContentAwareCandidate = contentAwareCandidate;
            }
            public Document Document { get; }
            public string Command { get; }
            public bool? PreferredChinese { get; set; }
            public bool ContentAwareCandidate { get; }
            public ObjectId LastResolvedObjectId { get; set; }
        }

        /// <summary>
        /// One LISP start; ModeFrame is null when switching was disabled or no command name was
        /// found, and SelectedForChinese is used only to decide whether the restore to English is
        /// logged.
        /// </summary>
        private sealed class LispExecutionFrame
        {
            public LispExecutionFrame(Document document, CommandModeFrame modeFrame, bool selectedForChinese)
            {
                Document = document;
                ModeFrame = modeFrame;
                SelectedForChinese = selectedForChinese;
            }

            public Document Document { get; }
            public CommandModeFrame ModeFrame { get; }
            public bool SelectedForChinese { get; }
        }
    }
}
