/*
 * Writes C# source text for a generated assembly from parameter-server model objects: control
 * variables, scalar parameters, parameter lists, parameter structs and struct lists. Each becomes
 * a sealed class that derives from a runtime base class and carries constructors, value-table
 * constants, a singleton mechanism and value getters. All text goes to the StreamWriter exposed by
 * the assigned Generator, so Generator must be set before any Generate method runs. Each public
 * Generate method follows the same order: open the namespace, open the class, write members, close
 * the class, then close the namespace. The struct and struct-list generators call the scalar and
 * scalar-list generators with isTopLevelClass false, so their member classes are written nested
 * inside the outer class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Vector.CANalyzer.TypeLibGenerator;
using Vector.CANoe.TypeLibGenerator.Properties;
using Vector.ParameterServer;

namespace Vector.CANoe.TypeLibGenerator
{
    /// <summary>
    /// Used through the shared Instance. Apart from the static lookup table, its only state is
    /// Generator, so successive Generate calls share nothing but the order in which they write to
    /// the same stream.
    /// </summary>
    class ParametersAssembyGenerator
    {
         // --- internally used stuff ---
         static private ParametersAssembyGenerator sInstance;        
        
        /// <summary>
        /// Private so that the only way to obtain an object is the Instance property.
        /// </summary>
        private ParametersAssembyGenerator() {}

        public static ParametersAssembyGenerator Instance
        {
          get
          {
            // Creates the object on the first access; every later access returns that same object.
            if (sInstance == null) sInstance = new ParametersAssembyGenerator();
            return sInstance;
          }
        }

        #region HELPER_DECL
        /// <summary>
        /// Chooses the root namespace in GetRootNamespace: ControlVariable gives "VarProps" and
        /// Parameter gives "SysPars".
        /// </summary>
        public enum ParamDbType { ControlVariable, Parameter }
        /// <summary>
        /// Chooses the prefix of the generated AttrUsageId in GetParamTypeAddressString, e.g.
        /// ParameterList gives "PaL".
        /// </summary>
        public enum ParamDbParamType { ControlVariable, Parameter, ParameterList, ParameterStruct, ParameterStructList }


        /// <summary>
        /// Pairs the .NET value type of a model value type with VarType, the member name appended
        /// to the runtime VariableType in base-constructor calls, and ValTypeName, the suffix of
        /// generated getter names such as GetValueDouble. IsSymbol is true exactly for the signal,
        /// environment-variable and system-variable entries in the table below.
        /// </summary>
        [DebuggerDisplay("{ValType}, {VarType}, {ValTypeName}")]
        internal class VariableDefinition
        {
          /// <summary>
          /// Backing store for the explicit ValTypeName override; when it is null or empty,
          /// ValTypeName falls back to ValType.Name.
          /// </summary>
          string mVarTypeName;

          public VariableDefinition(bool isSymbol, WrappedType valType, string varType, string valTypeName = null)
          {
             this.IsSymbol        = isSymbol;
             this.ValType         = valType;
             this.VarType         = varType;
             this.ValTypeName     = valTypeName;  // optional, defaults to type
          }

          /// <summary>
          /// Convenience overload that wraps a concrete Type in a WrappedType and forwards to the
          /// main constructor.
          /// </summary>
          public VariableDefinition(bool isSymbol, Type valType, string varType, string valTypeName = null) : 
            this(isSymbol, new WrappedType(valType), varType, valTypeName) { }

          public bool IsSymbol { get; set; }
          public WrappedType ValType { get; set; }
          public string VarType { get; set; }
          /// <summary>
          /// Text after the last dot. When there is no dot, LastIndexOf returns -1 and the whole
          /// string is kept, so "Float" stays "Float" and "A.B" becomes "B".
          /// </summary>
          public string VarTypeShort { get { return VarType.Substring(VarType.LastIndexOf('.')+1); } }
          /// <summary>
          /// Example: the Float entry gives no name, so this yields typeof(Double).Name, which is
          /// "Double", and getters become GetValueDouble. The Data entry gives "TypedByteArray"
          /// explicitly.
          /// </summary>
          public string ValTypeName { get { return !string.IsNullOrEmpty(mVarTypeName) ? mVarTypeName : ValType.Name; } set { mVarTypeName = value; } }
        }

        // wrapper which allows to:
        // - optionally store Types, when name is not dynamically generated (from Type)
        // - optionally allows storing type names directly, when type may change within the project
        public class WrappedType
        {
          /// <summary>
          /// Exactly one of these two fields is set, depending on which constructor ran. The other
          /// stays null and decides which branch FullName and Name take.
          /// </summary>
          Type   orgType;
          string orgTypePath;

          public WrappedType(string type) { orgTypePath = type; }
          public WrappedType(Type type) { orgType = type; }
          /// <summary>
          /// For a type created from a path string, the string is returned exactly as it was given.
          /// </summary>
          public string FullName { get { return orgType == null ? orgTypePath : orgType.FullName; } }
          public string Name { get { return orgType == null ? orgTypePath.Substring(orgTypePath.LastIndexOf('.')) : orgType.Name; } }
        }

        /// <summary>
        /// These runtime types are held only as full-name strings, so their FullName is the literal
        /// text passed here.
        /// </summary>
        public static WrappedType SignalType = new WrappedType("Vector.CANoe.Runtime.DynamicSignal");
        public static WrappedType EnvVarType = new WrappedType("Vector.CANoe.Runtime.DynamicEnvironmentVariable");
        public static WrappedType SysVarType = new WrappedType("Vector.CANoe.Runtime.DynamicSystemVariable");

        /// <summary>
        /// Maps each non-integer model value type to its definition. kParameterValueTypeInteger is
        /// deliberately absent, because its .NET type depends on the technical type and is resolved
        /// in GetParameterVariableType. Any other type missing from this table makes
        /// GetParameterVariableType throw.
        /// </summary>
        static Dictionary<ParameterValueType, VariableDefinition> sParameterToVariableDefDictionary
          = new Dictionary<ParameterValueType, VariableDefinition>()
          {
            { ParameterValueType.kParameterValueTypeFloat,       new VariableDefinition(false , typeof(Double)    , "Float" ) },
            { ParameterValueType.kParameterValueTypeString,      new VariableDefinition(false , typeof(String)    , "String" ) },
            { ParameterValueType.kParameterValueTypeData,        new VariableDefinition(false , typeof(byte[])    , "ByteArray", "TypedByteArray") },
            { ParameterValueType.kParameterValueTypeSignal,      new VariableDefinition(true  , SignalType        , "ParamSignal", "DynamicSignal") },
            { ParameterValueType.kParameterValueTypeEnvVarInt,   new VariableDefinition(true  , EnvVarType        , "ParamEnvvarInt", "DynamicEnvironmentVariable") },
            { ParameterValueType.kParameterValueTypeEnvVarFloat, new VariableDefinition(true  , EnvVarType        , "ParamEnvvarFloat", "DynamicEnvironmentVariable") },
            { ParameterValueType.kParameterValueTypeEnvVarString,new VariableDefinition(true  , EnvVarType        , "ParamEnvvarString", "DynamicEnvironmentVariable") },
            { ParameterValueType.kParameterValueTypeEnvVarData,  new VariableDefinition(true  , EnvVarType        , "ParamEnvvarData", "DynamicEnvironmentVariable") },
            { ParameterValueType.kParameterValueTypeSysVarInt,   new VariableDefinition(true  , SysVarType        , "ParamSysvarInt", "DynamicSystemVariable") },
            { ParameterValueType.kParameterValueTypeSysVarLongLong, new VariableDefinition(true , SysVarType      , "ParamSysvarLongLong", "DynamicSystemVariable") },
            { ParameterValueType.kParameterValueTypeSysVarFloat, new VariableDefinition(true  , SysVarType        , "ParamSysvarFloat", "DynamicSystemVariable") },
            { ParameterValueType.kParameterValueTypeSysVarString, new VariableDefinition(true , SysVarType        , "ParamSysvarString", "DynamicSystemVariable") },
            { ParameterValueType.kParameterValueTypeSysVarData, new VariableDefinition(true   , SysVarType        , "ParamSysvarData", "DynamicSystemVariable") },
            { ParameterValueType.kParameterValueTypeSysVarIntArray, new VariableDefinition(true , SysVarType      , "ParamSysvarIntArray", "DynamicSystemVariable") },
            { ParameterValueType.kParameterValueTypeSysVarFloatArray, new VariableDefinition(true , SysVarType    , "ParamSysvarFloatArray", "DynamicSystemVariable") },
          };


        /// <summary>
        /// Maps the technical integer kind to a .NET type. Values not listed keep the object
        /// default. Int64Ex maps to Int64 and also records a warning, while Unknown maps to Int64
        /// without any message.
        /// </summary>
        private static Type GetNetTypeFromTechnicalType(TechnicalParameterValueType paramTechType)
        {
          Type netType = typeof(object);
          switch (paramTechType)
          {
            case TechnicalParameterValueType.kTechnicalValueTypeInt32: netType = typeof(Int32); break;
            case TechnicalParameterValueType.kTechnicalValueTypeInt64: netType = typeof(Int64); break;
            case TechnicalParameterValueType.kTechnicalValueTypeUInt32: netType = typeof(UInt32); break;
            case TechnicalParameterValueType.kTechnicalValueTypeUInt64: netType = typeof(UInt64); break;
            case TechnicalParameterValueType.kTechnicalValueTypeInt64Ex: netType = typeof(Int64);
              AppMessages.Instance.AddWarning(String.Format(Resources.ParameterTechnicalValueUnsupported, "kTechnicalValueTypeInt64Ex")); break;
            case TechnicalParameterValueType.kTechnicalValueTypeUnknown: netType = typeof(Int64); break;
          }
          return netType;
        }

        /// <summary>
        /// Returns both results through out parameters. For example, kValueTypeFloat gives valType
        /// Double and varType "Float". Any other value type throws GeneratorException, so callers
        /// never see the object and empty-string defaults.
        /// </summary>
        private static void GetControlVariableType(CtrlVarValueType paramType, out Type valType, out string varType)
        {
          valType = typeof(object);
          varType = "";
          switch (paramType)
          {
            case CtrlVarValueType.kValueTypeInteger:
              valType = typeof(Int32);
              varType = "Integer";
              break;
            case CtrlVarValueType.kValueTypeFloat:
              valType = typeof(Double);
              varType = "Float";
              break;
            case CtrlVarValueType.kValueTypeString:
              valType = typeof(String);
              varType = "String";
              break;
            default:
              throw new GeneratorException("Internal Error: Unsupported control variable value type: " + paramType);
          }
        }

        /// <summary>
        /// Looks in the static table first and only builds a fresh definition for integers.
        /// Example: Integer with kTechnicalValueTypeUInt32 gives ValType UInt32, VarType "Integer"
        /// and ValTypeName "UInt32", so generated getters call GetValueUInt32.
        /// </summary>
        private static VariableDefinition GetParameterVariableType(ParameterValueType paramType, TechnicalParameterValueType paramTechType)
        {
          VariableDefinition vd;
          if (!sParameterToVariableDefDictionary.TryGetValue(paramType, out vd))
          {
            switch (paramType)
            {
              // exceptional handling of "Integers":
              case ParameterValueType.kParameterValueTypeInteger:
                vd = new VariableDefinition(false, GetNetTypeFromTechnicalType(paramTechType), "Integer");
                break;
              default:
                throw new GeneratorException("Internal Error: Unsupported parameter variable value type: " + paramType);
            }
          }
          return vd;
        }

        #endregion HELPER_DECL


        /// <summary>
        /// Must be assigned before any Generate call, because every write goes through its
        /// assemblyWriter.
        /// </summary>
        public AssemblyGenerator Generator { get; set; }

        /// <summary>
        /// Reading this while Generator is null throws NullReferenceException.
        /// </summary>
        private StreamWriter assemblyWriter { get { return Generator.assemblyWriter; } }


        #region IMPLEMENT_GENERATE
        /// <summary>
        /// Emits a class under the "VarProps" root namespace, deriving from ControlVariableBase. It
        /// contains value-table constants, a constructor that passes the id and the VariableType
        /// member, a singleton mechanism, an AttrUsageId starting with "CV/" and a static
        /// GetValue().
        /// </summary>
        internal void GenerateControlVariables(IControlVariable param)
        {
          string className = param.Name;
          // An invalid namespace aborts before anything is written. An invalid class name skips
          // the body, but the namespace is still closed below so the braces stay balanced.
          if (!WriteInitNamespace(param.Namespace, ParamDbType.ControlVariable)) return;
          if (WriteInitClass(className, "ControlVariableBase"))
          {
            Type valType;
            string varType;
            GetControlVariableType(param.ValueType, out valType, out varType);

            // Value-table constants are always typed Int32 here, whatever the control variable's
            // own value type is.
            GenerateValueTable(new WrappedType(typeof(Int32)), param.ValueTable);

            // With null baseParams, this produces base("<fully qualified name>",
            // global::...VariableType.<varType>).
            CreateParameterConstructor(className, "", param.FullyQualifiedName, null, "global::Vector.CANoe.Runtime.VariableType." + varType, new List<string>());
            Generator.CreateSingletonMechanism(className, AccessorEnum.Public_);
            CreateAddressAccess(ParamDbParamType.ControlVariable, param.FullyQualifiedName);

            // Example: for a float control variable, this emits a static GetValue() of type Double
            // that delegates to GetValueDouble().
            Generator.CreatePublicStaticFunctionGet(valType, "GetValue()", "GetValue" + valType.Name + "()");

            WriteExitClass();
          }
          WriteExitNamespace();
        }

        /// <summary>
        /// Emits a class deriving from ParameterStructListBase. Each member list gets a nested
        /// class, the element class gets instance properties returning those members bound to its
        /// Index, and static GetStructList factories build one element per runtime count.
        /// </summary>
        public void GenerateParameterStructListBase(IParameterStructList param)
        {
          string className = param.Name;
          if (!WriteInitNamespace(param.Namespace, ParamDbType.Parameter)) return;
          if (WriteInitClass(className, "ParameterStructListBase"))
          {
            // Only the first member list is inspected; its selectors decide selector handling for
            // the whole struct list.
            bool areSelectorsUsedForParams = param.ParameterLists.Count > 0 && param.ParameterLists[0].Selectors.Count > 0;

            // When the first list has a fixed default selector or depends on a control variable,
            // the parameterless GetStructList is emitted as well.
            bool isFixedDefaultSelectorUsedForParams = param.ParameterLists.Count > 0 && (param.ParameterLists[0].HasFixedDefaultSelector || param.ParameterLists[0].IsDependentOnControlVariable);

            Generator.CreateSingletonMechanism(className, AccessorEnum.Public_);

            // Parameterless constructor producing base("<id>").
            CreateParameterConstructor(className, "", param.FullyQualifiedName, null, null, new List<string>());

            List<string> constructorInitCode = new List<string>();
            // Element constructor producing base("<id>", listIndex). It is used by GetStructList()
            // and by nothing else in this class.
            CreateParameterConstructor(className, "System.Int32 listIndex", param.FullyQualifiedName, "listIndex", null, constructorInitCode);

            if (areSelectorsUsedForParams)
            {
              // Reuses constructorInitCode, which nothing has added to, so both index
              // constructors get empty bodies.
              CreateParameterConstructor(className, "System.Int32 listIndex, string selector", param.FullyQualifiedName, "listIndex, selector", null, constructorInitCode);
            }

            if (param.ParameterLists.Count > 0)
            {
              var paramFirst = param.ParameterLists.First();
              // Resolved from the first list and used only in the signature of
              // GetStructList(selector). GetSelectorType records error messages for unusable
              // selector kinds.
              var selectorType = GetSelectorType(paramFirst.Selectors, param.FullyQualifiedName);

              // generate specific member classes
              foreach (var parameterList in param.ParameterLists)
              {
                // Written before the properties, so each nested "<name>_Type" class sits inside
                // this class.
                GenerateParameterScalarListBase(parameterList, /*isTopLevelClass?*/ false);
              }

              // generate properties to access the result 
              foreach (var parameterList in param.ParameterLists)
              {
                var memberName = parameterList.Name;
                // Example: namespace "A::B", class "S" and member "L" give "SysPars.A.B.S.L_Type".
                var parameterClassName = GetSubClassFullName(param.Namespace, className, memberName + "_Type");

                CSharpLanguageHelper.Instance.IsValidName(memberName);
                CSharpLanguageHelper.Instance.IsValidNamespace(parameterClassName);

                if (areSelectorsUsedForParams)
                {
                  // Each property read creates a new member object bound to this element's Index
                  // and Selector.
                  assemblyWriter.WriteLine("    public " + parameterClassName + " " + memberName + " { get { return new " + parameterClassName + "(Index, Selector); } } ");
                }
                else
                {
                  assemblyWriter.WriteLine("    public " + parameterClassName + " " + memberName + " { get { return new " + parameterClassName + "(Index); } } ");
                }
              }

              if (areSelectorsUsedForParams)
              {
                assemblyWriter.WriteLine("    public static System.Collections.ObjectModel.ReadOnlyCollection<" + className + "> GetStructList(" + selectorType.FullName + " selector)");
                assemblyWriter.WriteLine("    {");
                assemblyWriter.WriteLine("      System.Collections.Generic.List<" + className + "> list = new System.Collections.Generic.List<" + className + ">();");
                // The loop bound comes from the runtime GetCount for this id and the selector's
                // string form, so the list length is decided when the generated code runs.
                assemblyWriter.WriteLine("      for (System.Int32 i=0; i<GetCount(\"" + param.FullyQualifiedName + "\", selector.ToString()); i++)");
                assemblyWriter.WriteLine("        { list.Add(new " + className + "(i,  selector.ToString())); }");
                assemblyWriter.WriteLine("      return new System.Collections.ObjectModel.ReadOnlyCollection<" + className + ">(list);");
                assemblyWriter.WriteLine("    }");
              }
              // Both GetStructList overloads are emitted when selectors exist and a default is
              // also available.
              if (!areSelectorsUsedForParams || isFixedDefaultSelectorUsedForParams)
              {
                assemblyWriter.WriteLine("    public static System.Collections.ObjectModel.ReadOnlyCollection<" + className + "> GetStructList()");
                assemblyWriter.WriteLine("    {");
                assemblyWriter.WriteLine("      System.Collections.Generic.List<" + className + "> list = new System.Collections.Generic.List<" + className + ">();");
                assemblyWriter.WriteLine("      for (System.Int32 i=0; i<GetCount(\"" + param.FullyQualifiedName + "\", null); i++)");
                assemblyWriter.WriteLine("        { list.Add(new " + className + "(i)); }");
                assemblyWriter.WriteLine("      return new System.Collections.ObjectModel.ReadOnlyCollection<" + className + ">(list);");
                assemblyWriter.WriteLine("    }");
              }
            }

            WriteExitClass();
          }
          WriteExitNamespace();
        }

        /// <summary>
        /// Emits a class deriving from ParameterStructBase. It has a nested "&lt;name&gt;_Type"
        /// class per member parameter, constructors, static GetStruct factories and instance
        /// properties that create member objects, passing on the struct's Selector when selectors
        /// are used.
        /// </summary>
        public void GenerateParameterStructBase(IParameterStruct param)
        {
          string className = param.Name;
          if (!WriteInitNamespace(param.Namespace, ParamDbType.Parameter)) return;
          if (WriteInitClass(className, "ParameterStructBase"))
          {
            // generate specific member classes
            foreach (var parameter in param.Parameters)
              GenerateParameterScalarBase(parameter, /*isTopLevelClass?*/ false);

            Type selectorType = null;
            {
              // As with struct lists, only the first member parameter's selectors decide selector
              // handling.
              bool areSelectorsUsedForParams = param.Parameters.Count > 0 && param.Parameters[0].Selectors.Count > 0;

              bool isFixedDefaultSelectorUsedForParams = param.Parameters.Count > 0 && (param.Parameters[0].HasFixedDefaultSelector || param.Parameters[0].IsDependentOnControlVariable);

              if (areSelectorsUsedForParams)
              {
                var firstParam = param.Parameters.First();
                // Here selectorType is used as the type of the selector constructor parameter and
                // of GetStruct(selector).
                selectorType = GetSelectorType(firstParam.Selectors, param.FullyQualifiedName);
                if (selectorType == null) AppMessages.Instance.AddError(string.Format(Resources.SelectorNotDefinedOrInvalid, param.FullyQualifiedName));
              }

              // Parameterless constructor producing base("<id>").
              CreateParameterConstructor(className, "", param.FullyQualifiedName, null, null, new List<string>());

              // optional:
              if (areSelectorsUsedForParams && (selectorType != null))
              {
                List<string> constructorInitCode = new List<string>();
                constructorInitCode.Add("Selector = selector.ToString();");
                // Produces base("<id>", null) and a body that sets Selector from
                // selector.ToString(). The typed selector thus reaches members as a string.
                CreateParameterConstructor(className, selectorType.FullName + " selector", param.FullyQualifiedName, "null", null, constructorInitCode);
              }

              Generator.CreateSingletonMechanism(className, AccessorEnum.Public_);

              // optional: selector access
              if (areSelectorsUsedForParams && (selectorType != null))
              {
                // Typed factory that calls the selector constructor above.
                assemblyWriter.WriteLine("    public static " + className + " GetStruct(" + selectorType.FullName + " selector) { return new " + className + "(selector); }");
              }
              if (!areSelectorsUsedForParams || isFixedDefaultSelectorUsedForParams)
              {
                // Written only when a struct can be resolved without an explicit selector.
                assemblyWriter.WriteLine("    public static " + className + " GetStruct() { return new " + className + "(); }");
              }

              assemblyWriter.WriteLine("    // struct members //");
              foreach (var parameter in param.Parameters)
              {
                var memberName = parameter.Name;
                var parameterClassName = GetSubClassFullName(param.Namespace, className, memberName + "_Type");

                CSharpLanguageHelper.Instance.IsValidName(memberName);
                CSharpLanguageHelper.Instance.IsValidNamespace(parameterClassName);

                if (areSelectorsUsedForParams)
                {
                  // Hands the struct's Selector string to the member constructor that takes a
                  // string selector.
                  assemblyWriter.WriteLine("    public " + parameterClassName + " " + memberName + " { get { return new " + parameterClassName + "(Selector); } } ");
                }
                else
                {
                  assemblyWriter.WriteLine("    public " + parameterClassName + " " + memberName + " { get { return new " + parameterClassName + "(); } } ");
                }
              }

              WriteExitClass();
            }
          }
          WriteExitNamespace();
        }

        /// <summary>
        /// Emits a class deriving from ParameterScalarBase. At top level it opens its own
        /// namespace, adds AttrUsageId and const-static getters. Nested (isTopLevelClass false),
        /// the class name gets "_Type", no namespace is written, and the getter is an instance
        /// method that uses the inherited Selector.
        /// </summary>
        public void GenerateParameterScalarBase(IParameter param, bool isTopLevelClass = true)
        {
          string className = param.Name;
          if (!isTopLevelClass) className += "_Type";

          // Nested classes skip the namespace check because the enclosing struct generator has
          // already opened the namespace.
          if (isTopLevelClass && !WriteInitNamespace(param.Namespace, ParamDbType.Parameter)) return;
          if (WriteInitClass(className, "ParameterScalarBase"))
          {
            bool areSelectorsUsedForParams = param.Selectors.Count > 0;

            // Called even without selectors; it then returns object and records no messages.
            Type selectorType = GetSelectorType(param.Selectors, param.FullyQualifiedName);

            // Throws for value types that have no mapping, which aborts generation in the middle
            // of the class text.
            var varDef = GetParameterVariableType(param.ValueType, param.TechnicalValueType);

            GenerateValueTable(varDef.ValType, param.ValueTable);

            // first constructor ////////////////////////////////////////////////////////////
            if (areSelectorsUsedForParams)
            {
              // The string-selector constructor is always written when selectors exist. An Int32
              // overload is added only for integer selectors, and it forwards selector.ToString().
              CreateParameterConstructor(className, "string selector", param.FullyQualifiedName, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType + ", selector", null, new List<string>());

              if (selectorType == typeof(Int32))
              {
                // selectorType is concatenated through Type.ToString(), giving "System.Int32
                // selector" in the signature.
                CreateParameterConstructor(className, selectorType + " selector", param.FullyQualifiedName, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType + ", selector.ToString()", null, new List<string>());
              }
            }

            // Both branches create a parameterless constructor, but with different base calls. The
            // first passes variableType inside baseParams with an explicit null selector,
            // base("<id>", VariableType.X, null). The second passes base("<id>", VariableType.X)
            // with no selector argument.
            if (!areSelectorsUsedForParams || param.IsDependentOnControlVariable || param.HasFixedDefaultSelector)
            {
              CreateParameterConstructor(className, "", param.FullyQualifiedName, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType + ", null", null, new List<string>());
            }
            else
            {
              CreateParameterConstructor(className, "", param.FullyQualifiedName, null, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType, new List<string>());
            }

            Generator.CreateSingletonMechanism(className, AccessorEnum.Public_);

            // Top-level getters get ConstStaticEnum.Const; nested member getters get None.
            var constStatic = isTopLevelClass ? ConstStaticEnum.Const : ConstStaticEnum.None;
            if (isTopLevelClass)
            {
              // AttrUsageId ("Par/<id>") is written only when the parameter can be addressed
              // without a selector.
              if (!areSelectorsUsedForParams || param.IsDependentOnControlVariable || param.HasFixedDefaultSelector)
                CreateAddressAccess(ParamDbParamType.Parameter, param.FullyQualifiedName);

              // public property "StringSel_Sel1st" as static access:
              if (areSelectorsUsedForParams && (selectorType != null))
              {
                // Example: for a string parameter with integer selectors, this emits
                // GetValue(System.Int32 selector), which returns
                // GetValueString(selector.ToString()).
                Generator.CreateFunctionGet(AccessorEnum.Public, constStatic, varDef.ValType.FullName, "GetValue(" + selectorType + " selector)", "GetValue" + varDef.ValTypeName + "(selector.ToString())");
              }

              if (!areSelectorsUsedForParams || param.IsDependentOnControlVariable || param.HasFixedDefaultSelector)
              {
                Generator.CreateFunctionGet(AccessorEnum.Public, constStatic, varDef.ValType.FullName, "GetValue()", "GetValue" + varDef.ValTypeName + "()");
              }
            }
            else
            {
              // struct members of lists:
              string funcParam = areSelectorsUsedForParams ? "Selector" : "";
              // funcParam is the inherited Selector property when selectors exist, so a member
              // reads its value through the selector its struct was created with.
              Generator.CreateFunctionGet(AccessorEnum.Public, constStatic, varDef.ValType.FullName, "GetValue()", "GetValue" + varDef.ValTypeName + "(" + funcParam + ");");
            }

            WriteExitClass();
          }
          if (isTopLevelClass) WriteExitNamespace();
        }

        /// <summary>
        /// Emits a class deriving from ParameterScalarListBase. At top level there are static
        /// GetValueList accessors returning a ReadOnlyCollection of the value type. As a nested
        /// "_Type" member of a struct list, it emits an instance GetValue() that reads one element
        /// by Selector and Index.
        /// </summary>
        public void GenerateParameterScalarListBase(IParameterList param, bool isTopLevelClass = true)        
        {
          string className = param.Name;
          if (!isTopLevelClass) className += "_Type";

          if (isTopLevelClass && !WriteInitNamespace(param.Namespace, ParamDbType.Parameter)) return;
          if (WriteInitClass(className, "ParameterScalarListBase"))
          {
            bool areSelectorsUsedForParams = param.Selectors.Count > 0;

            Type selectorType = null;
            if (areSelectorsUsedForParams)
            {
              // Nested lists never resolve selectorType, so it stays null. The Int32 selector
              // constructor below is then not written for them, and they use only the
              // string-selector form.
              if (isTopLevelClass)
              {
                selectorType = GetSelectorType(param.Selectors, param.FullyQualifiedName);
                if (selectorType == null) AppMessages.Instance.AddError(string.Format(Resources.SelectorNotDefinedOrInvalid, param.FullyQualifiedName));
              }
            }

            var varDef = GetParameterVariableType(param.ValueType, param.TechnicalValueType);

            GenerateValueTable(varDef.ValType, param.ValueTable);

            // Parameterless constructor producing base("<id>", VariableType.X).
            CreateParameterConstructor(className, "", param.FullyQualifiedName, null, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType, new List<string>());

            if (areSelectorsUsedForParams)
            {
              // Index-plus-string-selector constructor, used by struct-list elements whose lists
              // have selectors.
              CreateParameterConstructor(className, "System.Int32 listIndex, string selector", param.FullyQualifiedName, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType + ", listIndex, selector", null, new List<string>());

              if (selectorType == typeof(Int32))
              {
                CreateParameterConstructor(className, "System.Int32 listIndex, " + selectorType + " selector", param.FullyQualifiedName, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType + ", listIndex, selector.ToString()", null, new List<string>());
              }
            }
            if (!areSelectorsUsedForParams || param.IsDependentOnControlVariable || param.HasFixedDefaultSelector)
            {
              // Index-only constructor that passes a null selector, used by struct-list elements
              // without selectors.
              CreateParameterConstructor(className, "System.Int32 listIndex", param.FullyQualifiedName, "global::Vector.CANoe.Runtime.VariableType." + varDef.VarType + ", listIndex, null", null, new List<string>());
            }

            Generator.CreateSingletonMechanism(className, AccessorEnum.Public_);

            // The else branch is used for nested lists. It emits a plain instance GetValue() whose
            // body calls GetValue<ValTypeName>(Selector, Index).
            if (isTopLevelClass)
            {
              // AttrUsageId starts with "PaL/" and is written only when no selector is required.
              if (!areSelectorsUsedForParams || param.IsDependentOnControlVariable || param.HasFixedDefaultSelector)
                CreateAddressAccess(ParamDbParamType.ParameterList, param.FullyQualifiedName);

              // public property "StringSel_Sel1st" as static access:
              if (areSelectorsUsedForParams)
              {
                // Example: for a Float list with string selectors, the static
                // GetValueList(System.String selector) returns
                // Instance.GetScalarValueListDouble(selector.ToString()).
                Generator.CreatePublicStaticFunctionGetWithImpl(
                  "System.Collections.ObjectModel.ReadOnlyCollection<" + varDef.ValType.FullName + ">", "GetValueList(" + selectorType + " selector)",
                  "return Instance.GetScalarValueList" + varDef.ValTypeName + "(selector.ToString());"
                  );
              }
              if (!areSelectorsUsedForParams || param.IsDependentOnControlVariable || param.HasFixedDefaultSelector)
              {
                // Selector-free variant that passes null as the selector to
                // GetScalarValueList<ValTypeName>.
                Generator.CreatePublicStaticFunctionGet(
                  "System.Collections.ObjectModel.ReadOnlyCollection<" + varDef.ValType.FullName + ">", "GetValueList()", "GetScalarValueList" + varDef.ValTypeName + "(null)"
                  );
              }
            }
            else
            {
              // struct members of lists:
              Generator.CreateFunctionGetWithImpl(AccessorEnum.Public, ConstStaticEnum.None, varDef.ValType.FullName, "GetValue()", "return GetValue" + varDef.ValTypeName + "(Selector, Index);");
            }

            WriteExitClass();
          }
          if (isTopLevelClass) WriteExitNamespace();
        }
        #endregion IMPLEMENT_GENERATE


        #region PATTERN_GENERATE_METODS

        /// <summary> Create static selector to access struct instances. </summary>
        void CreatePublicStaticSelectorAccess(string selectorType, List<string> selectorAccessInitCode)
        {
          // The emitted CheckedAccess fills _internalAccess on its first call by running the
          // collected init lines. It then maps a selector to its string and rethrows a missing key
          // as SelectorAccessException carrying the selector.
          assemblyWriter.WriteLine("  internal static string CheckedAccess(" + selectorType + " selector)");
          assemblyWriter.WriteLine("  {");
          assemblyWriter.WriteLine("    if (_internalAccess.Count == 0)");
          assemblyWriter.WriteLine("    {");
          foreach (var sac in selectorAccessInitCode) { assemblyWriter.WriteLine("      " + sac); }
          assemblyWriter.WriteLine("    }");
          assemblyWriter.WriteLine("    try { return _internalAccess[selector]; } catch (System.Collections.Generic.KeyNotFoundException e) { throw new SelectorAccessException(\"Selector not found :\" + selector, e); }");
          assemblyWriter.WriteLine("  }");
        }

        void CreateAddressAccess(ParamDbParamType paramType, string fullName)
        {
          // Example: ParameterList with full name "A::P" gives the id "PaL/A::P".
          string id = string.Format("{0}/{1}", GetParamTypeAddressString(paramType), fullName);

          assemblyWriter.WriteLine("    /// <summary>");
          assemblyWriter.WriteLine("    /// Use this property within the attributes 'Values' or 'Range' to identify a parameter.");
          assemblyWriter.WriteLine("    /// </summary>");
          // Emitted as a const so that attribute arguments in user code can refer to it.
          assemblyWriter.WriteLine("    public const string AttrUsageId = \"" + id + "\"; ");
        }


        /// <summary>
        /// Builds a dotted full type name, always under the parameter root. "::" becomes "." and
        /// empty namespace or class parts are skipped, e.g. ("", "S", "M_Type") gives
        /// "SysPars.S.M_Type".
        /// </summary>
        string GetSubClassFullName(string paramNamespace, string subClassName, string memberName)
        {
          string fullName = GetRootNamespace(ParamDbType.Parameter) + ".";

          string ns = paramNamespace.Replace("::", ".");

          if (ns.Length > 0)
          {
            fullName += ns + ".";
          }
          if (subClassName.Length > 0)
          {
            fullName += subClassName + ".";
          }
          fullName += memberName;

          return fullName;
        }

        Type GetSelectorType(ISelectorSet selectors, string paramName)
        {
          // Returns object for an empty selector set without a message. For unusable selector
          // kinds it also returns object but records an error naming the parameter.
          Type selectorType = typeof(Object);   // unknown, defaut

          if (selectors.Count > 0)
          {
            // Only the first selector's kind is checked; it stands for the whole set.
            switch (selectors.First().SelectorType)
            {
              case SelectorDataType.SelectorInteger: selectorType = typeof(Int32); break;
              case SelectorDataType.SelectorString: selectorType = typeof(String); break;
              case SelectorDataType.SelectorTypeUnspecified: AppMessages.Instance.AddError(String.Format(Resources.SelectorTypeUnspecified, paramName)); break;
              case SelectorDataType.SelectorTypeDependencyUnresolved: AppMessages.Instance.AddError(String.Format(Resources.SelectorTypeDependencyUnresolved, paramName));break;
              case SelectorDataType.SelectorTypeInvalid: AppMessages.Instance.AddError(String.Format(Resources.SelectorTypeInvalid, paramName)); break;
              default: AppMessages.Instance.AddError(String.Format(Resources.SelectorTypeSpecifierUnknown, paramName)); break;
            }
          }
          return selectorType;
        }

        void GenerateValueTable(WrappedType valueType, IValueTable valueTable)
        {
          // Returns without writing anything when the table is null or has no entries.
          if (valueTable == null || valueTable.ValueTableEntries.Count == 0) return;

          foreach (var vt in valueTable.ValueTableEntries)
          {
            // Entries whose text is not a valid identifier are skipped. The value is written
            // verbatim, e.g. text "On" and value 1 as Int32 give "public const System.Int32 On =
            // 1;".
            if (CSharpLanguageHelper.Instance.IsValidName(vt.Text))
            {
              assemblyWriter.WriteLine("    public const " + valueType.FullName + " " + vt.Text + " = " + vt.Value + ";");
            }
          }
        }

        /// <summary>
        /// Writes selector constants and a private _internalAccess dictionary, and appends the
        /// lines that later fill it at runtime to selectorAccessInitCode. A blank line is written
        /// even when the set is empty or of another kind.
        /// </summary>
        void WriteSelectors(ISelectorSet selectors, List<string> selectorAccessInitCode)
        {
          if (selectors.Count > 0)
          {
            switch (selectors.First().SelectorType)
            {
              case SelectorDataType.SelectorInteger: GenerateSelectorInt(selectors, selectorAccessInitCode); break;
              case SelectorDataType.SelectorString: GenerateSelectorString(selectors, selectorAccessInitCode); break;
              default: break;
            }
          }
          assemblyWriter.WriteLine();
        }

        private void GenerateSelectorInt(ISelectorSet selectors, List<string> selectorAccessInitCode)
        {
          assemblyWriter.WriteLine("    // declaration of the INT selector: ");
          foreach (var selector in selectors)
          {
            // Example: a selector with integer value 3 produces the constant IntSel_3 = 3.
            var intName = "IntSel_" + selector.IntegerValue;
            assemblyWriter.WriteLine("    internal const System.Int32 " + intName + " = " + selector.IntegerValue + ";");
          }

          assemblyWriter.WriteLine("    private static System.Collections.Generic.Dictionary<int, string> _internalAccess = new System.Collections.Generic.Dictionary<int, string>();");
          foreach (var selector in selectors)
          {
            // Maps each integer selector to its string form, which is the key the runtime expects.
            selectorAccessInitCode.Add("_internalAccess.Add(" + selector.IntegerValue + ", \"" + selector.ValueAsString + "\");");
          }
        }

        private void GenerateSelectorString(ISelectorSet selectors, List<string> selectorAccessInitCode)
        {
          assemblyWriter.WriteLine("    // declaration of the STRING selector: ");
          foreach (var selector in selectors)
          {
            // MakeDotNetIdentifier forms the constant name, while the constant's value keeps the
            // original selector text.
            assemblyWriter.WriteLine("    internal const string StrSel_" + AssemblyGenerator.MakeDotNetIdentifier(selector.ValueAsString) + " = \"" + selector.ValueAsString + "\";");
          }

          assemblyWriter.WriteLine("    private static System.Collections.Generic.Dictionary<string, string> _internalAccess = new System.Collections.Generic.Dictionary<string, string>();");
          foreach (var selector in selectors)
          {
            // For string selectors, the key and value of each dictionary entry are the same text.
            selectorAccessInitCode.Add("_internalAccess.Add(\"" + selector.ValueAsString + "\", \"" + selector.ValueAsString + "\");");
          }
        }

        /// <summary>
        /// Writes one constructor. The base call always starts with the quoted id; variableType is
        /// appended next and baseParams last, and each is skipped when null or empty. Example:
        /// ("C", "", "X", "listIndex", null, empty) gives internal C() : base("X", listIndex) { }.
        /// </summary>
        public void CreateParameterConstructor(string className, string constrParams, string id, string baseParams, string variableType, List<string> constructorInitCode)
        {
          // Constructors are internal, so code outside the generated assembly obtains instances
          // only through the public factories and singleton members.
          assemblyWriter.WriteLine("    internal " + className + "(" + constrParams + ")");

          assemblyWriter.Write("      : base(\"" + id + "\"");
          if (!String.IsNullOrEmpty(variableType))
            assemblyWriter.Write(", " + variableType);
          if (!String.IsNullOrEmpty(baseParams))
            assemblyWriter.Write(", " + baseParams);
          assemblyWriter.WriteLine(")");

          assemblyWriter.WriteLine("    {");
          foreach (var cic in constructorInitCode) { assemblyWriter.WriteLine("      " + cic); }
          assemblyWriter.WriteLine("    }");
          assemblyWriter.WriteLine();
        }

        /// <summary>
        /// When the name is invalid, nothing is written and false is returned. Callers then skip
        /// both the body and WriteExitClass, so the braces stay paired.
        /// </summary>
        bool WriteInitClass(string className, string baseClassName)
        {
          bool isValid = CSharpLanguageHelper.Instance.IsValidName(className);

          if (isValid)
          {
            assemblyWriter.WriteLine("  public sealed class " + className + " : global::Vector.CANoe.Runtime." + baseClassName);
            assemblyWriter.WriteLine("  {");
            assemblyWriter.WriteLine();
          }
          return isValid;
        }

        /// <summary>
        /// A null or whitespace namespace gives only the root. Example: "A::B" for a parameter
        /// gives "SysPars.A.B".
        /// </summary>
        bool WriteInitNamespace(string paramNamespace, ParamDbType paramDbType)
        {
          string namespaceName = GetRootNamespace(paramDbType);
          if (!string.IsNullOrWhiteSpace(paramNamespace)) { namespaceName += "." + paramNamespace.Replace("::", "."); }

          bool isValid = CSharpLanguageHelper.Instance.IsValidNamespace(namespaceName);

          if (isValid)
          {
            assemblyWriter.WriteLine("namespace " + namespaceName);
            assemblyWriter.WriteLine("{");
            assemblyWriter.WriteLine();
          }
          return isValid;
        }

        string GetRootNamespace(ParamDbType paramDbType)
        {
          return paramDbType == ParamDbType.ControlVariable ? "VarProps" : "SysPars";
        }

        /// <summary>
        /// Values not matched by a case give an empty prefix, so the id would begin with "/".
        /// </summary>
        string GetParamTypeAddressString(ParamDbParamType paramType)
        {
          var addressString = "";
          switch (paramType)
          {
            case ParamDbParamType.ControlVariable: addressString = "CV"; break;
            case ParamDbParamType.Parameter: addressString = "Par"; break;
            case ParamDbParamType.ParameterList: addressString = "PaL"; break;
            case ParamDbParamType.ParameterStruct: addressString = "PaS"; break;
            case ParamDbParamType.ParameterStructList: addressString = "PSL"; break;
          }
          return addressString;
        }

        /// <summary>
        /// Closes the class brace opened by WriteInitClass; call it only after WriteInitClass
        /// returned true.
        /// </summary>
        void WriteExitClass()
        {
          assemblyWriter.WriteLine("  } // class");
          assemblyWriter.WriteLine();
        }

        /// <summary>
        /// Closes the namespace brace opened by WriteInitNamespace.
        /// </summary>
        void WriteExitNamespace()
        {
          assemblyWriter.WriteLine("} // namespace");
          assemblyWriter.WriteLine();
        }


        #endregion PATTERN_GENERATE_METODS
    }
}
