/*
 * Declares the plugin's lifecycle and user-facing operations: startup and shutdown, wheel and
 * settings dialogs, IME switching, command and menu repair, and a self-test.
 */
namespace CalriVik.AutoCADPlugin;

internal interface ICadPluginApplication
{
    void Initialize();
    void Terminate();
    void ShowWheel();
    void ShowSettings();
    void ShowImeSettings();
    void ToggleImeSwitch();
    void RefreshCommands();
    void RestoreLocalCommands();
    void RepairMenu();
    void ScheduleStartupMenuRepair();
    void RunSelfTest();
}
