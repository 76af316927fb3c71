using System;

namespace CalriVik.AutoCADPlugin
{
    // One installed input method: a keyboard layout or a TSF profile.
    internal sealed class ImeLanguageChoice
    {
        public string LayoutId { get; set; } = "";
        // The TSF profile's SelectionId, or "KBD|" and the layout for a keyboard layout.
        public string ProfileId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsChinese { get; set; }
        public bool IsEnglish { get; set; }
        public bool IsInputMethod { get; set; }
        public ImeTsfProfileInfo TsfProfile { get; set; }

        // The identity compared with the stored profile and with the active Windows profile.
        public string SelectionId
        {
            get { return string.IsNullOrWhiteSpace(ProfileId) ? "KBD|" + (LayoutId ?? "") : ProfileId.Trim(); }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    // What ResolveLanguageFromChoices picked. A null Choice leaves Windows' current input method.
    internal sealed class ImeLanguageResolution
    {
        public ImeLanguageChoice Choice { get; set; }
        public bool UsedFallback { get; set; }
        public string FallbackReason { get; set; } = "";
    }

    internal sealed class ImeTsfProfileInfo
    {
        public Guid TipClsid { get; set; }
        public Guid ProfileGuid { get; set; }
        public ushort LanguageId { get; set; }
        public string DisplayName { get; set; } = "";

        // Same form as ImeTsfProfileCatalog.TryGetActiveSelectionId gives for the active profile.
        public string SelectionId
        {
            get { return "TSF|" + TipClsid.ToString("D") + "|" + LanguageId.ToString("X4") + "|" + ProfileGuid.ToString("D"); }
        }
    }

    // The result of one ImeNativeBridge.TrySwitch.
    internal sealed class ImeSwitchOutcome
    {
        public bool Success { get; set; }
        public string RequestedSelectionId { get; set; } = "";
        public string SelectionId { get; set; } = "";
        public bool UsedFallback { get; set; }
        public string FallbackReason { get; set; } = "";
        public bool ProfileActivationAttempted { get; set; }
        public bool ProfileActivatedForProcess { get; set; }
        public string ModeBackend { get; set; } = "";
        public string ModeFailureStage { get; set; } = "";
        public bool ModeDetected { get; set; }
        public bool AlreadyCorrect { get; set; }
        public bool ModeChanged { get; set; }
        public bool RaceBlocked { get; set; }
        public IntPtr Target { get; set; }
    }
}
