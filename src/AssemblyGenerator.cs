/*
 * Emits C# source text through the inherited assemblyWriter for typed wrapper classes around
 * system variables, environment variables and parameters. GenerateSV may open a namespace block
 * and picks a .NET value type from the variable's data type. It then writes a sealed class with
 * constructor, change delegate, singleton and Value property, plus value-table constants and, for
 * structs and generic arrays, nested member types. Nested types are built recursively:
 * DoCreateMemberType writes one class per struct member or array dimension and calls
 * CreateMemberMembers or CreateMemberArray, which call DoCreateMemberType again. Struct layouts
 * are found by walking '::'-separated paths through the namespace tree passed as allVariables.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Vector.ParameterServer;
using Vector.CANoe.SystemVariables;
using Vector.CANalyzer.TypeLibGenerator;
using Vector.CANoe.TypeLibGenerator.Properties;
using IValueTable = Vector.CANoe.SystemVariables.IValueTable;

namespace Vector.CANoe.TypeLibGenerator
{
  /// <summary>
  /// Every method here writes text to the shared writer in call order, so each opening brace must
  /// be closed later by the same method or by its caller.
  /// </summary>
  public class AssemblyGenerator : Vector.CANalyzer.TypeLibGenerator.AssemblyGenerator
  {
    public AssemblyGenerator(string outputFile, DotNetVersionType dotnetVersion)
      : base(outputFile, dotnetVersion)
    {
    }

    /// <summary>
    /// Sends one object to the matching parameter generators by runtime interface checks. The
    /// checks are not exclusive, so an object that implements several interfaces is handled by each
    /// matching generator in the order listed. Any exception is rethrown as GeneratorException,
    /// with the original kept as the inner exception.
    /// </summary>
    public void GenerateParameterType<T>(T implType)
    {
      // The shared instance is bound to this generator before any Generate call and stays bound
      // after this method returns.
      ParametersAssembyGenerator.Instance.Generator = this;

      try
      {
        if (implType is IControlVariable)
          ParametersAssembyGenerator.Instance.GenerateControlVariables(implType as IControlVariable);

        if (implType is IParameter)
          ParametersAssembyGenerator.Instance.GenerateParameterScalarBase(implType as IParameter, true);

        if (implType is IParameterList)
          ParametersAssembyGenerator.Instance.GenerateParameterScalarListBase(implType as IParameterList, true);

        if (implType is IParameterStruct)
          ParametersAssembyGenerator.Instance.GenerateParameterStructBase(implType as IParameterStruct);

        if (implType is IParameterStructList)
          ParametersAssembyGenerator.Instance.GenerateParameterStructListBase(implType as IParameterStructList);
      }
      catch (Exception ex)
      {
        throw new GeneratorException(ex.Message, ex);
      }
    }

    /// <summary>
    /// Splits "A::B::S" into ["A","B","S"]; empty pieces are dropped, so "::A::S" gives ["A","S"].
    /// </summary>
    private IStruct FindStruct(INamespace root, string structDefinitionPath)
    {
      string[] pathElements = structDefinitionPath.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
      return FindStruct(root, pathElements);
    }

    private IStruct FindStruct(INamespace root, string[] pathElements)
    {
      // First tries the path from the root. On a miss it retries inside each unnamed subnamespace
      // of the root and returns the first hit.
      IStruct result = DoFindStruct(root, pathElements);
      if (result == null)
      {
        // As an exception, we allow to look for types defined in the default namespace.
        foreach (INamespace nameSpace in root.Subnamespaces)
        {
          // Only subnamespaces with a null or empty name are searched here; named ones were
          // already reachable by the first lookup.
          if (string.IsNullOrEmpty(nameSpace.Name))
          {
            result = DoFindStruct(nameSpace, pathElements);
            if (result != null)
              return result;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Treats every path element but the last as a namespace name and the last as a struct name.
    /// Example: ["A","B","S"] descends root→A→B and returns the struct named S there, or null if
    /// any step has no match.
    /// </summary>
    private IStruct DoFindStruct(INamespace root, string[] pathElements)
    {
      INamespace currentContainingNamespace = root;
      // Stops one element early so the last one stays the struct name; for a one-element path the
      // loop doesn't run and root itself is searched.
      for (int i = 0; i + 1 < pathElements.Length; i++)
      {
        if (currentContainingNamespace == null)
          return null;

        INamespace childParent = currentContainingNamespace;
        // Reset to null so a child that isn't found yields null, which the next pass or the check
        // after the loop turns into a null result.
        currentContainingNamespace = null;
        foreach (INamespace childNamespace in childParent.Subnamespaces)
        {
          if (childNamespace.Name == pathElements[i])
          {
            currentContainingNamespace = childNamespace;
            break;
          }
        }
      }

      if (currentContainingNamespace == null)
        return null;

      // An empty path, e.g. from an empty or all-separator definition string, has no struct name
      // to match.
      if (pathElements.Length == 0)
        return null;

      foreach (IStruct svStruct in currentContainingNamespace.Structs)
      {
        if (svStruct.Name == pathElements[pathElements.Length - 1])
          return svStruct;
      }

      return null;
    }

    /// <summary>
    /// Writes one complete wrapper class for a system variable. The class is wrapped in a namespace
    /// block only when nameSpace yields a non-empty identifier, and the closing brace at the end
    /// depends on the same test.
    /// </summary>
    public void GenerateSV(string nameSpace, ISystemVariable variable, INamespace allVariables, SysVarGenType sysVarGenType)
    {
      string currentNameSpace = nameSpace;

      if (!String.IsNullOrEmpty(currentNameSpace))
      {
        currentNameSpace.Replace("::", ".");
        // Uses the base class's two-argument converter rather than this class's one-argument
        // MakeDotNetIdentifier.
        currentNameSpace = Vector.CANalyzer.TypeLibGenerator.AssemblyGenerator.MakeDotNetIdentifier(currentNameSpace, true);
        CSharpLanguageHelper.Instance.IsValidNamespace(currentNameSpace);

        if (!String.IsNullOrEmpty(currentNameSpace))
        {
          assemblyWriter.WriteLine("namespace " + currentNameSpace);
          assemblyWriter.WriteLine("{");
        }
      }

      assemblyWriter.WriteLine();

      Type isrSVType = null;
      string isrSVTypeStr = "";
      bool isVariableLengthSVArray = false;
      // Maps the data type to the .NET type used in the generated ITypedRuntimeValue<T>. Array,
      // data, generic-array and struct types also set an explicit suffix for the Value property
      // name; for example, an int array gives ValueInt32Array.
      switch (variable.DataType)
      {
        case SVDataType.svLongType: if (variable.IsSigned) isrSVType = typeof(System.Int32); else isrSVType = typeof(System.UInt32); break;
        case SVDataType.svDoubleType: isrSVType = typeof(System.Double); break;
        case SVDataType.svStringType: isrSVType = typeof(System.String); break;
        case SVDataType.svIntArrayType: isrSVType = typeof(System.Int32[]); isrSVTypeStr = "Int32Array"; break;
        case SVDataType.svDoubleArrayType: isrSVType = typeof(System.Double[]); isrSVTypeStr = "DoubleArray"; break;
        case SVDataType.svLongLongType: if (variable.IsSigned) isrSVType = typeof(System.Int64); else isrSVType = typeof(System.UInt64); break;
        case SVDataType.svDataType: isrSVType = typeof(System.Byte[]); isrSVTypeStr = "ByteArray"; break;
        case SVDataType.svGenericArrayType:
          {
            isrSVType = typeof(System.Byte[]); isrSVTypeStr = "ByteArray";
            IGenericArrayElement arrayElement = (IGenericArrayElement)variable;
            // A generic array whose minimum and maximum lengths differ is variable-length. This
            // later adds IDynamicArray to the class and a CurrentArrayLength property.
            isVariableLengthSVArray = (arrayElement.MinArrayLength != arrayElement.MaxArrayLength);
          }
          break;
        case SVDataType.svStructType: isrSVType = typeof(System.Byte[]); isrSVTypeStr = "ByteArray"; break;
        default: throw new GeneratorException("Internal Error: Wrong system variable value type.");
      }

      // Scalars use the plain .NET type name as suffix, e.g. ValueInt32 or ValueDouble.
      if (String.IsNullOrEmpty(isrSVTypeStr))
        isrSVTypeStr = isrSVType.Name;


      string netName = MakeDotNetIdentifier(variable.Name);
      // Names that would clash with members the generated class declares get an underscore, e.g.
      // Value becomes Value_.
      if (netName == "Value" || netName == "TypedValue" || netName == "Instance")
        netName += "_";


      // Variables.variableName or Variables::Namespace::VariableName
      StringBuilder variableId = new StringBuilder(nameSpace.Replace(".", "::"));
      if (variableId.Length > 0)
        variableId.Append("::");
      variableId.Append(variable.Name);
      // Any other generation type leaves the id without a scheme prefix.
      switch (sysVarGenType)
      {
        case SysVarGenType.SystemVariables: variableId.Insert(0, "sysVar://"); break;
        case SysVarGenType.TestSystemVariables: variableId.Insert(0, "testsysVar://"); break;
      }
      string variableIdStr = variableId.ToString();

      CSharpLanguageHelper.Instance.IsValidName(netName);

      // isrSVType is concatenated directly, so its ToString form, e.g. System.Int32 or
      // System.Byte[], becomes the generic argument.
      assemblyWriter.WriteLine("    public sealed class " + netName + " : global::Vector.CANoe.Runtime.SystemVariableBase, global::Vector.CANoe.Runtime.ITypedRuntimeValue<" + isrSVType + ">");
      if (isVariableLengthSVArray)
        assemblyWriter.WriteLine("        , global::Vector.CANoe.Runtime.IDynamicArray");
      assemblyWriter.WriteLine("    {");

      assemblyWriter.WriteLine();

      // Constructor, delegate and singleton come before the Value property and any nested members,
      // all inside the class braces opened above.
      CreateConstructor(netName, variableIdStr, variable.Name);
      CreateDelegate("ValueChanged");
      CreateSingletonMechanism(netName, AccessorEnum.Internal, true);

      // Struct and generic-array variables get static BeginStructUpdate/EndStructUpdate that
      // forward to the singleton.
      if ((variable.DataType == SVDataType.svStructType) || (variable.DataType == SVDataType.svGenericArrayType))
        CreateStructUpdateMethods();

      CreateValueProperty(isrSVTypeStr, isrSVType, variable.ReadOnly);

      // Value table:
      IValueTable sVValueTable = null;
      // Only long, long-long and int-array variables can carry a value table; here its constants
      // become const members of this class.
      if (variable.DataType == SVDataType.svLongType)
        sVValueTable = ((ILongElement)variable).ValueTable;
      else if (variable.DataType == SVDataType.svLongLongType)
        sVValueTable = ((ILongLongElement)variable).ValueTable;
      else if (variable.DataType == SVDataType.svIntArrayType)
        sVValueTable = ((ILongArrayElement)variable).ValueTable;

      // The 64-bit choice here follows the data type, not a bit count as for member types.
      if (sVValueTable != null)
        GenerateSVValueTable(sVValueTable, netName, true, variable.IsSigned, variable.DataType == SVDataType.svLongLongType);


      // Builds the dotted full type name of the generated class, e.g. namespace A.B and class X
      // give A.B.X. Nested member types use it to reach the outer singleton.
      string nameSpaceString = currentNameSpace;
      if (!string.IsNullOrEmpty(currentNameSpace))
        nameSpaceString += ".";

      nameSpaceString += netName; // e.g. Variables.variableName or Variables::Namespace::VariableName -> Variables.VariableName
      if (variable.DataType == SVDataType.svStructType)
      {
        // If the struct layout can't be resolved, the class is still written without member
        // accessors and a warning is recorded.
        IStruct svStruct = FindStruct(allVariables, ((IStructElement)variable).StructDefinition);
        if (svStruct != null)
          CreateVariableMembers(svStruct, variableIdStr, nameSpaceString, allVariables);
        else
          AppMessages.Instance.AddWarning(string.Format(Resources.StructDefinitionNotFound, variable.Name));
      }
      else if (variable.DataType == SVDataType.svGenericArrayType)
      {
        // Generic arrays get a nested element accessor type instead of per-member properties.
        CreateVariableArray((IGenericArrayElement)variable, variableIdStr, nameSpaceString, allVariables);
      }

      // Closes the class, then the namespace only if one was opened above.
      assemblyWriter.WriteLine("    }");

      assemblyWriter.WriteLine();

      if (!String.IsNullOrEmpty(currentNameSpace))
        assemblyWriter.WriteLine("}");
      assemblyWriter.WriteLine();
    }

    /// <summary>
    /// Writes one environment variable class. Both exit paths write a closing brace without opening
    /// one here, so a block must already be open when this is called.
    /// </summary>
    protected override void GenerateEV(String name, String ID, int valueType, DBValueTableInfo tableInfo)
    {

      Type isrEVType = null;
      String isrEVTypeStr = "";

      // A value type outside 3, 5, 6 and 7 records an error and writes no class.
      switch (valueType)
      {
        // Only value types 3, 5, 6 and 7 are mapped. Any other value logs an error, gets no class and
        // closes the namespace block that the caller opened for it.
        case 3: isrEVType = typeof(System.Int64); break;
        case 5: isrEVType = typeof(System.Double); break;
        case 6: isrEVType = typeof(System.String); break;
        case 7: isrEVType = typeof(System.Byte[]); isrEVTypeStr = "ByteArray"; break;
        default: AppMessages.Instance.AddError(String.Format(Resources.WrongEnvVarValueType, valueType));
          assemblyWriter.WriteLine("}");
          return;
      }

      if (String.IsNullOrEmpty(isrEVTypeStr))
        isrEVTypeStr = isrEVType.Name;

      // The string returned by CreateNamespace is used as the class name and the constructor's
      // display name.
      string className = CreateNamespace(name, "", false);
      if (className == "Value" || className == "TypedValue" || className == "Instance")
        className += "_";

      // Unlike GenerateSV, the generic argument is written with FullName, e.g. System.Int64.
      assemblyWriter.WriteLine("    public sealed class " + className + " : global::Vector.CANoe.Runtime.EnvironmentVariable, global::Vector.CANoe.Runtime.ITypedRuntimeValue<" + isrEVType.FullName + ">");
      assemblyWriter.WriteLine("    {");
      assemblyWriter.WriteLine();

      CreateConstructor(className, ID, className);

      CreateDelegate("ValueChanged");

      CreateSingletonMechanism(className, AccessorEnum.Internal, true);

      CreateValueProperty(isrEVTypeStr, isrEVType, false);

      // Value table constants come from the database table info through the base class's nested
      // generator.
      GenerateNestedValueTable(tableInfo, className);

      assemblyWriter.WriteLine("    }");
      assemblyWriter.WriteLine();
      assemblyWriter.WriteLine("}");
      assemblyWriter.WriteLine();
    }

    protected override string GetProductName()
    {
      return "CANoe";
    }


    /// <summary>
    /// Forwards with field name Value and method name GetValue plus suffix, e.g. GetValueDouble.
    /// </summary>
    public void CreateFunctionGetValue(Type returnType, string nameAppendix)
    {
      CreateFunctionGetValue(returnType, "Value", "GetValue" + nameAppendix);
    }

    /// <summary>
    /// Writes a property named Value plus suffix, typed with the value type's full name and
    /// read-only on request.
    /// </summary>
    public void CreateValueProperty(string nameAppendix, Type valueType, bool isReadOnly)
    {
      CreateValueProperty("Value", "Value" + nameAppendix, valueType.FullName, isReadOnly);
    }

    /// <summary>
    /// Writes value table entries as named integer constants. Entries are skipped if their
    /// description isn't a valid identifier or equals the class name. A description that occurs
    /// more than once is dropped entirely, first occurrence included, because it ends up in
    /// redundantNames and is removed from names.
    /// </summary>
    private void GenerateSVValueTable(IValueTable valueTable, String className, bool isStatic, bool isSigned, bool is64bit)
    {

      Dictionary<string, long> names = new Dictionary<string, long>();
      Dictionary<string, object> redundantNames = new Dictionary<string, object>();

      // Process value table entries.
      foreach (ValueTableEntry entry in valueTable.GetEntries())
      {
        // Only the first valid occurrence enters names; any later one with the same description
        // marks the name as redundant.
        if (names.ContainsKey(entry.Description))
        {
          // This might be the special case, that there are multiple entries referring to a range of values.
          // In this case, we only generate the first of this entries and remove all the others.
          if (!redundantNames.ContainsKey(entry.Description))
            redundantNames.Add(entry.Description, null); // We need that for tracking only.
        }
        else if (IsDotNetIdentifier(entry.Description) && (entry.Description != className))
          names.Add(entry.Description, entry.LowerBound);
      }

      // Remove redundant entries from value table.
      foreach (string redundantName in redundantNames.Keys)
        names.Remove(redundantName);

      // Nothing is written when no usable entry remains.
      if (names.Count == 0)
        return;

      // Top-level variable classes get const fields; member types get readonly instance fields.
      string readOnlyModifier = isStatic ? "const " : "readonly ";

      string typeString = is64bit ? (isSigned ? "Int64 " : "UInt64 ") : (isSigned ? "Int32 " : "UInt32 ");
      foreach (KeyValuePair<string, long> pair in names)
      {
        // 32-bit values are wrapped in an unchecked cast so a long bound outside the range still
        // compiles. For example, 4294967295 with Int32 becomes unchecked((Int32 )(4294967295)),
        // which is -1. 64-bit values are written as bare literals.
        assemblyWriter.WriteLine( "        public " + readOnlyModifier + typeString + GetMaskedString(pair.Key) + " = " + (is64bit ? "" : "unchecked((" + typeString + ")(") + pair.Value + (is64bit ? "" : "))") + ";");
      }

    }

    /// <summary>
    /// Converts to an identifier and appends an underscore when the result matches a name that
    /// generated member classes already declare, e.g. Instance becomes Instance_.
    /// </summary>
    private static string CreateAllowedMemberName(string name)
    {
      string netName = MakeDotNetIdentifier(name);
      if (Array.Exists(sDisallowedMemberNames, delegate (string s) { return s == netName; }))
        netName += "_";
      return netName;
    }

    /// <summary>
    /// For each visible member of a top-level struct variable, writes a nested member type and a
    /// field created eagerly with id variableId.member. It also writes a static accessor that
    /// reaches the field through Instance.
    /// </summary>
    private void CreateVariableMembers(IStruct svStruct, string variableId, string variableTypeName, INamespace allVariables)
    {
      foreach (IStructMember svStructMember in svStruct.Members)
      {
        if (svStructMember.IsHidden)
          continue;

        string id = "\"" + variableId + "." + svStructMember.Name + "\"";
        string typeName = CreateMemberType(svStructMember, variableTypeName, allVariables);
        // The field is named m_ plus the member type name, e.g. m_m1_Type.
        assemblyWriter.WriteLine("        private " + typeName + " m_" + typeName + " = new " + typeName + "(" + id + ");");
        assemblyWriter.WriteLine("        public static " + typeName + " " + CreateAllowedMemberName(svStructMember.Name) + " { get { return Instance.m_" + typeName + "; } }");
        assemblyWriter.WriteLine();
      }
    }

    /// <summary>
    /// Handles a struct nested inside a member type. Fields are instance members set in the
    /// constructor from the runtime m_Id, so their initialiser lines are collected in memberInits
    /// and written later by DoCreateMemberType's constructor.
    /// </summary>
    private void CreateMemberMembers(IStruct svStruct, List<string> memberInits, string variableTypeName, INamespace allVariables)
    {
      foreach (IStructMember svStructMember in svStruct.Members)
      {
        if (svStructMember.IsHidden)
          continue;

        // This id is C# code, not a literal: the generated constructor joins its own m_Id with
        // ".member" at run time.
        string id = "m_Id + \"." + svStructMember.Name + "\"";
        string typeName = CreateMemberType(svStructMember, variableTypeName, allVariables);
        assemblyWriter.WriteLine("        private " + typeName + " m_" + typeName + ";");
        assemblyWriter.WriteLine("        public  " + typeName + " " + CreateAllowedMemberName(svStructMember.Name) + " { get { return m_" + typeName + "; } }");
        assemblyWriter.WriteLine();
        memberInits.Add("            m_" + typeName + " = new " + typeName + "(" + id + ");");
      }
    }

    /// <summary>
    /// Writes a nested ArrayElementsAccessType class holding the element indexer and a fixed id. It
    /// then writes an eagerly created instance, a static Elements accessor and, for variable-length
    /// arrays, the length property.
    /// </summary>
    private void CreateVariableArray(IGenericArrayElement arrayElement, string variableId, string variableTypeName, INamespace allVariables)
    {
      string variableClassName = "ArrayElementsAccessType";
      assemblyWriter.WriteLine("        public class " + variableClassName);
      assemblyWriter.WriteLine("        {");
      assemblyWriter.WriteLine();

      // Dimension 0 names the element type ArrayElementType0; each nested array goes one level
      // deeper.
      CreateMemberArray(arrayElement, variableTypeName, 0, allVariables);

      assemblyWriter.WriteLine("            private readonly System.String m_Id = \"" + variableId + "\";");
      assemblyWriter.WriteLine("        }");
      assemblyWriter.WriteLine();

      assemblyWriter.WriteLine("        private " + variableClassName + " m_Elements = new " + variableClassName + "();");
      assemblyWriter.WriteLine("        public static " + variableClassName + " Elements { get { return Instance.m_Elements; } }");
      assemblyWriter.WriteLine();

      CreateArrayLengthProperty(arrayElement);
    }

    private void CreateArrayLengthProperty(IGenericArrayElement arrayElement)
    {
      // Only variable-length arrays get CurrentArrayLength, which delegates to SignalInterface.
      if (arrayElement.MaxArrayLength != arrayElement.MinArrayLength)
      {
        assemblyWriter.WriteLine("        public int CurrentArrayLength { get { return SignalInterface.GetValueArrayLength(); } set { SignalInterface.SetValueArrayLength(value); } }");
        assemblyWriter.WriteLine();
      }
    }

    private void CreateMemberArray(IGenericArrayElement arrayElement, String variableTypeName, int dim, INamespace allVariables)
    {
      string arrayElementTypeName = "ArrayElementType" + dim;
      // Passing dim + 1 makes an element that is itself a generic array name its own element type
      // ArrayElementType1, and so on, so it doesn't clash with the enclosing type name.
      DoCreateMemberType(arrayElementTypeName, arrayElement.ArrayElementPrototype, variableTypeName, dim + 1, allVariables);

      assemblyWriter.WriteLine("        private " + arrayElementTypeName + "[] m_ArrayElements = new " + arrayElementTypeName + "[" + arrayElement.MaxArrayLength +"];");
      // IndexerName gives the indexer's underlying property the name ArrayElement.
      assemblyWriter.WriteLine("        [System.Runtime.CompilerServices.IndexerName(\"ArrayElement\")]");
      assemblyWriter.WriteLine("        public " + arrayElementTypeName + " this [int index] { get {");

      assemblyWriter.WriteLine("            if (m_ArrayElements[index] == null) m_ArrayElements[index] = new " + arrayElementTypeName + "(m_Id + \"[\" + index + \"]\");");
      assemblyWriter.WriteLine("            return m_ArrayElements[index];");
      assemblyWriter.WriteLine("        } }");
      assemblyWriter.WriteLine();
    }

    private string CreateMemberType(IStructMember member, String variableTypeName, INamespace allVariables)
    {
      // Member types are named after the member plus _Type, e.g. speed gives speed_Type.
      string memberTypeName = MakeDotNetIdentifier(member.Name) + "_Type";
      DoCreateMemberType(memberTypeName, member, variableTypeName, 0, allVariables);
      return memberTypeName;
    }

    /// <summary>
    /// Writes a nested class deriving from a runtime member base chosen by data type, e.g. an
    /// unsigned long member derives from UIntMember. Struct members recurse through
    /// CreateMemberMembers and generic arrays through CreateMemberArray, so nesting of any depth
    /// yields nested classes. The generated constructor stores the id, registers the object as
    /// sInstance and runs the collected initialisers.
    /// </summary>
    private string DoCreateMemberType(string memberTypeName, IElement member, String variableTypeName, int dim, INamespace allVariables)
    {
      string memberType = "Int";
      List<string> memberInits = new List<string>();
      IValueTable valueTable = null;
      bool isVariableLengthSVArray = false;

      switch (member.DataType)
      {
        case SVDataType.svDataType: memberType = "Data"; break;
        case SVDataType.svDoubleType: memberType = "Double"; break;
        case SVDataType.svDoubleArrayType: memberType = "DoubleArray"; break;
        case SVDataType.svGenericArrayType:
          {
            memberType = "StructOrArray";
            IGenericArrayElement arrayElement = (IGenericArrayElement)member;
            isVariableLengthSVArray = (arrayElement.MinArrayLength != arrayElement.MaxArrayLength);
          }
          break;
        case SVDataType.svLongType: memberType = member.IsSigned ? "Int" : "UInt"; valueTable = ((ILongElement)member).ValueTable; break;
        case SVDataType.svIntArrayType: memberType = member.IsSigned ? "IntArray" : "UIntArray"; valueTable = ((ILongArrayElement)member).ValueTable; break;
        case SVDataType.svLongLongType: memberType = member.IsSigned ? "LongLong" : "ULongLong"; valueTable = ((ILongLongElement)member).ValueTable; break;
        case SVDataType.svStringType: memberType = "String"; break;
        case SVDataType.svStructType: memberType = "StructOrArray"; break;
        default: throw new GeneratorException("Internal Error: Wrong system variable value type.");
      }

      // Struct and generic-array members share the StructOrArray base.
      assemblyWriter.WriteLine("        public class " + memberTypeName + " : global::Vector.CANoe.Runtime.SVStructsInternal." + memberType + "Member");
      if (isVariableLengthSVArray)
        assemblyWriter.WriteLine("            , global::Vector.CANoe.Runtime.IDynamicArray");
      assemblyWriter.WriteLine("        {");

      if (member.DataType == SVDataType.svStructType)
      {
        IStruct svStruct = FindStruct(allVariables, ((IStructElement)member).StructDefinition);
        if (svStruct != null)
          CreateMemberMembers(svStruct, memberInits, variableTypeName, allVariables);
      }
      else if (member.DataType == SVDataType.svGenericArrayType)
      {
        CreateMemberArray((IGenericArrayElement)member, variableTypeName, dim, allVariables);
        CreateArrayLengthProperty((IGenericArrayElement)member);
      }

      // ctor
      assemblyWriter.WriteLine("    internal " + memberTypeName + "(System.String id)");
      assemblyWriter.WriteLine("      : base(id, \"" + member.Name + "\")");
      assemblyWriter.WriteLine("    {");
      assemblyWriter.WriteLine("        m_Id = id;");
      // Each construction overwrites sInstance, so it refers to the most recently created object
      // of this type.
      assemblyWriter.WriteLine("        sInstance = this;");
      foreach (string memberInit in memberInits)
        assemblyWriter.WriteLine(memberInit);
      assemblyWriter.WriteLine("    }");
      assemblyWriter.WriteLine();
      assemblyWriter.WriteLine("    private readonly System.String m_Id;");
      assemblyWriter.WriteLine();

      // Member value tables become readonly fields. 64-bit is chosen when BitCount exceeds 32; for
      // example, a 40-bit member uses Int64 or UInt64.
      if (valueTable != null)
        GenerateSVValueTable(valueTable, memberTypeName, false, member.IsSigned, member.BitCount > 32);

      assemblyWriter.WriteLine();

      CreateDelegate("ValueChanged");
      CreateMemberSingletonMechanism(memberTypeName, variableTypeName);

      assemblyWriter.WriteLine("        }");

      return memberTypeName;
    }

    /// <summary>
    /// The generated Instance getter reads the outer variable's Instance before it returns
    /// sInstance; the dummy local exists only to force that read. DoInvalidateInstance clears
    /// sInstance.
    /// </summary>
    private void CreateMemberSingletonMechanism(string memberTypeName, string variableTypeName)
    {
      assemblyWriter.WriteLine("    private static " + memberTypeName + " sInstance;");
      assemblyWriter.WriteLine();

      assemblyWriter.WriteLine("    protected override void DoInvalidateInstance()");
      assemblyWriter.WriteLine("    {");
      assemblyWriter.WriteLine("      sInstance = null;");
      assemblyWriter.WriteLine("    }");
      assemblyWriter.WriteLine();

      assemblyWriter.WriteLine("    public static " + memberTypeName + " Instance");
      assemblyWriter.WriteLine("    {");
      assemblyWriter.WriteLine("      get");
      assemblyWriter.WriteLine("      {");
      assemblyWriter.WriteLine("        " + variableTypeName + " dummy = " + variableTypeName + ".Instance;");
      assemblyWriter.WriteLine("        return sInstance;");
      assemblyWriter.WriteLine("      }");
      assemblyWriter.WriteLine("    }");

      assemblyWriter.WriteLine();
    }

    private void CreateStructUpdateMethods()
    {
      // Both methods are static wrappers over the singleton's DoBeginStructUpdate and
      // DoEndStructUpdate.
      assemblyWriter.WriteLine("        public static void BeginStructUpdate() { Instance.DoBeginStructUpdate(); }");
      assemblyWriter.WriteLine("        public static void EndStructUpdate() { Instance.DoEndStructUpdate(); }");
    }

    /// <summary>
    /// Accepts a letter or underscore followed by letters, digits or underscores; null or empty
    /// returns false. Unlike MakeDotNetIdentifier, a dot is rejected.
    /// </summary>
    private static bool IsDotNetIdentifier(string value)
    {
      if (String.IsNullOrEmpty(value))
        return false;

      if (!Char.IsLetter(value, 0) && value[0] != '_')
        return false;

      for (int i = 1; i < value.Length; i++)
      {
        if (!Char.IsLetterOrDigit(value, i) && value[i] != '_')
          return false;
      }

      return true;
    }

    /// <summary>
    /// Prefixes an underscore when the first character isn't a letter or underscore, and replaces
    /// invalid characters after it with underscores while keeping dots. For example, "1a-b.c" gives
    /// "_1a_b.c"; empty input gives an empty string.
    /// </summary>
    private static string MakeDotNetIdentifier(string name)
    {
      if (string.IsNullOrEmpty(name))
        return string.Empty;

      StringBuilder sb = new StringBuilder(name);

      if (!Char.IsLetter(sb[0]) && sb[0] != '_')
        sb.Insert(0, "_");

      for (int i = 1; i < sb.Length; i++)
        if (!Char.IsLetterOrDigit(sb[i]) && sb[i] != '_' && sb[i] != '.')
          sb[i] = '_';

      return sb.ToString();
    }

    /// <summary>
    /// Writes a top-level exception class whose message and inner-exception constructors pass
    /// straight through to the given base class.
    /// </summary>
    internal void CreateException(string className, string baseClassName)
    {
      assemblyWriter.WriteLine("public class " + className + " : " + baseClassName);
      assemblyWriter.WriteLine("{");
      assemblyWriter.WriteLine("  public " + className + "(string message) : base(message) {}");
      assemblyWriter.WriteLine("  public " + className + "(string message, Exception innerException)  : base(message, innerException) {}");
      assemblyWriter.WriteLine("};");
      assemblyWriter.WriteLine();
    }

    /// <summary>
    /// These are names that generated member classes already declare; CreateAllowedMemberName
    /// appends an underscore to any member name that matches one.
    /// </summary>
    private static string[] sDisallowedMemberNames = { "ValueChanged", "DoInvalidateInstance", "Instance", "sInstance",
                                                       "Value", "TypedValue", "BeginStructUpdate", "EndStructUpdate" };
  }
}
