// Stand-in for the base type-library generator (Vector.CANalyzer.TypeLibGenerator): writes the C# source of
// one type library; the emitters write the members that every generated accessor class shares.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Vector.CANalyzer.TypeLibGenerator
{
  /// <summary>A database value table: descriptions of integer values.</summary>
  public class DBValueTableInfo
  {
    public List<KeyValuePair<long, string>> Entries { get; } = new List<KeyValuePair<long, string>>();
  }

  public class AssemblyGenerator : IDisposable
  {
    private readonly string mSourceFile;

    /// <summary>The source is written next to the output, as "output.cs".</summary>
    public AssemblyGenerator(string outputFile, DotNetVersionType dotnetVersion)
    {
      DotNetVersion = dotnetVersion;
      mSourceFile = outputFile + ".cs";
      assemblyWriter = new StreamWriter(mSourceFile);
      assemblyWriter.WriteLine("// Type library for " + GetProductName() + ", written by the type-library generator.");
      assemblyWriter.WriteLine("// Changes are lost when it is generated again.");
      assemblyWriter.WriteLine("using System;");
      assemblyWriter.WriteLine();
    }

    public DotNetVersionType DotNetVersion { get; }

    public StreamWriter assemblyWriter { get; private set; }

    protected virtual string GetProductName() { return "CANalyzer"; }

    /// <summary>Writes the class of one environment variable; the caller has opened its namespace block.</summary>
    protected internal virtual void GenerateEV(string name, string ID, int valueType, DBValueTableInfo tableInfo) { }

    /// <summary>Closes the source and returns its path; dependencies are the runtime that it compiles against.</summary>
    public string FinishGeneration(out string[] dependencies)
    {
      assemblyWriter.Dispose();
      assemblyWriter = null;
      string directory = Path.GetDirectoryName(typeof(AssemblyGenerator).Assembly.Location);
      dependencies = new[] { Path.Combine(directory, "Vector." + GetProductName() + ".Runtime.dll") };
      return mSourceFile;
    }

    public void Dispose()
    {
      assemblyWriter?.Dispose();
    }

    /// <summary>
    /// Replaces what C# does not allow in a name with '_' and puts '_' before a leading digit. A namespace
    /// keeps its dots, and its "::" separators become dots.
    /// </summary>
    public static string MakeDotNetIdentifier(string name, bool isNamespace = false)
    {
      if (string.IsNullOrEmpty(name))
        return string.Empty;
      if (isNamespace)
        name = name.Replace("::", ".");

      StringBuilder sb = new StringBuilder();
      bool partStart = true;
      foreach (char c in name)
      {
        if (isNamespace && c == '.')
        {
          sb.Append(c);
          partStart = true;
          continue;
        }
        if (partStart && char.IsDigit(c))
          sb.Append('_');
        sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
        partStart = false;
      }
      return sb.ToString();
    }

    /// <summary>A C# keyword gets '@', so it can stand as a name.</summary>
    public static string GetMaskedString(string name)
    {
      return CSharpLanguageHelper.IsKeyword(name) ? "@" + name : name;
    }

    /// <summary>
    /// Splits "A::B::Name" into the namespace A.B under rootNamespace and the class name, which it returns.
    /// With writeNamespace the namespace block is opened; its closing brace is the caller's.
    /// </summary>
    public string CreateNamespace(string name, string rootNamespace, bool writeNamespace)
    {
      string qualified = name.Replace("::", ".");
      int dot = qualified.LastIndexOf('.');
      string nameSpace = rootNamespace;
      if (dot > 0)
        nameSpace += (string.IsNullOrEmpty(nameSpace) ? "" : ".") + qualified.Substring(0, dot);
      if (writeNamespace && !string.IsNullOrEmpty(nameSpace))
      {
        assemblyWriter.WriteLine("namespace " + MakeDotNetIdentifier(nameSpace, true));
        assemblyWriter.WriteLine("{");
      }
      return MakeDotNetIdentifier(qualified.Substring(dot + 1));
    }

    public void CreateConstructor(string className, string id, string name)
    {
      assemblyWriter.WriteLine("    private " + className + "()");
      assemblyWriter.WriteLine("      : base(\"" + id + "\", \"" + name + "\")");
      assemblyWriter.WriteLine("    {");
      assemblyWriter.WriteLine("    }");
      assemblyWriter.WriteLine();
    }

    public void CreateDelegate(string name)
    {
      assemblyWriter.WriteLine("    public event System.EventHandler " + name + ";");
      assemblyWriter.WriteLine();
    }

    /// <summary>A lazily created Instance; an invalidatable one is dropped by DoInvalidateInstance.</summary>
    public void CreateSingletonMechanism(string className, AccessorEnum accessor, bool invalidatable = false)
    {
      assemblyWriter.WriteLine("    private static " + className + " sInstance;");
      assemblyWriter.WriteLine("    " + GetAccessor(accessor) + " static " + className + " Instance");
      assemblyWriter.WriteLine("    {");
      assemblyWriter.WriteLine("      get { if (sInstance == null) sInstance = new " + className + "(); return sInstance; }");
      assemblyWriter.WriteLine("    }");
      if (invalidatable)
        assemblyWriter.WriteLine("    protected override void DoInvalidateInstance() { sInstance = null; }");
      assemblyWriter.WriteLine();
    }

    /// <summary>The static property reads and writes through the runtime's Get/Set{accessorName}.</summary>
    public void CreateValueProperty(string propertyName, string accessorName, string typeName, bool isReadOnly)
    {
      assemblyWriter.WriteLine("    public static " + typeName + " " + propertyName);
      assemblyWriter.WriteLine("    {");
      assemblyWriter.WriteLine("      get { return Instance.Get" + accessorName + "(); }");
      if (!isReadOnly)
        assemblyWriter.WriteLine("      set { Instance.Set" + accessorName + "(value); }");
      assemblyWriter.WriteLine("    }");
      assemblyWriter.WriteLine("    public " + typeName + " TypedValue { get { return Get" + accessorName + "(); } }");
      assemblyWriter.WriteLine();
    }

    public void CreateFunctionGetValue(Type returnType, string propertyName, string functionName)
    {
      assemblyWriter.WriteLine("    public static " + returnType.FullName + " " + functionName + "() { return " + propertyName + "; }");
    }

    /// <summary>A getter returning the implementation expression; a static one reads it through Instance.</summary>
    public void CreateFunctionGet(AccessorEnum accessor, ConstStaticEnum constStatic, string returnType, string signature, string implementation)
    {
      string instance = constStatic == ConstStaticEnum.Const ? "Instance." : "";
      CreateFunctionGetWithImpl(accessor, constStatic, returnType, signature, "return " + instance + implementation + ";");
    }

    public void CreateFunctionGetWithImpl(AccessorEnum accessor, ConstStaticEnum constStatic, string returnType, string signature, string body)
    {
      string modifier = constStatic == ConstStaticEnum.Const ? " static " : " ";
      assemblyWriter.WriteLine("    " + GetAccessor(accessor) + modifier + returnType + " " + signature + " { " + body + " }");
    }

    public void CreatePublicStaticFunctionGet(Type returnType, string signature, string implementation)
    {
      CreatePublicStaticFunctionGet(returnType.FullName, signature, implementation);
    }

    public void CreatePublicStaticFunctionGet(string returnType, string signature, string implementation)
    {
      CreateFunctionGet(AccessorEnum.Public, ConstStaticEnum.Const, returnType, signature, implementation);
    }

    public void CreatePublicStaticFunctionGetWithImpl(string returnType, string signature, string body)
    {
      CreateFunctionGetWithImpl(AccessorEnum.Public, ConstStaticEnum.Const, returnType, signature, body);
    }

    /// <summary>A constant for each description that can stand as a name other than the class's; the first of repeated ones.</summary>
    public void GenerateNestedValueTable(DBValueTableInfo tableInfo, string className)
    {
      if (tableInfo == null)
        return;
      HashSet<string> names = new HashSet<string> { className };
      foreach (KeyValuePair<long, string> entry in tableInfo.Entries)
      {
        if (Microsoft.CodeAnalysis.CSharp.SyntaxFacts.IsValidIdentifier(entry.Value) && names.Add(entry.Value))
          assemblyWriter.WriteLine("    public const System.Int64 " + GetMaskedString(entry.Value) + " = " + entry.Key + ";");
      }
      assemblyWriter.WriteLine();
    }

    private static string GetAccessor(AccessorEnum accessor)
    {
      return accessor == AccessorEnum.Internal ? "internal" : "public";
    }
  }
}
