// Stand-in for the host's runtime (Vector.CANoe.Runtime): only the types and members that generated type
// libraries name, so that they compile and load. Values live in the objects themselves; no measurement
// or parameter server stands behind them, so parameters read as their type's default.
using System.Collections.ObjectModel;

namespace Vector.CANoe.Runtime
{
  public interface ITypedRuntimeValue<T>
  {
    T TypedValue { get; }
  }

  public interface IDynamicArray
  {
    int CurrentArrayLength { get; set; }
  }

  /// <summary>The value of a system variable, an environment variable or a struct member.</summary>
  public abstract class RuntimeValue
  {
    private object mValue;
    private int mArrayLength;

    protected RuntimeValue(string id, string name)
    {
      Id = id;
    }

    public string Id { get; }

    protected abstract void DoInvalidateInstance();

    protected RuntimeValue SignalInterface { get { return this; } }
    public int GetValueArrayLength() { return mArrayLength; }
    public void SetValueArrayLength(int length) { mArrayLength = length; }

    private T Get<T>() { return mValue is T value ? value : default(T); }
    protected int GetValueInt32() { return Get<int>(); }
    protected void SetValueInt32(int value) { mValue = value; }
    protected uint GetValueUInt32() { return Get<uint>(); }
    protected void SetValueUInt32(uint value) { mValue = value; }
    protected long GetValueInt64() { return Get<long>(); }
    protected void SetValueInt64(long value) { mValue = value; }
    protected ulong GetValueUInt64() { return Get<ulong>(); }
    protected void SetValueUInt64(ulong value) { mValue = value; }
    protected double GetValueDouble() { return Get<double>(); }
    protected void SetValueDouble(double value) { mValue = value; }
    protected string GetValueString() { return Get<string>(); }
    protected void SetValueString(string value) { mValue = value; }
    protected int[] GetValueInt32Array() { return Get<int[]>(); }
    protected void SetValueInt32Array(int[] value) { mValue = value; }
    protected double[] GetValueDoubleArray() { return Get<double[]>(); }
    protected void SetValueDoubleArray(double[] value) { mValue = value; }
    protected byte[] GetValueByteArray() { return Get<byte[]>(); }
    protected void SetValueByteArray(byte[] value) { mValue = value; }
  }

  public abstract class SystemVariableBase : RuntimeValue
  {
    protected SystemVariableBase(string id, string name) : base(id, name) { }

    protected void DoBeginStructUpdate() { }
    protected void DoEndStructUpdate() { }
  }

  public abstract class EnvironmentVariable : RuntimeValue
  {
    protected EnvironmentVariable(string id, string name) : base(id, name) { }
  }

  public enum VariableType
  {
    Integer, Float, String, ByteArray, ParamSignal, ParamEnvvarInt, ParamEnvvarFloat, ParamEnvvarString,
    ParamEnvvarData, ParamSysvarInt, ParamSysvarLongLong, ParamSysvarFloat, ParamSysvarString, ParamSysvarData,
    ParamSysvarIntArray, ParamSysvarFloatArray
  }

  public class DynamicSignal { }
  public class DynamicEnvironmentVariable { }
  public class DynamicSystemVariable { }

  /// <summary>Access to a control variable or parameter; selector and list index pick one value.</summary>
  public abstract class ParameterBase
  {
    protected ParameterBase(string id, VariableType type, int listIndex, string selector)
    {
      Id = id;
      Index = listIndex;
      Selector = selector;
    }

    public string Id { get; }
    public int Index { get; }
    public string Selector { get; protected set; }

    /// <summary>
    /// This getter and the others below it ignore the selector and index, and they return their
    /// type's default however the arguments are set.
    /// </summary>
    protected int GetValueInt32(string selector = null, int index = -1) { return default(int); }
    protected long GetValueInt64(string selector = null, int index = -1) { return default(long); }
    protected uint GetValueUInt32(string selector = null, int index = -1) { return default(uint); }
    protected ulong GetValueUInt64(string selector = null, int index = -1) { return default(ulong); }
    protected double GetValueDouble(string selector = null, int index = -1) { return default(double); }
    protected string GetValueString(string selector = null, int index = -1) { return default(string); }
    protected byte[] GetValueTypedByteArray(string selector = null, int index = -1) { return default(byte[]); }
    protected DynamicSignal GetValueDynamicSignal(string selector = null, int index = -1) { return default(DynamicSignal); }
    protected DynamicEnvironmentVariable GetValueDynamicEnvironmentVariable(string selector = null, int index = -1) { return default(DynamicEnvironmentVariable); }
    protected DynamicSystemVariable GetValueDynamicSystemVariable(string selector = null, int index = -1) { return default(DynamicSystemVariable); }
  }

  public abstract class ControlVariableBase : ParameterBase
  {
    protected ControlVariableBase(string id, VariableType type) : base(id, type, -1, null) { }
  }

  public abstract class ParameterScalarBase : ParameterBase
  {
    protected ParameterScalarBase(string id, VariableType type, string selector = null) : base(id, type, -1, selector) { }
  }

  public abstract class ParameterScalarListBase : ParameterBase
  {
    protected ParameterScalarListBase(string id, VariableType type, int listIndex = -1, string selector = null)
      : base(id, type, listIndex, selector) { }

    private static ReadOnlyCollection<T> Empty<T>() { return new ReadOnlyCollection<T>(new T[0]); }
    /// <summary>
    /// These list getters ignore the selector and always return a new empty collection.
    /// </summary>
    protected ReadOnlyCollection<int> GetScalarValueListInt32(string selector) { return Empty<int>(); }
    protected ReadOnlyCollection<long> GetScalarValueListInt64(string selector) { return Empty<long>(); }
    protected ReadOnlyCollection<uint> GetScalarValueListUInt32(string selector) { return Empty<uint>(); }
    protected ReadOnlyCollection<ulong> GetScalarValueListUInt64(string selector) { return Empty<ulong>(); }
    protected ReadOnlyCollection<double> GetScalarValueListDouble(string selector) { return Empty<double>(); }
    protected ReadOnlyCollection<string> GetScalarValueListString(string selector) { return Empty<string>(); }
    protected ReadOnlyCollection<byte[]> GetScalarValueListTypedByteArray(string selector) { return Empty<byte[]>(); }
    protected ReadOnlyCollection<DynamicSignal> GetScalarValueListDynamicSignal(string selector) { return Empty<DynamicSignal>(); }
    protected ReadOnlyCollection<DynamicEnvironmentVariable> GetScalarValueListDynamicEnvironmentVariable(string selector) { return Empty<DynamicEnvironmentVariable>(); }
    protected ReadOnlyCollection<DynamicSystemVariable> GetScalarValueListDynamicSystemVariable(string selector) { return Empty<DynamicSystemVariable>(); }
  }

  public abstract class ParameterStructBase : ParameterBase
  {
    protected ParameterStructBase(string id, string selector = null) : base(id, VariableType.Integer, -1, selector) { }
  }

  public abstract class ParameterStructListBase : ParameterBase
  {
    protected ParameterStructListBase(string id, int listIndex = -1, string selector = null)
      : base(id, VariableType.Integer, listIndex, selector) { }

    /// <summary>Number of structs in the list; none without a parameter server.</summary>
    protected static int GetCount(string id, string selector) { return 0; }
  }
}

namespace Vector.CANoe.Runtime.SVStructsInternal
{
  public abstract class IntMember : RuntimeValue { protected IntMember(string id, string name) : base(id, name) { } }
  public abstract class UIntMember : RuntimeValue { protected UIntMember(string id, string name) : base(id, name) { } }
  public abstract class LongLongMember : RuntimeValue { protected LongLongMember(string id, string name) : base(id, name) { } }
  public abstract class ULongLongMember : RuntimeValue { protected ULongLongMember(string id, string name) : base(id, name) { } }
  public abstract class DoubleMember : RuntimeValue { protected DoubleMember(string id, string name) : base(id, name) { } }
  public abstract class StringMember : RuntimeValue { protected StringMember(string id, string name) : base(id, name) { } }
  public abstract class DataMember : RuntimeValue { protected DataMember(string id, string name) : base(id, name) { } }
  public abstract class IntArrayMember : RuntimeValue { protected IntArrayMember(string id, string name) : base(id, name) { } }
  public abstract class UIntArrayMember : RuntimeValue { protected UIntArrayMember(string id, string name) : base(id, name) { } }
  public abstract class DoubleArrayMember : RuntimeValue { protected DoubleArrayMember(string id, string name) : base(id, name) { } }
  public abstract class StructOrArrayMember : RuntimeValue { protected StructOrArrayMember(string id, string name) : base(id, name) { } }
}
