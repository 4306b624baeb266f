// Stand-in for the host's system-variable persistency (Vector.CANoe.SystemVariables.Persistency): reads
// .vsysvar XML files into one namespace tree; the format is laid out in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Vector.CANoe.SystemVariables.Persistency
{
  public class SVPersistencyException : Exception
  {
    public SVPersistencyException(string message, Exception innerException = null) : base(message, innerException) { }
  }

  public static class SystemVariablesReader
  {
    private static readonly Dictionary<string, SVDataType> sTypes = new Dictionary<string, SVDataType>
    {
      { "int", SVDataType.svLongType }, { "longlong", SVDataType.svLongLongType }, { "float", SVDataType.svDoubleType },
      { "string", SVDataType.svStringType }, { "intarray", SVDataType.svIntArrayType },
      { "floatarray", SVDataType.svDoubleArrayType }, { "data", SVDataType.svDataType },
      { "struct", SVDataType.svStructType }, { "genericarray", SVDataType.svGenericArrayType },
    };

    /// <summary>
    /// Reads every file into one tree; namespaces of the same name are merged, and each variable carries
    /// the handle given for its file.
    /// </summary>
    public static INamespace ReadFiles(string[] files, int[] clientHandles)
    {
      Namespace root = new Namespace { Name = "" };
      for (int i = 0; i < files.Length; i++)
      {
        try
        {
          XElement xml = XDocument.Load(files[i]).Root;
          if (xml.Name.LocalName != "systemvariables")
            throw new FormatException("the root element is not <systemvariables>");
          ReadNamespace(xml, root, clientHandles[i]);
        }
        catch (Exception e) when (e is IOException || e is XmlException || e is FormatException || e is UnauthorizedAccessException)
        {
          throw new SVPersistencyException("Cannot read system variable file '" + files[i] + "': " + e.Message, e);
        }
      }
      return root;
    }

    private static void ReadNamespace(XElement xml, Namespace nameSpace, int clientHandle)
    {
      foreach (XElement child in xml.Elements())
      {
        switch (child.Name.LocalName)
        {
          case "namespace":
            string name = (string)child.Attribute("name") ?? "";
            Namespace sub = nameSpace.SubnamespaceList.Find(n => n.Name == name);
            if (sub == null)
            {
              sub = new Namespace { Name = name };
              nameSpace.SubnamespaceList.Add(sub);
            }
            ReadNamespace(child, sub, clientHandle);
            break;
          case "variable":
            Element variable = ReadElement(child);
            variable.ClientHandle = clientHandle;
            nameSpace.VariableList.Add(variable);
            break;
          case "struct":
            Struct svStruct = new Struct { Name = (string)child.Attribute("name") ?? "" };
            foreach (XElement member in child.Elements("structMember"))
              svStruct.MemberList.Add(ReadElement(member));
            nameSpace.StructList.Add(svStruct);
            break;
        }
      }
    }

    private static Element ReadElement(XElement xml)
    {
      string name = (string)xml.Attribute("name") ?? "";
      SVDataType dataType;
      if (!sTypes.TryGetValue((string)xml.Attribute("type") ?? "", out dataType))
        throw new FormatException("'" + name + "' has no known type: '" + (string)xml.Attribute("type") + "'");

      Element element = new Element
      {
        Name = name,
        DataType = dataType,
        IsSigned = (bool?)xml.Attribute("isSigned") ?? true,
        ReadOnly = (bool?)xml.Attribute("readOnly") ?? false,
        IsHidden = (bool?)xml.Attribute("hidden") ?? false,
        BitCount = (int?)xml.Attribute("bitcount") ?? (dataType == SVDataType.svLongLongType ? 64 : 32),
        StructDefinition = (string)xml.Attribute("structDefinition"),
        MinArrayLength = (int?)xml.Attribute("minArrayLength") ?? 0,
        MaxArrayLength = (int?)xml.Attribute("maxArrayLength") ?? 0,
      };

      XElement prototype = xml.Element("element");
      if (prototype != null)
        element.ArrayElementPrototype = ReadElement(prototype);
      else if (dataType == SVDataType.svGenericArrayType)
        throw new FormatException("generic array '" + name + "' has no <element>");
      if (dataType == SVDataType.svStructType && string.IsNullOrEmpty(element.StructDefinition))
        throw new FormatException("struct '" + name + "' has no structDefinition");

      XElement valueTable = xml.Element("valuetable");
      if (valueTable != null)
      {
        ValueTable table = new ValueTable();
        foreach (XElement entry in valueTable.Elements("valuetableentry"))
          table.Entries.Add(new ValueTableEntry { LowerBound = (long)entry.Attribute("value"), Description = (string)entry.Attribute("description") ?? "" });
        element.ValueTable = table;
      }
      return element;
    }
  }
}
