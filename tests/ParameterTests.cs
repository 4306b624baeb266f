/*
 * Drives the generator's parameter path end to end: each test builds libraries from sample
 * parameter and control variable databases in the base class's temporary folder. It then checks
 * the result codes, the types and constants of the loaded assembly, and the messages gathered by
 * the recording handler. A second run on the same output returns Failure until ForceGeneration is
 * set.
 */
using System.Linq;
using System.Reflection;
using Vector.CANalyzer.TypeLibGenerator;
using Xunit;

namespace Vector.CANoe.TypeLibGenerator.Tests
{
  public class ParameterTests : GeneratorTestBase
  {
    [Fact]
    public void ParameterLibraryHoldsParametersControlVariablesAndExceptionsAndCanBeMadeAgain()
    {
      string output = InFolder("Params.dll");
      var databases = new[] { InFolder("Vehicle.vparam"), InFolder("Vehicle.vcvar") };

      Assert.Equal(GenerationResult.Success, Generator.GenerateParamsTypeLibraries(databases, output));

      Assembly library = Load(output);
      System.Type maxSpeed = library.GetType("SysPars.Vehicle.MaxSpeed");
      // The usage id prefix tells the kinds apart: Par/ for MaxSpeed, CV/ for the control variable
      // and PaL/ for Ratios, as the assertions below check.
      Assert.Equal("Par/Vehicle::MaxSpeed", Constant(maxSpeed, "AttrUsageId"));
      Assert.Equal(200, Constant(maxSpeed, "Fast"));
      System.Type variant = library.GetType("VarProps.Vehicle.Variant");
      Assert.Equal("CV/Vehicle::Variant", Constant(variant, "AttrUsageId"));
      // Unlike a system variable id, the control variable's runtime id carries no scheme, only
      // namespace::name.
      Assert.Equal("Vehicle::Variant", IdOf(variant));
      Assert.Equal("PaL/Vehicle::Ratios", Constant(library.GetType("SysPars.Vehicle.Ratios"), "AttrUsageId"));
      // Reflection separates a nested type with a plus sign, so Max_Type is a class inside Limits.
      Assert.NotNull(library.GetType("SysPars.Vehicle.Limits+Max_Type"));
      Assert.NotNull(library.GetType("SysPars.Vehicle.Stages").GetMethod("GetStructList"));
      // The Type array selects the GetValue overload that takes a single int.
      Assert.NotNull(library.GetType("SysPars.Vehicle.Label").GetMethod("GetValue", new[] { typeof(int) }));
      Assert.Equal("ParameterTypeLibException", library.GetType("SelectorAccessException").BaseType.Name);

      // The same inputs and output give Failure on the repeat run; with ForceGeneration true the
      // third run succeeds again.
      Assert.Equal(GenerationResult.Failure, Generator.GenerateParamsTypeLibraries(databases, output));
      Generator.ForceGeneration = true;
      Assert.Equal(GenerationResult.Success, Generator.GenerateParamsTypeLibraries(databases, output));
      Assert.Empty(Handler.Errors);
    }

    [Fact]
    public void MissingUnreadableAndInvalidDatabasesFailAndCancelingEndsTheRun()
    {
      string output = InFolder("Params.dll");
      // A missing input path is reported by throwing, not by a result code.
      var missing = Assert.Throws<GeneratorException>(() => Generator.GenerateParamsTypeLibraries(new[] { InFolder("None.vparam") }, output));
      Assert.StartsWith("database file not found", missing.Message);

      // The extension is upper case here, yet the parameter database message is still expected.
      string notXml = Write("Broken.VPARAM", "not XML");
      var unreadable = Assert.Throws<GeneratorException>(() => Generator.GenerateParamsTypeLibraries(new[] { notXml }, output));
      Assert.StartsWith("Could not open parameter database: '" + notXml + "': ", unreadable.Message);
      // The message must run past the quoted path, so some reason text follows the colon.
      Assert.True(unreadable.Message.Length > ("Could not open parameter database: '" + notXml + "': ").Length);

      string notCtrlVars = Write("Broken.vcvar", "not XML");
      var ctrlVars = Assert.Throws<GeneratorException>(() => Generator.GenerateParamsTypeLibraries(new[] { notCtrlVars }, output));
      Assert.StartsWith("Could not open control variable database", ctrlVars.Message);

      // The XML is well formed but the selector type is not recognised, which throws a different
      // exception type and also reports an error naming 'P'.
      string invalidSelector = Write("Selector.vparam", @"<parameters>
        <parameter name='P' valueType='Integer' technicalType='Int32'><selector type='TypeInvalid' value='1'/></parameter></parameters>");
      Assert.Throws<GenerationParserException>(() => Generator.GenerateParamsTypeLibraries(new[] { invalidSelector }, output));
      Assert.Contains(Handler.Errors, e => e.Contains("'P'") && e.Contains("invalid"));

      // The handler now sets Cancel on every progress event, and the run returns Canceled instead
      // of throwing or returning Success.
      Handler.CancelOnReport = true;
      Generator.ForceGeneration = true;
      Assert.Equal(GenerationResult.Canceled, Generator.GenerateParamsTypeLibraries(new[] { InFolder("Vehicle.vparam") }, output));
    }
  }
}
