/*
 * Lists the installed input methods, picks the configured one, and sets its conversion mode for
 * the focused CAD window. GetInstalledLanguages merges keyboard layouts with enabled TSF profiles,
 * and ResolveLanguageFromChoices picks one using Windows' active selection. TrySwitch chains these
 * steps: find the input target, resolve the choice, activate it for the process if it is not
 * already active, and choose the TSF or imm32 backend. It then reads the mode and stops if it
 * already matches. Otherwise it re-checks the foreground, writes the mode and reads it back to
 * confirm. A stage string records how far the switch got, so a failed outcome names its step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CalriVik.AutoCADPlugin
{
    // The Windows side of the IME switch: the installed input methods, the configured one, and
    // its Chinese/English conversion mode (imm32, or the TSF compartments for TSF input methods).
    // Only the mode inside the one configured input method changes, never the layout. Every
    // member returns a failure (false, zero, a failed outcome) where the native calls fail.
    internal static class ImeNativeBridge
    {
        /// <summary>
        /// The only conversion bit that is tested or flipped; every other bit of the mode is
        /// carried through unchanged.
        /// </summary>
        private const uint ConversionNative = 0x0001;
        /// <summary>
        /// Action code passed to SystemParametersInfo by TryGetThreadLocalInputSettings.
        /// </summary>
        private const uint SpiGetThreadLocalInputSettings = 0x104E;

        /// <summary>
        /// Fixed flags; TrySwitch requires UsesTsfCompartmentsForModernInputMethods before it picks
        /// the TSF backend.
        /// </summary>
        public static bool UsesTsfCompartmentsForModernInputMethods { get { return true; } }
        public static bool UsesInputMethodModeOnly { get { return true; } }
        public static bool UsesLayoutLevelSwitching { get { return false; } }

        // The keyboard layouts and the enabled TSF profiles; logResult writes the list to the log.
        public static IReadOnlyList<ImeLanguageChoice> GetInstalledLanguages(bool logResult)
        {
            var result = new List<ImeLanguageChoice>();
            try
            {
                // The first call with a null buffer returns the count; the second fills the array.
                // Math.Max guards against a negative count.
                int count = GetKeyboardLayoutList(0, null);
                var layouts = new IntPtr[Math.Max(0, count)];
                if (count > 0) GetKeyboardLayoutList(layouts.Length, layouts);
                foreach (var layout in layouts) result.Add(FromKeyboardLayout(layout));
            }
            catch (Exception ex)
            {
                if (logResult) Logger.Error("读取 Windows 键盘布局失败。", ex);
            }
            // Profiles are added outside the try, so a layout failure still lists them. The
            // LayoutId is the language id padded to eight digits (0x0804 gives "00000804"), which
            // SameLayout matches against layout handles ending in 0804.
            foreach (var profile in ImeTsfProfileCatalog.GetEnabledProfiles())
            {
                ushort language = profile.LanguageId;
                result.Add(new ImeLanguageChoice
                {
                    LayoutId = language.ToString("X8"),
                    ProfileId = profile.SelectionId,
                    DisplayName = profile.DisplayName,
                    IsChinese = IsChineseLanguage(language),
                    IsEnglish = IsEnglishLanguage(language),
                    IsInputMethod = true,
                    TsfProfile = profile
                });
            }
            if (logResult)
                Logger.Info("已检测到输入法：" + (result.Count == 0 ? "无" : string.Join("、", result.Select(choice => choice.DisplayName + "(" + choice.SelectionId + ")"))) + "。");
            return result;
        }

        public static ImeLanguageChoice ResolveLanguage(string layoutId, string profileId, bool logResult)
        {
            // Only the choice is returned; the fallback flag and reason are dropped.
            return ResolveLanguageFromChoices(GetInstalledLanguages(logResult), layoutId, profileId, ActiveSelectionId()).Choice;
        }

        // A stored profile is matched by its identity; when it is missing, Windows' active input
        // method is used if it is a Chinese input method, otherwise no choice (Windows keeps its
        // own). With no stored profile: the active Chinese input method, the stored layout, then
        // the first Chinese input method, as the settings dialog selects.
        public static ImeLanguageResolution ResolveLanguageFromChoices(
            IEnumerable<ImeLanguageChoice> choices, string layoutId, string profileId, string activeSelectionId)
        {
            // A null sequence and null entries are both tolerated.
            var list = (choices ?? Enumerable.Empty<ImeLanguageChoice>()).Where(choice => choice != null).ToList();
            string requested = (profileId ?? "").Trim();
            string active = (activeSelectionId ?? "").Trim();
            // Windows' active selection counts only when it is a Chinese input method present in
            // the list, compared without regard to case.
            var activeChoice = active.Length == 0 ? null : list.FirstOrDefault(choice =>
                choice.IsChinese && choice.IsInputMethod && choice.SelectionId.Equals(active, StringComparison.OrdinalIgnoreCase));
            // A stored profile never falls through to the layout search. If it is missing, the
            // result is the active Chinese input method or null, and is always marked as a
            // fallback.
            if (requested.Length > 0)
            {
                var exact = list.FirstOrDefault(choice => choice.SelectionId.Equals(requested, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return new ImeLanguageResolution { Choice = exact };
                return new ImeLanguageResolution
                {
                    Choice = activeChoice,
                    UsedFallback = true,
                    FallbackReason = "已设置的输入法不可用：" + requested + "；沿用 Windows 当前输入法。"
                };
            }
            // An empty or invalid stored layout is treated as "00000804". The active Chinese input
            // method wins even over a different stored layout.
            string layout = NormalizeLayoutId(layoutId, "00000804");
            var chosen = activeChoice ??
                list.FirstOrDefault(choice => choice.IsInputMethod && SameLayout(choice.LayoutId, layout)) ??
                list.FirstOrDefault(choice => choice.IsChinese && choice.IsInputMethod);
            // A non-null choice is never marked as a fallback on this path.
            return chosen != null
                ? new ImeLanguageResolution { Choice = chosen }
                : new ImeLanguageResolution { UsedFallback = true, FallbackReason = "未找到可用的中文输入法；沿用 Windows 当前输入法。" };
        }

        // Eight hex digits, upper case ("0x804" becomes "00000804"); anything else gives fallback.
        public static string NormalizeLayoutId(string layoutId, string fallback)
        {
            string text = (layoutId ?? "").Trim();
            // Example: "0x804" becomes "804", parses to 0x804 and gives "00000804". "123456789" is
            // nine digits and gives the fallback, as do "" and "G1".
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            uint value;
            if (text.Length == 0 || text.Length > 8 || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return fallback;
            return value.ToString("X8");
        }

        // Two layouts are the same when equal or of the same language (the low word), so the
        // layout id "00000804" matches the handle "08040804" and Chinese input methods.
        public static bool SameLayout(string first, string second)
        {
            // An empty fallback makes an invalid id produce "", which compares as not the same.
            string firstId = NormalizeLayoutId(first, ""), secondId = NormalizeLayoutId(second, "");
            if (firstId.Length == 0 || secondId.Length == 0) return false;
            // The last four digits are the low word: "00000804" and "08040804" both end in "0804",
            // so they match; "00000409" and "00000804" do not.
            return firstId == secondId || firstId.Substring(4) == secondId.Substring(4);
        }

        // Only an input method with its own identity (a TSF profile or an IME layout) is activated.
        public static bool IsConcreteNativeImeIdentity(bool isInputMethod, bool hasNativeIdentity)
        {
            // A plain keyboard layout, or an input method with no profile and no IME layout value,
            // is never activated; only its mode is changed.
            return isInputMethod && hasNativeIdentity;
        }

        // Chinese means open with the native conversion bit; English means closed or without it.
        // A status that could not be read matches neither.
        public static bool IsRequestedInternalMode(bool chinese, bool statusRead, uint conversionMode, bool openStatus)
        {
            // Example: open with conversion 0x0009 has the bit set, so it is Chinese. Closed with
            // the same value, or open with 0x0008, is English. An unread status returns false for
            // both.
            return statusRead && chinese == (openStatus && (conversionMode & ConversionNative) != 0);
        }

        public static uint BuildRequestedConversionMode(uint currentMode, bool chinese)
        {
            // Example: 0x0008 becomes 0x0009 for Chinese, and 0x0009 becomes 0x0008 for English;
            // the other bits stay as they were.
            return chinese ? currentMode | ConversionNative : currentMode & ~ConversionNative;
        }

        // A window of the CAD main frame: the frame itself or a child of it, while the frame is
        // enabled (a modal dialog disables it).
        public static bool IsCadWindowPolicy(bool isMainWindow, bool isChildOfMainWindow, bool mainWindowEnabled)
        {
            // A disabled frame makes every CAD window fail, so nothing is switched while a modal
            // dialog is up.
            return (isMainWindow || isChildOfMainWindow) && mainWindowEnabled;
        }

        public static bool AllowsForegroundProcess(uint foregroundProcessId, uint currentProcessId)
        {
            // A zero id, as for a missing foreground window, is never accepted.
            return foregroundProcessId != 0 && foregroundProcessId == currentProcessId;
        }

        public static bool IsCurrentProcessForeground(IntPtr mainWindow)
        {
            try
            {
                uint processId;
                GetWindowThreadProcessId(GetForegroundWindow(), out processId);
                // A zero main window, or any exception in the native calls, gives false.
                return mainWindow != IntPtr.Zero && AllowsForegroundProcess(processId, (uint)Process.GetCurrentProcess().Id);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The focused window of the foreground thread when it is a CAD window, else zero.
        public static IntPtr ResolveInputTarget(IntPtr mainWindow)
        {
            try
            {
                IntPtr foreground = GetForegroundWindow();
                uint processId;
                uint threadId = GetWindowThreadProcessId(foreground, out processId);
                if (!AllowsForegroundProcess(processId, (uint)Process.GetCurrentProcess().Id)) return IntPtr.Zero;
                // The native call needs Size set to the structure's byte size before it fills the
                // rest.
                var info = new GuiThreadInfo { Size = Marshal.SizeOf(typeof(GuiThreadInfo)) };
                // Falls back to the foreground window itself when the thread reports no focus.
                // IsChild also accepts deeper descendants of the main window.
                IntPtr focus = GetGUIThreadInfo(threadId, ref info) && info.Focus != IntPtr.Zero ? info.Focus : foreground;
                return IsCadWindowPolicy(focus == mainWindow, IsChild(mainWindow, focus), IsWindowEnabled(mainWindow)) ? focus : IntPtr.Zero;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        // Whether Windows keeps a separate input method per application window.
        public static bool TryGetThreadLocalInputSettings(out bool enabled)
        {
            enabled = false;
            try
            {
                int value = 0;
                // On failure the result is false, and enabled stays false.
                if (!SystemParametersInfo(SpiGetThreadLocalInputSettings, 0, ref value, 0)) return false;
                enabled = value != 0;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Sets the configured input method's Chinese or English mode for the focused CAD window.
        public static ImeSwitchOutcome TrySwitch(string layoutId, string profileId, bool chinese, IntPtr mainWindow)
        {
            var outcome = new ImeSwitchOutcome { RequestedSelectionId = (profileId ?? "").Trim() };
            // Each step first stores its stage name, so Fail, or an exception, records the last
            // stage reached.
            string stage = "输入目标";
            try
            {
                IntPtr target = ResolveInputTarget(mainWindow);
                outcome.Target = target;
                // No CAD window has focus, so the switch fails at the first stage.
                if (target == IntPtr.Zero) return Fail(outcome, stage);
                stage = "解析输入法";
                string active = ActiveSelectionId();
                // The active selection is read once, and the same value is used here and in the
                // activation test below.
                var resolution = ResolveLanguageFromChoices(GetInstalledLanguages(false), layoutId, profileId, active);
                outcome.UsedFallback = resolution.UsedFallback;
                outcome.FallbackReason = resolution.FallbackReason;
                var choice = resolution.Choice;
                // No input method to use: Windows keeps its current one, which counts as done.
                if (choice == null) { outcome.Success = true; return outcome; }
                outcome.SelectionId = choice.SelectionId;
                // Example: "00000804" parses to 0x804; an invalid LayoutId parses as 0.
                uint layoutValue = uint.Parse(NormalizeLayoutId(choice.LayoutId, "00000000"), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // Activation is tried only when the choice is not already active and has a
                // concrete identity: a TSF profile, or a layout value whose top hex digit is E. A
                // layout is activated with its low-word language and its full value as the handle.
                if (!choice.SelectionId.Equals(active, StringComparison.OrdinalIgnoreCase) &&
                    IsConcreteNativeImeIdentity(choice.IsInputMethod, choice.TsfProfile != null || (layoutValue & 0xF0000000u) == 0xE0000000u))
                {
                    stage = "按进程激活输入法";
                    outcome.ProfileActivationAttempted = true;
                    outcome.ProfileActivatedForProcess = choice.TsfProfile != null
                        ? ImeTsfProfileCatalog.TryActivateForProcess(choice.TsfProfile)
                        : ImeTsfProfileCatalog.TryActivateKeyboardLayoutForProcess((ushort)(layoutValue & 0xFFFF), new IntPtr(unchecked((int)layoutValue)));
                    if (!outcome.ProfileActivatedForProcess) return Fail(outcome, stage);
                }
                uint processId;
                // Compartments act only on the calling thread, so a TSF profile whose target
                // window sits on another thread still goes through imm32.
                bool tsf = choice.TsfProfile != null && UsesTsfCompartmentsForModernInputMethods &&
                    ImeTsfModeBridge.IsTargetThread(GetWindowThreadProcessId(target, out processId), GetCurrentThreadId());
                outcome.ModeBackend = tsf ? "TsfCompartment" : "Imm32";
                stage = "读取模式";
                bool open;
                uint conversion;
                if (!ReadMode(tsf, target, out open, out conversion)) return Fail(outcome, stage);
                outcome.ModeDetected = true;
                // An already-correct mode is reported as success without writing, and ModeChanged
                // stays false.
                if (IsRequestedInternalMode(chinese, true, conversion, open))
                {
                    outcome.AlreadyCorrect = true;
                    outcome.Success = true;
                    return outcome;
                }
                // The user may have left CAD meanwhile; nothing is written for another window.
                stage = "确认前台";
                // Both the foreground process and the exact focused window must be the same as
                // when the mode was read; otherwise RaceBlocked is set.
                if (!IsCurrentProcessForeground(mainWindow) || ResolveInputTarget(mainWindow) != target)
                {
                    outcome.RaceBlocked = true;
                    return Fail(outcome, stage);
                }
                stage = "写入模式";
                // Chinese always opens the input method. English keeps the current open state and
                // only clears the bit: open with 0x0009 is written as open with 0x0008.
                if (!WriteMode(tsf, target, chinese || open, BuildRequestedConversionMode(conversion, chinese))) return Fail(outcome, stage);
                stage = "确认模式";
                // A failed re-read counts as not changed, and the switch then fails at the confirm
                // stage.
                bool read = ReadMode(tsf, target, out open, out conversion);
                outcome.ModeChanged = IsRequestedInternalMode(chinese, read, conversion, open);
                outcome.Success = outcome.ModeChanged;
                return outcome.Success ? outcome : Fail(outcome, stage);
            }
            catch (Exception ex)
            {
                // The exception's type name and message are appended to the stage it stopped at.
                return Fail(outcome, stage + "：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Only the success flag and the stage are set; every field filled so far is kept.
        /// </summary>
        private static ImeSwitchOutcome Fail(ImeSwitchOutcome outcome, string stage)
        {
            outcome.Success = false;
            outcome.ModeFailureStage = stage;
            return outcome;
        }

        private static string ActiveSelectionId()
        {
            string active;
            // Gives "" when the catalog cannot tell; activeChoice is then null, and every choice
            // counts as not active.
            return ImeTsfProfileCatalog.TryGetActiveSelectionId(out active) ? active : "";
        }

        private static bool ReadMode(bool tsf, IntPtr target, out bool open, out uint conversion)
        {
            if (tsf) return ImeTsfModeBridge.ReadMode(out open, out conversion);
            open = false;
            conversion = 0;
            // The context is released in finally on every path after it was obtained; open status
            // is read first, but only the conversion call decides the result.
            IntPtr context = ImmGetContext(target);
            if (context == IntPtr.Zero) return false;
            try
            {
                uint sentence;
                open = ImmGetOpenStatus(context);
                return ImmGetConversionStatus(context, out conversion, out sentence);
            }
            finally { ImmReleaseContext(target, context); }
        }

        private static bool WriteMode(bool tsf, IntPtr target, bool open, uint conversion)
        {
            if (tsf) return ImeTsfModeBridge.WriteMode(open, conversion);
            IntPtr context = ImmGetContext(target);
            if (context == IntPtr.Zero) return false;
            try
            {
                uint current, sentence;
                // The current sentence mode is read only so it can be written back unchanged. &&
                // stops at a failed open-status write, leaving the conversion mode untouched.
                if (!ImmGetConversionStatus(context, out current, out sentence)) return false;
                return ImmSetOpenStatus(context, open) && ImmSetConversionStatus(context, conversion, sentence);
            }
            finally { ImmReleaseContext(target, context); }
        }

        private static ImeLanguageChoice FromKeyboardLayout(IntPtr layout)
        {
            // unchecked keeps the low 32 bits of the handle; the language is its low word.
            uint value = unchecked((uint)layout.ToInt64());
            ushort language = (ushort)(value & 0xFFFF);
            bool inputMethod = ImmIsIME(layout);
            string name = "";
            // Only IME layouts are asked for a description. Otherwise the name is the culture's
            // display name, or 键盘布局 plus the eight-digit value when the language has no culture.
            if (inputMethod)
            {
                var text = new StringBuilder(256);
                if (ImmGetDescriptionW(layout, text, (uint)text.Capacity) > 0) name = text.ToString().Trim();
            }
            if (name.Length == 0)
            {
                try { name = CultureInfo.GetCultureInfo(language).DisplayName; }
                catch (CultureNotFoundException) { name = "键盘布局 " + value.ToString("X8"); }
            }
            return new ImeLanguageChoice
            {
                LayoutId = value.ToString("X8"),
                ProfileId = "KBD|" + value.ToString("X8"),
                DisplayName = name,
                IsChinese = IsChineseLanguage(language),
                IsEnglish = IsEnglishLanguage(language),
                IsInputMethod = inputMethod
            };
        }

        private static bool IsChineseLanguage(ushort language)
        {
            // The low ten bits hold the primary language: 0x0804 & 0x3FF and 0x0404 & 0x3FF both
            // give 0x04, so both are Chinese.
            return (language & 0x3FF) == 0x04;
        }

        private static bool IsEnglishLanguage(ushort language)
        {
            // For example, 0x0409 & 0x3FF gives 0x09.
            return (language & 0x3FF) == 0x09;
        }

        /// <summary>
        /// Field order and types follow the native structure field for field, because marshaling
        /// relies on this exact layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GuiThreadInfo
        {
            public int Size;
            public uint Flags;
            public IntPtr Active;
            public IntPtr Focus;
            public IntPtr Capture;
            public IntPtr MenuOwner;
            public IntPtr MoveSize;
            public IntPtr Caret;
            public int CaretLeft, CaretTop, CaretRight, CaretBottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsChild(IntPtr parent, IntPtr window);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowEnabled(IntPtr window);

        [DllImport("user32.dll")]
        private static extern int GetKeyboardLayoutList(int count, [Out] IntPtr[] layouts);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SystemParametersInfo(uint action, uint parameter, ref int value, uint flags);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmIsIME(IntPtr layout);

        [DllImport("imm32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ImmGetDescriptionW(IntPtr layout, StringBuilder description, uint length);

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr window);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmReleaseContext(IntPtr window, IntPtr context);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmGetOpenStatus(IntPtr context);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmSetOpenStatus(IntPtr context, [MarshalAs(UnmanagedType.Bool)] bool open);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmGetConversionStatus(IntPtr context, out uint conversion, out uint sentence);

        [DllImport("imm32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ImmSetConversionStatus(IntPtr context, uint conversion, uint sentence);
    }
}
