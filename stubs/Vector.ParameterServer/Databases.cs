// Stand-in for the parameter server module (Vector.ParameterServer): the databases and what they hold,
// read from XML; the formats are laid out in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Vector.ParameterServer
{
  internal class ValueTable : IValueTable
  {
    public IList<ParameterValueTableEntry> ValueTableEntries { get; } = new List<ParameterValueTableEntry>();
  }

  internal class Selector : ISelector
  {
    public SelectorDataType SelectorType { get; set; }
    public int IntegerValue { get; set; }
    public string ValueAsString { get; set; }
  }

  internal class SelectorSet : List<ISelector>, ISelectorSet { }

  internal class ParameterObject : IParameterObject
  {
    public string Name { get; set; }
    public string Namespace { get; set; }
    public string FullyQualifiedName { get; set; }
    public IValueTable ValueTable { get; set; }
  }

  internal class ControlVariable : ParameterObject, IControlVariable
  {
    public CtrlVarValueType ValueType { get; set; }
  }

  internal class ScalarParameter : ParameterObject
  {
    public ParameterValueType ValueType { get; set; }
    public TechnicalParameterValueType TechnicalValueType { get; set; }
    public ISelectorSet Selectors { get; set; }
    public bool IsDependentOnControlVariable { get; set; }
    public bool HasFixedDefaultSelector { get; set; }
  }

  internal class Parameter : ScalarParameter, IParameter { }
  internal class ParameterList : ScalarParameter, IParameterList { }
  internal class ParameterStruct : ParameterObject, IParameterStruct { public IList<IParameter> Parameters { get; } = new List<IParameter>(); }
  internal class ParameterStructList : ParameterObject, IParameterStructList { public IList<IParameterList> ParameterLists { get; } = new List<IParameterList>(); }

  /// <summary>A database file read at opening; Error says why it could not be read.</summary>
  internal abstract class Database : IDatabase
  {
    internal string Error { get; }

    protected Database(string file)
    {
      try
      {
        Read(XDocument.Load(file).Root);
      }
      catch (Exception e) when (e is IOException || e is XmlException || e is FormatException || e is ArgumentException || e is UnauthorizedAccessException)
      {
        Error = e.Message;
      }
    }

    protected abstract void Read(XElement root);

    public string GetFormattedErrorString(int errorNumber)
    {
      return errorNumber == 1 ? Error : null;
    }

    protected static T Read<T>(XElement xml, ParameterObject parent) where T : ParameterObject, new()
    {
      string name = (string)xml.Attribute("name");
      if (string.IsNullOrEmpty(name))
        throw new FormatException("<" + xml.Name.LocalName + "> has no name");
      string nameSpace = (string)xml.Attribute("namespace") ?? parent?.Namespace ?? "";
      T item = new T { Name = name, Namespace = nameSpace, ValueTable = ReadValueTable(xml) };
      if (parent != null)
        item.FullyQualifiedName = parent.FullyQualifiedName + "." + name;
      else
        item.FullyQualifiedName = nameSpace.Length > 0 ? nameSpace + "::" + name : name;
      return item;
    }

    private static IValueTable ReadValueTable(XElement xml)
    {
      ValueTable table = new ValueTable();
      foreach (XElement entry in xml.Elements("valuetableentry"))
        table.ValueTableEntries.Add(new ParameterValueTableEntry { Text = (string)entry.Attribute("text"), Value = (long)entry.Attribute("value") });
      return table;
    }

    /// <summary>An enum member named by the attribute without the member's prefix, as "Integer" for
    /// "kParameterValueTypeInteger".</summary>
    protected static T ParseEnum<T>(XElement xml, string attribute, string prefix, string defaultValue = null) where T : struct
    {
      string value = (string)xml.Attribute(attribute) ?? defaultValue;
      if (value == null)
        throw new FormatException("<" + xml.Name.LocalName + " name=\"" + (string)xml.Attribute("name") + "\"> has no " + attribute);
      return (T)Enum.Parse(typeof(T), prefix + value);
    }
  }

  internal class CtrlVarDB : Database, ICtrlVarDB
  {
    internal readonly List<IControlVariable> ControlVariables = new List<IControlVariable>();

    internal CtrlVarDB(string file) : base(file) { }

    protected override void Read(XElement root)
    {
      foreach (XElement xml in root.Elements("controlVariable"))
      {
        ControlVariable variable = Read<ControlVariable>(xml, null);
        variable.ValueType = ParseEnum<CtrlVarValueType>(xml, "valueType", "kValueType");
        ControlVariables.Add(variable);
      }
    }
  }

  internal class ParameterDB : Database, IParameterDB
  {
    internal readonly List<IParameter> Parameters = new List<IParameter>();
    internal readonly List<IParameterList> ParameterLists = new List<IParameterList>();
    internal readonly List<IParameterStruct> ParameterStructs = new List<IParameterStruct>();
    internal readonly List<IParameterStructList> ParameterStructLists = new List<IParameterStructList>();

    internal ParameterDB(string file) : base(file) { }

    protected override void Read(XElement root)
    {
      foreach (XElement xml in root.Elements())
      {
        switch (xml.Name.LocalName)
        {
          case "parameter": Parameters.Add(ReadScalar<Parameter>(xml, null)); break;
          case "parameterList": ParameterLists.Add(ReadScalar<ParameterList>(xml, null)); break;
          case "parameterStruct":
            ParameterStruct parameterStruct = Read<ParameterStruct>(xml, null);
            foreach (XElement member in xml.Elements("parameter"))
              parameterStruct.Parameters.Add(ReadScalar<Parameter>(member, parameterStruct));
            ParameterStructs.Add(parameterStruct);
            break;
          case "parameterStructList":
            ParameterStructList structList = Read<ParameterStructList>(xml, null);
            foreach (XElement member in xml.Elements("parameterList"))
              structList.ParameterLists.Add(ReadScalar<ParameterList>(member, structList));
            ParameterStructLists.Add(structList);
            break;
        }
      }
    }

    private static T ReadScalar<T>(XElement xml, ParameterObject parent) where T : ScalarParameter, new()
    {
      T parameter = Read<T>(xml, parent);
      parameter.ValueType = ParseEnum<ParameterValueType>(xml, "valueType", "kParameterValueType");
      parameter.TechnicalValueType = ParseEnum<TechnicalParameterValueType>(xml, "technicalType", "kTechnicalValueType", "Unknown");
      parameter.HasFixedDefaultSelector = (bool?)xml.Attribute("fixedDefaultSelector") ?? false;
      parameter.IsDependentOnControlVariable = (bool?)xml.Attribute("dependsOnControlVariable") ?? false;
      SelectorSet selectors = new SelectorSet();
      foreach (XElement selector in xml.Elements("selector"))
      {
        string value = (string)selector.Attribute("value") ?? "";
        int integerValue;
        int.TryParse(value, out integerValue);
        selectors.Add(new Selector { SelectorType = ParseEnum<SelectorDataType>(selector, "type", "Selector"), IntegerValue = integerValue, ValueAsString = value });
      }
      parameter.Selectors = selectors;
      return parameter;
    }
  }
}
