// Stand-in for AutoCAD: Application, documents and their events, with only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>
    /// Core.Application holds a case-insensitive table of system variables that its static
    /// constructor fills from fixed values, after first building any out-of-date CUIX files in the
    /// Support folder. The public Application forwards to Core. Its events, and those of documents,
    /// fire only when the host calls the internal Raise methods.
    /// </summary>
    public static class Application
    {
        // System variables live here; the Support folder sits beside AcMgd.dll (its original place
        // even when a test runner shadow-copies it).
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal static readonly string RootFolder = Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath);
        internal static readonly string SupportFolder = Path.Combine(RootFolder, "Support");

        static Application()
        {
            Customization.CustomizationSection.BuildCuixFromSources(SupportFolder);
            object[] values =
            {
                "MENUNAME", Path.Combine(SupportFolder, "acad"), "ACADPREFIX", SupportFolder + ";" + RootFolder,
                "ROAMABLEROOTPREFIX", RootFolder + Path.DirectorySeparatorChar, "CMDNAMES", "", "CMDACTIVE", (short)0,
                "FILEDIA", (short)1, "CMDDIA", (short)1, "CMDECHO", (short)1, "NOMUTT", (short)0, "ORTHOMODE", (short)0,
                "OSMODE", (short)4133, "SNAPMODE", (short)0, "POLARMODE", (short)0, "AUTOSNAP", (short)63, "DYNMODE", (short)3,
                "PICKFIRST", (short)1, "PICKADD", (short)2, "ACADVER", "24.3s (LMS Tech)", "PRODUCT", "AutoCAD"
            };
            for (int i = 0; i < values.Length; i += 2) Variables[(string)values[i]] = values[i + 1];
        }

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Windows.Window MainWindow { get; } = new Windows.Window(() => MainForm);
        /// <summary>Stand-in hook: the host's main form, which MainWindow wraps.</summary>
        internal static Form MainForm { get; set; }

        /// <summary>
        /// Raised only when the host calls RaiseIdle, unlike AutoCAD, which raises Idle by itself
        /// whenever it goes idle.
        /// </summary>
        public static event EventHandler Idle;
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        /// <summary>Unknown names throw, as AutoCAD does.</summary>
        public static object GetSystemVariable(string name)
        {
            lock (Variables)
                return Variables.TryGetValue(name ?? "", out object value) ? value : throw new ArgumentException("eInvalidInput: " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            lock (Variables)
            {
                if (!Variables.ContainsKey(name ?? "")) throw new ArgumentException("eInvalidInput: " + name);
                Variables[name] = value;
            }
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant()));
        }

        /// <summary>An alert is printed on the host's command line.</summary>
        public static void ShowAlertDialog(string message) => CommandLine.Print("\n[AutoCAD 警告] " + message);

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Stand-in: standard output is the command-line window; each write is flushed.</summary>
    internal static class CommandLine
    {
        internal static void Print(string text)
        {
            lock (Console.Out) { Console.Out.Write((text ?? "").Replace("\r", "") + (text != null && text.EndsWith("\n") ? "" : "\n")); Console.Out.Flush(); }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        /// <summary>The COM automation object (menu groups and the menu bar).</summary>
        public static object AcadApplication => Interop.AcadApplication.Instance;
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog(Core.Application.MainForm);
        public static void ShowModelessDialog(Form formToShow) => formToShow.Show(Core.Application.MainForm);
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; } = new Document();
        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;

        /// <summary>Stand-in: closes the active drawing (host shutdown).</summary>
        internal void CloseActive()
        {
            if (MdiActiveDocument == null) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            MdiActiveDocument = null;
        }
    }

    public sealed class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor();
        }

        public Database Database { get; }
        public Editor Editor { get; }

        public event EventHandler<CommandEventArgs> CommandWillStart;
        public event EventHandler<CommandEventArgs> CommandEnded;
        public event EventHandler<CommandEventArgs> CommandCancelled;
        public event EventHandler<CommandEventArgs> CommandFailed;
        public event EventHandler<LispWillStartEventArgs> LispWillStart;
        public event EventHandler LispEnded;
        public event EventHandler LispCancelled;

        /// <summary>Stand-in hook: the host's command line takes the strings sent here.</summary>
        public static event Action<Document, string> StringSent;

        /// <summary>Hands the string to the command line, which runs it after the current command.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand arguments are ignored, unlike
            // AutoCAD, which queues and runs the string itself. Here the string only reaches
            // StringSent handlers, so nothing runs if none is attached.
            StringSent?.Invoke(this, command);
        }

        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseLispWillStart(string firstLine) => LispWillStart?.Invoke(this, new LispWillStartEventArgs(firstLine));
        internal void RaiseLispEnded() => LispEnded?.Invoke(this, EventArgs.Empty);
    }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public sealed class LispWillStartEventArgs : EventArgs
    {
        internal LispWillStartEventArgs(string firstLine) { FirstLine = firstLine; }
        public string FirstLine { get; }
    }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }
}
