// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): a drawing's database with
// its named objects dictionary, kept in memory. Only what the add-in uses.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public enum DxfCode
    {
        Start = 0,
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = typeCode;
            Value = value;
        }

        public int TypeCode { get; }

        public object Value { get; }
    }

    public class ResultBuffer : List<TypedValue>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Points at an object of the database, which keeps it for as long as the drawing is open.
    /// </summary>
    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }
    }

    public class DBObject : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public class DBDictionary : DBObject
    {
        readonly Dictionary<string, DBObject> entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string name)
        {
            return entries.ContainsKey(name);
        }

        public ObjectId SetAt(string name, DBObject value)
        {
            entries[name] = value;
            return new ObjectId(value);
        }

        public ObjectId GetAt(string name)
        {
            return new ObjectId(entries[name]);
        }
    }

    public class Database
    {
        readonly DBDictionary namedObjects = new DBDictionary();

        public ObjectId NamedObjectsDictionaryId => new ObjectId(namedObjects);

        public TransactionManager TransactionManager { get; } = new TransactionManager();
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    /// <summary>
    /// Changes go straight into the database's objects.
    /// </summary>
    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Target;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }
}
