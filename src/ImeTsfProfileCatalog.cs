/*
 * Lists the input method profiles enabled on this machine and switches or reads the input method
 * of the current process through Text Services Framework. GetEnabledProfiles first asks the TSF
 * profile manager to enumerate profiles, and only when that attempt fails walks the per-user CTF
 * TIP registry tree instead; LastEnumerationSource records which path ran. Both paths build
 * ImeTsfProfileInfo entries whose display names come from the machine registry through
 * ReadDisplayName, and the combined list is then de-duplicated and sorted. Each activation or
 * query method creates its own profile-manager COM object and releases it in finally, so no COM
 * object outlives a call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace CalriVik.AutoCADPlugin
{
    internal static class ImeTsfProfileCatalog
    {
        private const string UserTipPath = @"Software\Microsoft\CTF\TIP";
        private const string MachineTipPath = @"SOFTWARE\Microsoft\CTF\TIP";

        /// <summary>
        /// Profile type values, compared with the ProfileType of enumerated and active profiles and
        /// passed to ActivateProfile to pick an input processor or a plain keyboard layout.
        /// </summary>
        internal const uint ProfileTypeInputProcessor = 0x00000001;
        internal const uint ProfileTypeKeyboardLayout = 0x00000002;
        /// <summary>
        /// Activation scope bits; HasProcessOnlyActivationFlags checks that a flag set carries the
        /// process bit and neither wider scope.
        /// </summary>
        internal const uint ActivateForProcess = 0x10000000;
        internal const uint ActivateForSession = 0x20000000;
        internal const uint ActivateForSystemAll = 0x40000000;
        internal const uint DontCareCurrentInputLanguage = 0x00000004;
        /// <summary>
        /// Combined value used by both activation methods: process scope plus the
        /// don't-care-current-language bit, which is 0x10000004.
        /// </summary>
        internal const uint ProcessActivationFlags = ActivateForProcess | DontCareCurrentInputLanguage;
        /// <summary>
        /// Bit tested on an enumerated profile's Flags; a profile without it is skipped as not
        /// enabled.
        /// </summary>
        internal const uint ProfileFlagEnabled = 0x00000002;

        /// <summary>
        /// Category GUID handed to GetActiveProfile to select which active profile is returned.
        /// </summary>
        private static readonly Guid TipKeyboardCategory = new Guid("34745C63-B2F0-4784-8B67-5E12C8701A31");

        /// <summary>
        /// Holds "WindowsTsfApi" or "RegistryFallback" after each GetEnabledProfiles call, and
        /// stays empty until the first call.
        /// </summary>
        public static string LastEnumerationSource { get; private set; } = "";

        /// <summary>
        /// Native profile record filled by Next and GetActiveProfile; sequential layout is
        /// marshalled field by field, so the order and widths of the fields must stay exactly as
        /// declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TfInputProcessorProfile
        {
            public uint ProfileType;
            public ushort LanguageId;
            public Guid TipClsid;
            public Guid ProfileGuid;
            public Guid CategoryId;
            public IntPtr SubstituteKeyboardLayout;
            public uint Capabilities;
            public IntPtr KeyboardLayout;
            public uint Flags;
        }

        // The object TF_CreateInputProcessorProfiles returns; the catalog only casts it to
        // ITfInputProcessorProfileMgr, so no method of this interface is called.
        [ComImport]
        [Guid("1F02B6C5-7842-4EE6-8A0B-9A24183A95CA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITfInputProcessorProfiles
        {
        }

        /// <summary>
        /// COM calls go by vtable slot, so the methods must keep this order even though only Next
        /// is called; PreserveSig makes each return its HRESULT instead of throwing.
        /// </summary>
        [ComImport]
        [Guid("71C6E74D-0F28-11D8-A82A-00065B84435C")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEnumTfInputProcessorProfiles
        {
            [PreserveSig]
            int Clone(out IEnumTfInputProcessorProfiles enumerator);

            [PreserveSig]
            int Next(uint count, out TfInputProcessorProfile profile, out uint fetched);

            [PreserveSig]
            int Reset();

            [PreserveSig]
            int Skip(uint count);
        }

        /// <summary>
        /// Only ActivateProfile, EnumProfiles and GetActiveProfile are called, but every method
        /// stays declared in order so those three land on the right vtable slots.
        /// </summary>
        [ComImport]
        [Guid("71C6E74C-0F28-11D8-A82A-00065B84435C")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITfInputProcessorProfileMgr
        {
            [PreserveSig]
            int ActivateProfile(uint profileType, ushort languageId, ref Guid clsid, ref Guid profile, IntPtr keyboardLayout, uint flags);

            [PreserveSig]
            int DeactivateProfile(uint profileType, ushort languageId, ref Guid clsid, ref Guid profile, IntPtr keyboardLayout, uint flags);

            [PreserveSig]
            int GetProfile(uint profileType, ushort languageId, ref Guid clsid, ref Guid profile, IntPtr keyboardLayout, out TfInputProcessorProfile result);

            [PreserveSig]
            int EnumProfiles(ushort languageId, out IEnumTfInputProcessorProfiles enumerator);

            [PreserveSig]
            int ReleaseInputProcessor(ref Guid clsid, uint flags);

            [PreserveSig]
            int RegisterProfile(ref Guid clsid, ushort languageId, ref Guid profile, IntPtr description, uint descriptionLength, IntPtr iconFile, uint iconFileLength, uint iconIndex, IntPtr substituteKeyboardLayout, uint preferredLayout, [MarshalAs(UnmanagedType.Bool)] bool enabledByDefault, uint flags);

            [PreserveSig]
            int UnregisterProfile(ref Guid clsid, ushort languageId, ref Guid profile, uint flags);

            [PreserveSig]
            int GetActiveProfile(ref Guid category, out TfInputProcessorProfile profile);
        }

        /// <summary>
        /// Returns an HRESULT; the callers treat any negative value, or a null object, as failure.
        /// </summary>
        [DllImport("msctf.dll", EntryPoint = "TF_CreateInputProcessorProfiles")]
        private static extern int TF_CreateInputProcessorProfiles(out ITfInputProcessorProfiles profiles);

        /// <summary>
        /// Resolves "@"-prefixed resource references into text; the callers treat only a zero
        /// result as success.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string source, StringBuilder output, int outputCount, IntPtr reserved);

        /// <summary>
        /// Merges both sources into one list: entries with the same SelectionId, compared ignoring
        /// case, keep only the first one added, and the survivors are ordered by DisplayName in the
        /// current culture ignoring case.
        /// </summary>
        public static IReadOnlyList<ImeTsfProfileInfo> GetEnabledProfiles()
        {
            List<ImeTsfProfileInfo> result = new List<ImeTsfProfileInfo>();
            if (TryEnumerateEnabledProfiles(result))
            {
                LastEnumerationSource = "WindowsTsfApi";
            }
            else
            {
                LastEnumerationSource = "RegistryFallback";
                ReadEnabledProfilesFromRegistry(result);
            }

            return result
                .GroupBy(item => item.SelectionId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Returns true as soon as the enumeration finishes, even when no profile passed the
        /// filter, so an empty TSF list does not trigger the registry fallback; false means a
        /// creation step failed or something threw.
        /// </summary>
        private static bool TryEnumerateEnabledProfiles(ICollection<ImeTsfProfileInfo> result)
        {
            ITfInputProcessorProfiles rawProfiles = null;
            IEnumTfInputProcessorProfiles enumerator = null;

            try
            {
                int rc = TF_CreateInputProcessorProfiles(out rawProfiles);
                if (rc < 0 || rawProfiles == null)
                    return false;

                ITfInputProcessorProfileMgr profileManager = rawProfiles as ITfInputProcessorProfileMgr;
                if (profileManager == null)
                    return false;

                rc = profileManager.EnumProfiles(0, out enumerator);
                if (rc < 0 || enumerator == null)
                    return false;

                while (true)
                {
                    TfInputProcessorProfile profile;
                    uint fetched;
                    // Fetches one profile per call; any non-zero result, including the end-of-list
                    // success code, or a count other than one ends the loop.
                    rc = enumerator.Next(1, out profile, out fetched);
                    if (rc != 0 || fetched != 1)
                        break;
                    // Keyboard layouts, disabled profiles and profiles with an empty TIP or
                    // profile GUID are left out.
                    if (!IsSelectableInputMethodProfile(profile.ProfileType, profile.Flags, profile.TipClsid, profile.ProfileGuid))
                        continue;

                    // Formats the ids like registry key names, braced GUIDs and the language as
                    // "0x" plus eight hex digits (language 0x0804 gives "0x00000804"), so
                    // ReadDisplayName can build its machine-registry paths.
                    string tipName = profile.TipClsid.ToString("B");
                    string languageName = "0x" + profile.LanguageId.ToString("X8");
                    string profileName = profile.ProfileGuid.ToString("B");
                    result.Add(new ImeTsfProfileInfo
                    {
                        TipClsid = profile.TipClsid,
                        ProfileGuid = profile.ProfileGuid,
                        LanguageId = profile.LanguageId,
                        DisplayName = ReadDisplayName(tipName, languageName, profileName)
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception falls back to the registry; profiles added before the throw stay
                // in result, and the SelectionId grouping in GetEnabledProfiles merges duplicates
                // of them.
                Logger.Error("通过 Windows TSF 接口读取已启用输入法失败，已回退到兼容注册表读取。", ex);
                return false;
            }
            finally
            {
                // Releases run in finally so the early returns above also free the enumerator and
                // the manager object.
                if (enumerator != null && Marshal.IsComObject(enumerator))
                    Marshal.ReleaseComObject(enumerator);
                if (rawProfiles != null && Marshal.IsComObject(rawProfiles))
                    Marshal.ReleaseComObject(rawProfiles);
            }
        }

        /// <summary>
        /// Walks HKCU TIP\{clsid}\LanguageProfile\{language}\{profile}; subkeys whose names are not
        /// GUIDs or hex language ids are skipped, and an exception is logged with the entries
        /// already added kept.
        /// </summary>
        private static void ReadEnabledProfilesFromRegistry(ICollection<ImeTsfProfileInfo> result)
        {
            try
            {
                using (RegistryKey userTipRoot = Registry.CurrentUser.OpenSubKey(UserTipPath))
                {
                    if (userTipRoot == null)
                        return;

                    foreach (string tipName in userTipRoot.GetSubKeyNames())
                    {
                        Guid tipGuid;
                        if (!Guid.TryParse(tipName, out tipGuid))
                            continue;

                        using (RegistryKey languageProfileRoot = userTipRoot.OpenSubKey(tipName + @"\LanguageProfile"))
                        {
                            if (languageProfileRoot == null)
                                continue;

                            foreach (string languageName in languageProfileRoot.GetSubKeyNames())
                            {
                                ushort languageId;
                                if (!TryParseLanguageId(languageName, out languageId))
                                    continue;

                                using (RegistryKey languageKey = languageProfileRoot.OpenSubKey(languageName))
                                {
                                    if (languageKey == null)
                                        continue;

                                    foreach (string profileName in languageKey.GetSubKeyNames())
                                    {
                                        Guid profileGuid;
                                        if (!Guid.TryParse(profileName, out profileGuid))
                                            continue;

                                        using (RegistryKey profileKey = languageKey.OpenSubKey(profileName))
                                        {
                                            // IsEnabled treats a missing key as disabled and a key
                                            // without an "Enable" value as enabled, so a profile is
                                            // dropped only when "Enable" is zero or not an integer.
                                            if (!IsEnabled(profileKey))
                                                continue;

                                            result.Add(new ImeTsfProfileInfo
                                            {
                                                TipClsid = tipGuid,
                                                ProfileGuid = profileGuid,
                                                LanguageId = languageId,
                                                DisplayName = ReadDisplayName(tipName, languageName, profileName)
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("读取 Windows TSF 输入法兼容注册表配置失败。", ex);
            }
        }

        /// <summary>
        /// Activates a TSF input processor profile for this process only; a null profile gives
        /// false, and only an HRESULT of exactly 0 counts as success.
        /// </summary>
        public static bool TryActivateForProcess(ImeTsfProfileInfo profile)
        {
            if (profile == null)
                return false;

            ITfInputProcessorProfiles rawProfiles = null;
            try
            {
                int rc = TF_CreateInputProcessorProfiles(out rawProfiles);
                if (rc < 0 || rawProfiles == null)
                    return false;

                ITfInputProcessorProfileMgr profileManager = rawProfiles as ITfInputProcessorProfileMgr;
                if (profileManager == null)
                    return false;

                // Copied into locals because ActivateProfile takes ref parameters, which
                // properties cannot supply.
                Guid tipClsid = profile.TipClsid;
                Guid profileGuid = profile.ProfileGuid;
                int hr = profileManager.ActivateProfile(ProfileTypeInputProcessor, profile.LanguageId, ref tipClsid, ref profileGuid, IntPtr.Zero, ProcessActivationFlags);
                return IsSuccessfulActivationResult(hr);
            }
            catch (Exception ex)
            {
                Logger.Error("按 CAD 进程范围激活 Windows TSF 输入法失败：" + profile.DisplayName, ex);
                return false;
            }
            finally
            {
                if (rawProfiles != null && Marshal.IsComObject(rawProfiles))
                    Marshal.ReleaseComObject(rawProfiles);
            }
        }

        /// <summary>
        /// Activates a plain keyboard layout for this process; a zero layout handle gives false
        /// without creating any COM object.
        /// </summary>
        public static bool TryActivateKeyboardLayoutForProcess(ushort languageId, IntPtr keyboardLayout)
        {
            if (keyboardLayout == IntPtr.Zero)
                return false;

            ITfInputProcessorProfiles rawProfiles = null;
            try
            {
                int rc = TF_CreateInputProcessorProfiles(out rawProfiles);
                if (rc < 0 || rawProfiles == null)
                    return false;

                ITfInputProcessorProfileMgr profileManager = rawProfiles as ITfInputProcessorProfileMgr;
                if (profileManager == null)
                    return false;

                // 键盘布局项的 CLSID 与配置文件 GUID 均为 GUID_NULL，HKL 句柄单独传入。
                Guid clsid = Guid.Empty;
                Guid profile = Guid.Empty;
                int hr = profileManager.ActivateProfile(
                    ProfileTypeKeyboardLayout,
                    languageId,
                    ref clsid,
                    ref profile,
                    keyboardLayout,
                    ProcessActivationFlags);
                return IsSuccessfulActivationResult(hr);
            }
            catch (Exception ex)
            {
                Logger.Error("按 CAD 进程范围激活 Windows 键盘布局失败。", ex);
                return false;
            }
            finally
            {
                if (rawProfiles != null && Marshal.IsComObject(rawProfiles))
                    Marshal.ReleaseComObject(rawProfiles);
            }
        }

        /// <summary>
        /// True only when the process bit is set and both wider bits are clear: 0x10000004 gives
        /// true, 0x30000000 gives false because the session bit is set.
        /// </summary>
        internal static bool HasProcessOnlyActivationFlags(uint flags)
        {
            return (flags & ActivateForProcess) != 0
                && (flags & ActivateForSession) == 0
                && (flags & ActivateForSystemAll) == 0;
        }

        /// <summary>
        /// Only S_OK counts; other success codes such as S_FALSE (1) are reported as failure.
        /// </summary>
        internal static bool IsSuccessfulActivationResult(int hresult)
        {
            return hresult == 0;
        }

        /// <summary>
        /// For example type 1 with flags 0x2 and two non-empty GUIDs passes, while type 2 or flags
        /// 0x0 fails.
        /// </summary>
        internal static bool IsSelectableInputMethodProfile(uint profileType, uint flags, Guid tipClsid, Guid profileGuid)
        {
            return profileType == ProfileTypeInputProcessor
                && (flags & ProfileFlagEnabled) != 0
                && tipClsid != Guid.Empty
                && profileGuid != Guid.Empty;
        }
        /// <summary>
        /// Produces "TSF|tip|LLLL|profile" with unbraced GUIDs for an input processor, or "KBD|"
        /// plus eight hex digits for a keyboard layout; selectionId stays empty and the result is
        /// false on any failure, and exceptions are swallowed without logging.
        /// </summary>
        public static bool TryGetActiveSelectionId(out string selectionId)
        {
            selectionId = "";
            ITfInputProcessorProfiles rawProfiles = null;
            try
            {
                int rc = TF_CreateInputProcessorProfiles(out rawProfiles);
                if (rc < 0 || rawProfiles == null)
                    return false;

                ITfInputProcessorProfileMgr profileManager = rawProfiles as ITfInputProcessorProfileMgr;
                if (profileManager == null)
                    return false;

                Guid category = TipKeyboardCategory;
                TfInputProcessorProfile profile;
                rc = profileManager.GetActiveProfile(ref category, out profile);
                if (rc != 0)
                    return false;

                // The language id uses four hex digits here, for
                // example "0804", unlike the eight-digit registry form.
                if (profile.ProfileType == ProfileTypeInputProcessor && profile.TipClsid != Guid.Empty && profile.ProfileGuid != Guid.Empty)
                {
                    selectionId = "TSF|" + profile.TipClsid.ToString("D") + "|" +
                        profile.LanguageId.ToString("X4") + "|" + profile.ProfileGuid.ToString("D");
                    return true;
                }
                if (profile.ProfileType == ProfileTypeKeyboardLayout && profile.KeyboardLayout != IntPtr.Zero)
                {
                    // Only the low 32 bits of the layout handle are formatted, so a handle of
                    // 0x08040804 gives "KBD|08040804".
                    selectionId = "KBD|" + ((uint)profile.KeyboardLayout.ToInt64()).ToString("X8");
                    return true;
                }
                return false;
            }
            catch { return false; }
            finally
            {
                if (rawProfiles != null && Marshal.IsComObject(rawProfiles))
                    Marshal.ReleaseComObject(rawProfiles);
            }
        }


        /// <summary>
        /// Convert.ToInt32 accepts a DWORD or a numeric string, so "1" counts as enabled, while a
        /// DWORD 0 returns false.
        /// </summary>
        private static bool IsEnabled(RegistryKey key)
        {
            if (key == null)
                return false;

            object value = key.GetValue("Enable");
            if (value == null)
                return true;

            try
            {
                return Convert.ToInt32(value) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// NumberStyles.HexNumber rejects a "0x" prefix, hence the strip: "0x00000804" becomes
        /// "00000804" and parses to 2052, while "0x00010000" fails because it exceeds ushort.
        /// </summary>
        private static bool TryParseLanguageId(string value, out ushort languageId)
        {
            string text = (value ?? "").Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);

            return ushort.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out languageId);
        }

        /// <summary>
        /// Tries the 64-bit and then the 32-bit view of HKLM; within a view, a description on the
        /// profile key wins over the TIP key, then the COM server path is used only if FriendlyName
        /// recognises it; with nothing usable in either view the name is "输入法 " plus the braced TIP
        /// GUID.
        /// </summary>
        private static string ReadDisplayName(string tipName, string languageName, string profileName)
        {
            RegistryView[] views = new RegistryView[]
            {
                RegistryView.Registry64,
                RegistryView.Registry32
            };

            foreach (RegistryView view in views)
            {
                // A failure in one view is swallowed so the other view can still supply the name.
                try
                {
                    string profilePath = MachineTipPath + @"\" + tipName + @"\LanguageProfile\" + languageName + @"\" + profileName;
                    string tipPath = MachineTipPath + @"\" + tipName;
                    string classPath = @"SOFTWARE\Classes\CLSID\" + tipName + @"\InprocServer32";

                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey profileKey = baseKey.OpenSubKey(profilePath))
                    using (RegistryKey tipKey = baseKey.OpenSubKey(tipPath))
                    using (RegistryKey classKey = baseKey.OpenSubKey(classPath))
                    {
                        string directName = FirstText(
                            profileKey == null ? null : profileKey.GetValue("Description"),
                            profileKey == null ? null : profileKey.GetValue("Display Description"),
                            tipKey == null ? null : tipKey.GetValue("Description"),
                            tipKey == null ? null : tipKey.GetValue("Display Description"));

                        // A description may be an "@" resource reference, so it is resolved before
                        // being mapped to a known name.
                        if (directName.Length > 0)
                            return FriendlyName(ResolveIndirectString(directName));

                        string fileName = FirstText(
                            classKey == null ? null : classKey.GetValue(null),
                            classKey == null ? null : classKey.GetValue("Assembly"));
                        string friendly = FriendlyName(fileName);
                        // An unrecognised server path is not a display name, so it falls through
                        // to the next view or the generic fallback.
                        if (fileName.Length > 0 && !friendly.Equals(fileName, StringComparison.Ordinal))
                            return friendly;
                    }
                }
                catch
                {
                }
            }

            return "输入法 " + tipName;
        }

        /// <summary>
        /// Returns the first value that is non-blank after trimming, or "" when none is; non-string
        /// values such as DWORDs are turned into text first.
        /// </summary>
        private static string FirstText(params object[] values)
        {
            return values
                .Select(value => ((value == null ? "" : value.ToString()) ?? "").Trim())
                .FirstOrDefault(value => value.Length > 0) ?? "";
        }

        /// <summary>
        /// Plain text is returned unchanged; a failed lookup or an exception returns the original
        /// "@" string rather than an empty one.
        /// </summary>
        private static string ResolveIndirectString(string value)
        {
            if (!value.StartsWith("@", StringComparison.Ordinal))
                return value;

            try
            {
                // The buffer holds 512 characters, and its capacity is passed as the output size.
                StringBuilder output = new StringBuilder(512);
                int rc = SHLoadIndirectString(value, output, output.Capacity, IntPtr.Zero);
                return rc == 0 ? output.ToString().Trim() : value;
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Checks run in this order, so a value containing both "WeType" and "Sogou" maps to
        /// "微信输入法"; an unrecognised value is returned unchanged, which ReadDisplayName uses to
        /// detect a match. The callers shown always pass non-null text.
        /// </summary>
        internal static string FriendlyName(string value)
        {
            if (value.IndexOf("WeType", StringComparison.OrdinalIgnoreCase) >= 0)
                return "微信输入法";
            if (value.IndexOf("Sogou", StringComparison.OrdinalIgnoreCase) >= 0 || value.Contains("搜狗"))
                return "搜狗输入法";
            if (value.IndexOf("Microsoft Pinyin", StringComparison.OrdinalIgnoreCase) >= 0 || value.Contains("微软拼音"))
                return "微软拼音";
            return value;
        }
    }
}
