// Strongly-typed access to Resources.resx.
using System.Globalization;
using System.Resources;

namespace Vector.CANoe.TypeLibGenerator.Properties
{
  internal class Resources
  {
    private static ResourceManager sResourceManager;

    internal static ResourceManager ResourceManager
    {
      get
      {
        if (sResourceManager == null)
          sResourceManager = new ResourceManager("Vector.CANoe.TypeLibGenerator.Properties.Resources", typeof(Resources).Assembly);
        return sResourceManager;
      }
    }

    internal static CultureInfo Culture { get; set; }

    internal static string StructDefinitionNotFound { get { return ResourceManager.GetString("StructDefinitionNotFound", Culture); } }
    internal static string WrongEnvVarValueType { get { return ResourceManager.GetString("WrongEnvVarValueType", Culture); } }
    internal static string ParameterTechnicalValueUnsupported { get { return ResourceManager.GetString("ParameterTechnicalValueUnsupported", Culture); } }
    internal static string SelectorNotDefinedOrInvalid { get { return ResourceManager.GetString("SelectorNotDefinedOrInvalid", Culture); } }
    internal static string SelectorTypeUnspecified { get { return ResourceManager.GetString("SelectorTypeUnspecified", Culture); } }
    internal static string SelectorTypeDependencyUnresolved { get { return ResourceManager.GetString("SelectorTypeDependencyUnresolved", Culture); } }
    internal static string SelectorTypeInvalid { get { return ResourceManager.GetString("SelectorTypeInvalid", Culture); } }
    internal static string SelectorTypeSpecifierUnknown { get { return ResourceManager.GetString("SelectorTypeSpecifierUnknown", Culture); } }
  }
}
