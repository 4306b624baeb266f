// Stand-in for the parameter server module (Vector.ParameterServer): a scope manager whose private scopes
// open parameter databases (.vparam XML) and control-variable databases (XML) and list what they hold.
// The formats are laid out in the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Vector.ParameterServer
{
  public enum OpenDBResult { kOpenDBDone, kOpenDBError }

  public enum SelectorDataType
  {
    SelectorInteger, SelectorString, SelectorTypeUnspecified, SelectorTypeDependencyUnresolved, SelectorTypeInvalid
  }

  public enum CtrlVarValueType { kValueTypeInteger, kValueTypeFloat, kValueTypeString }

  public enum ParameterValueType
  {
    kParameterValueTypeInteger, kParameterValueTypeFloat, kParameterValueTypeString, kParameterValueTypeData,
    kParameterValueTypeSignal, kParameterValueTypeEnvVarInt, kParameterValueTypeEnvVarFloat,
    kParameterValueTypeEnvVarString, kParameterValueTypeEnvVarData, kParameterValueTypeSysVarInt,
    kParameterValueTypeSysVarLongLong, kParameterValueTypeSysVarFloat, kParameterValueTypeSysVarString,
    kParameterValueTypeSysVarData, kParameterValueTypeSysVarIntArray, kParameterValueTypeSysVarFloatArray
  }

  public enum TechnicalParameterValueType
  {
    kTechnicalValueTypeInt32, kTechnicalValueTypeInt64, kTechnicalValueTypeUInt32, kTechnicalValueTypeUInt64,
    kTechnicalValueTypeInt64Ex, kTechnicalValueTypeUnknown
  }

  public class ParameterValueTableEntry
  {
    public string Text { get; set; }
    public long Value { get; set; }
  }

  public interface IValueTable
  {
    IList<ParameterValueTableEntry> ValueTableEntries { get; }
  }

  public interface ISelector
  {
    SelectorDataType SelectorType { get; }
    int IntegerValue { get; }
    string ValueAsString { get; }
  }

  public interface ISelectorSet : IReadOnlyCollection<ISelector> { }

  public interface IParameterObject
  {
    string Name { get; }
    string Namespace { get; }
    string FullyQualifiedName { get; }
  }

  public interface IControlVariable : IParameterObject
  {
    CtrlVarValueType ValueType { get; }
    IValueTable ValueTable { get; }
  }

  public interface IScalarParameter : IParameterObject
  {
    ParameterValueType ValueType { get; }
    TechnicalParameterValueType TechnicalValueType { get; }
    ISelectorSet Selectors { get; }
    IValueTable ValueTable { get; }
    bool IsDependentOnControlVariable { get; }
    bool HasFixedDefaultSelector { get; }
  }

  public interface IParameter : IScalarParameter { }
  public interface IParameterList : IScalarParameter { }
  public interface IParameterStruct : IParameterObject { IList<IParameter> Parameters { get; } }
  public interface IParameterStructList : IParameterObject { IList<IParameterList> ParameterLists { get; } }

  public interface IParameterSet<T> : IEnumerable<T> { uint Count { get; } }
  public interface IControlVariableSet : IParameterSet<IControlVariable> { }
  public interface IParameterSet : IParameterSet<IParameter> { }
  public interface IParameterListSet : IParameterSet<IParameterList> { }
  public interface IParameterStructSet : IParameterSet<IParameterStruct> { }
  public interface IParameterStructListSet : IParameterSet<IParameterStructList> { }

  public interface IDatabase
  {
    /// <summary>Why the database could not be opened; errorNumber 1 is the first error.</summary>
    string GetFormattedErrorString(int errorNumber);
  }

  public interface IParameterDB : IDatabase { }
  public interface ICtrlVarDB : IDatabase { }

  /// <summary>The open databases of a scope; an index past the end gives null.</summary>
  public class DatabaseList<T> where T : class
  {
    private readonly IList<T> mDatabases;
    internal DatabaseList(IList<T> databases) { mDatabases = databases; }
    public T this[int index] { get { return index >= 0 && index < mDatabases.Count ? mDatabases[index] : null; } }
  }

  public interface IParameterScope
  {
    OpenDBResult OpenParameterDB(string file, ref IParameterDB database);
    OpenDBResult OpenCtrlVarDB(string file, ref ICtrlVarDB database);
    void CloseParameterDB(IParameterDB database);
    void CloseCtrlVarDB(ICtrlVarDB database);
    DatabaseList<IParameterDB> ParameterDBs { get; }
    DatabaseList<ICtrlVarDB> CtrlVarDBs { get; }
    IControlVariableSet ControlVariables { get; }
    IParameterSet Parameters { get; }
    IParameterListSet ParameterLists { get; }
    IParameterStructSet ParameterStructs { get; }
    IParameterStructListSet ParameterStructLists { get; }
  }

  public interface IParameterScopeManager
  {
    long Configuration { get; }
    void SetConfiguration(long configuration);
    IParameterScope CreatePrivateParameterScope();
    void DeleteParameterScope(IParameterScope scope);
    void GetVersionInfo(ref uint major, ref uint minor, ref uint build, ref string versionInfo);
  }

  public static class ParameterServerModule
  {
    public static IParameterScopeManager CreateParameterScopeManager(bool shared)
    {
      return new ParameterScopeManager();
    }
  }

  internal class ParameterScopeManager : IParameterScopeManager
  {
    public long Configuration { get; private set; }
    public void SetConfiguration(long configuration) { Configuration = configuration; }
    public IParameterScope CreatePrivateParameterScope() { return new ParameterScope(); }
    public void DeleteParameterScope(IParameterScope scope) { ((ParameterScope)scope).Delete(); }

    public void GetVersionInfo(ref uint major, ref uint minor, ref uint build, ref string versionInfo)
    {
      Version version = typeof(ParameterScopeManager).Assembly.GetName().Version;
      major = (uint)version.Major;
      minor = (uint)version.Minor;
      build = (uint)version.Build;
      versionInfo = "parameter server stand-in " + version;
    }
  }

  internal class ParameterSet<T> : IParameterSet<T>
  {
    private readonly List<T> mItems;
    internal ParameterSet(IEnumerable<T> items) { mItems = items.ToList(); }
    public uint Count { get { return (uint)mItems.Count; } }
    public IEnumerator<T> GetEnumerator() { return mItems.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }

  internal class ControlVariableSet : ParameterSet<IControlVariable>, IControlVariableSet { internal ControlVariableSet(IEnumerable<IControlVariable> items) : base(items) { } }
  internal class ParameterItemSet : ParameterSet<IParameter>, IParameterSet { internal ParameterItemSet(IEnumerable<IParameter> items) : base(items) { } }
  internal class ParameterListSet : ParameterSet<IParameterList>, IParameterListSet { internal ParameterListSet(IEnumerable<IParameterList> items) : base(items) { } }
  internal class ParameterStructSet : ParameterSet<IParameterStruct>, IParameterStructSet { internal ParameterStructSet(IEnumerable<IParameterStruct> items) : base(items) { } }
  internal class ParameterStructListSet : ParameterSet<IParameterStructList>, IParameterStructListSet { internal ParameterStructListSet(IEnumerable<IParameterStructList> items) : base(items) { } }

  internal class ParameterScope : IParameterScope
  {
    private readonly List<IParameterDB> mParameterDBs = new List<IParameterDB>();
    private readonly List<ICtrlVarDB> mCtrlVarDBs = new List<ICtrlVarDB>();
    private bool mDeleted;

    public OpenDBResult OpenParameterDB(string file, ref IParameterDB database)
    {
      return Open(new ParameterDB(file), mParameterDBs, ref database);
    }

    public OpenDBResult OpenCtrlVarDB(string file, ref ICtrlVarDB database)
    {
      return Open(new CtrlVarDB(file), mCtrlVarDBs, ref database);
    }

    private OpenDBResult Open<T>(Database opened, List<T> databases, ref T database) where T : class
    {
      // A deleted scope opens nothing.
      database = mDeleted ? null : (T)(object)opened;
      if (database == null || opened.Error != null)
        return OpenDBResult.kOpenDBError;
      databases.Add(database);
      return OpenDBResult.kOpenDBDone;
    }

    public void CloseParameterDB(IParameterDB database) { mParameterDBs.Remove(database); }
    public void CloseCtrlVarDB(ICtrlVarDB database) { mCtrlVarDBs.Remove(database); }
    public DatabaseList<IParameterDB> ParameterDBs { get { return new DatabaseList<IParameterDB>(mParameterDBs); } }
    public DatabaseList<ICtrlVarDB> CtrlVarDBs { get { return new DatabaseList<ICtrlVarDB>(mCtrlVarDBs); } }

    private IEnumerable<ParameterDB> ParamDbs { get { return mParameterDBs.Cast<ParameterDB>(); } }
    public IControlVariableSet ControlVariables { get { return new ControlVariableSet(mCtrlVarDBs.Cast<CtrlVarDB>().SelectMany(db => db.ControlVariables)); } }
    public IParameterSet Parameters { get { return new ParameterItemSet(ParamDbs.SelectMany(db => db.Parameters)); } }
    public IParameterListSet ParameterLists { get { return new ParameterListSet(ParamDbs.SelectMany(db => db.ParameterLists)); } }
    public IParameterStructSet ParameterStructs { get { return new ParameterStructSet(ParamDbs.SelectMany(db => db.ParameterStructs)); } }
    public IParameterStructListSet ParameterStructLists { get { return new ParameterStructListSet(ParamDbs.SelectMany(db => db.ParameterStructLists)); } }

    internal void Delete()
    {
      mParameterDBs.Clear();
      mCtrlVarDBs.Clear();
      mDeleted = true;
    }
  }
}
