// Stand-in for AutoCAD: the editor's command-line messages and the implied (pickfirst) selection.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// The implied selection is whatever the host last set; SelectImplied drops null ids and
    /// returns Error when none are left.
    /// </summary>
    public enum PromptStatus { Error = -5001, OK = 5100 }

    public sealed class Editor
    {
        private ObjectId[] _implied = new ObjectId[0];

        /// <summary>Writes to the command line (standard output).</summary>
        public void WriteMessage(string message) => ApplicationServices.Core.CommandLine.Print(message);

        public PromptSelectionResult SelectImplied()
        {
            var live = _implied.Where(id => !id.IsNull && !id.IsErased).ToArray();
            return live.Length == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) { _implied = selectedObjects ?? new ObjectId[0]; }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }
}
