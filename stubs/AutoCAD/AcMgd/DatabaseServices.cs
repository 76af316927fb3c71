// Stand-in for AutoCAD: a drawing database holding a few text objects, with transactions and the
// object-opened event, and the host's file search.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A single database hands out objects through transactions, and opening an object ForWrite
    /// raises ObjectOpenedForModify. FindFile searches only a rooted path and the ACADPREFIX
    /// folders.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public enum FindFileHint { Default = 0 }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public bool IsNull => Target == null;
        public bool IsErased => Target != null && Target.IsErased;
        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Target?.GetHashCode() ?? 0;
    }

    public class DBObject
    {
        public ObjectId ObjectId { get; internal set; }
        /// <summary>
        /// Has no setter, so IsErased is always false in this stub, and ObjectId.IsErased is always
        /// false as well, unlike AutoCAD objects, which can be erased.
        /// </summary>
        public bool IsErased { get; }
    }

    public class DBText : DBObject
    {
        public string TextString { get; set; } = "";
    }

    public class MText : DBObject
    {
        /// <summary>The raw contents with their formatting codes.</summary>
        public string Contents { get; set; } = "";

        /// <summary>The visible text: \P becomes a line break and other codes and braces are dropped.</summary>
        public string Text => Regex.Replace(Regex.Replace(Contents ?? "", @"\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;|[{}]", "");
    }

    public class BlockReference : DBObject
    {
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();
    }

    /// <summary>The stand-in's block references carry no attributes.</summary>
    public sealed class AttributeCollection : IEnumerable
    {
        public IEnumerator GetEnumerator() => new ObjectId[0].GetEnumerator();
    }

    public sealed class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
        public DBObject DBObject { get; }
    }

    public sealed class Database
    {
        public Database() { TransactionManager = new TransactionManager(this); }
        public TransactionManager TransactionManager { get; }
        public event EventHandler<ObjectEventArgs> ObjectOpenedForModify;

        /// <summary>Stand-in hook: adds an object to the drawing (the host's TEXT and MTEXT).</summary>
        internal ObjectId Add(DBObject value)
        {
            value.ObjectId = new ObjectId(value);
            return value.ObjectId;
        }

        internal DBObject Open(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            if (mode == OpenMode.ForWrite) ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(id.Target));
            return id.Target;
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database _database;
        internal TransactionManager(Database database) { _database = database; }
        public Transaction StartTransaction() => new Transaction(_database);
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Database _database;
        internal Transaction(Database database) { _database = database; }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            return _database.Open(id, mode);
        }
        /// <summary>
        /// Dispose does nothing and there is no Commit, unlike AutoCAD, where disposing an
        /// uncommitted transaction aborts it and undoes its changes.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new StandInHostServices();
        public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;

        /// <summary>Searches each ACADPREFIX support path; throws when the file is not found.</summary>
        public abstract string FindFile(string fileName, Database database, FindFileHint hint);

        private sealed class StandInHostServices : HostApplicationServices
        {
            public override string FindFile(string fileName, Database database, FindFileHint hint)
            {
                if (Path.IsPathRooted(fileName) && File.Exists(fileName)) return fileName;
                string prefix = Convert.ToString(ApplicationServices.Core.Application.GetSystemVariable("ACADPREFIX"));
                string found = prefix.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(folder => Path.Combine(folder.Trim(), fileName))
                    .FirstOrDefault(File.Exists);
                return found ?? throw new FileNotFoundException("eFileNotFound", fileName);
            }
        }
    }
}
