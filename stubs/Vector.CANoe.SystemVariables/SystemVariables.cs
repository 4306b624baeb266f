// Stand-in for the host's system-variable model (Vector.CANoe.SystemVariables): the interfaces that the
// generator reads, and one element class that carries every element interface, so that a cast chosen by
// DataType always holds.
using System.Collections.Generic;

namespace Vector.CANoe.SystemVariables
{
  public enum SVDataType
  {
    svLongType, svDoubleType, svStringType, svIntArrayType, svDoubleArrayType, svLongLongType, svDataType,
    svGenericArrayType, svStructType
  }

  public class ValueTableEntry
  {
    public string Description { get; set; }
    public long LowerBound { get; set; }
  }

  public interface IValueTable
  {
    IEnumerable<ValueTableEntry> GetEntries();
  }

  public interface IElement
  {
    string Name { get; }
    SVDataType DataType { get; }
    bool IsSigned { get; }
    int BitCount { get; }
  }

  public interface ISystemVariable : IElement
  {
    bool ReadOnly { get; }
    int ClientHandle { get; }
  }

  public interface IStructMember : IElement
  {
    bool IsHidden { get; }
  }

  public interface IStructElement : IElement
  {
    /// <summary>Path of the struct definition, as in "A::B::S".</summary>
    string StructDefinition { get; }
  }

  public interface IGenericArrayElement : IElement
  {
    int MinArrayLength { get; }
    int MaxArrayLength { get; }
    IElement ArrayElementPrototype { get; }
  }

  public interface ILongElement : IElement { IValueTable ValueTable { get; } }
  public interface ILongLongElement : IElement { IValueTable ValueTable { get; } }
  public interface ILongArrayElement : IElement { IValueTable ValueTable { get; } }

  public interface IStruct
  {
    string Name { get; }
    IEnumerable<IStructMember> Members { get; }
  }

  public interface INamespace
  {
    /// <summary>Never null; the root and unnamed namespaces have an empty name.</summary>
    string Name { get; }
    IEnumerable<INamespace> Subnamespaces { get; }
    IEnumerable<ISystemVariable> Variables { get; }
    IEnumerable<IStruct> Structs { get; }
  }

  internal class ValueTable : IValueTable
  {
    internal readonly List<ValueTableEntry> Entries = new List<ValueTableEntry>();
    public IEnumerable<ValueTableEntry> GetEntries() { return Entries; }
  }

  internal class Element : ISystemVariable, IStructMember, IStructElement, IGenericArrayElement,
    ILongElement, ILongLongElement, ILongArrayElement
  {
    public string Name { get; set; }
    public SVDataType DataType { get; set; }
    public bool IsSigned { get; set; }
    public int BitCount { get; set; }
    public bool ReadOnly { get; set; }
    public int ClientHandle { get; set; }
    public bool IsHidden { get; set; }
    public string StructDefinition { get; set; }
    public int MinArrayLength { get; set; }
    public int MaxArrayLength { get; set; }
    public IElement ArrayElementPrototype { get; set; }
    public IValueTable ValueTable { get; set; }
  }

  internal class Struct : IStruct
  {
    internal readonly List<IStructMember> MemberList = new List<IStructMember>();
    public string Name { get; set; }
    public IEnumerable<IStructMember> Members { get { return MemberList; } }
  }

  internal class Namespace : INamespace
  {
    internal readonly List<Namespace> SubnamespaceList = new List<Namespace>();
    internal readonly List<ISystemVariable> VariableList = new List<ISystemVariable>();
    internal readonly List<IStruct> StructList = new List<IStruct>();
    public string Name { get; set; }
    public IEnumerable<INamespace> Subnamespaces { get { return SubnamespaceList; } }
    public IEnumerable<ISystemVariable> Variables { get { return VariableList; } }
    public IEnumerable<IStruct> Structs { get { return StructList; } }
  }
}
