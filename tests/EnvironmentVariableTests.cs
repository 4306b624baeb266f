/*
 * Runs database type-library generation on .dbc files through
 * Generator.GenerateDatabaseTypeLibrary. Each test then checks the result code or the exception,
 * and uses reflection on the written assembly to see which classes exist and what their constants,
 * ids and TypedValue types are.
 */
using System.Linq;
using System.Reflection;
using Vector.CANalyzer.TypeLibGenerator;
using Xunit;

namespace Vector.CANoe.TypeLibGenerator.Tests
{
  public class EnvironmentVariableTests : GeneratorTestBase
  {
    [Fact]
    public void DatabaseLibraryHoldsAClassForEachEnvironmentVariable()
    {
      var database = new DatabaseInformation { File = InFolder("Vehicle.dbc") };

      Assert.Equal(GenerationResult.Success, Generator.GenerateDatabaseTypeLibrary(database));

      // Classes are picked by the simple name of their direct base type, and sorting the keys
      // below makes the assembly's type order irrelevant.
      var classes = Load(InFolder("Vehicle.dll")).GetTypes().Where(t => t.BaseType.Name == "EnvironmentVariable").ToDictionary(t => t.Name);
      Assert.Equal(new[] { "BatteryVoltage", "DisplayText", "Ignition", "RawFrame" }, classes.Keys.OrderBy(n => n));
      Assert.Equal(0L, Constant(classes["Ignition"], "Off"));
      Assert.Equal(1L, Constant(classes["Ignition"], "On"));
      Assert.Equal("envVar://Ignition", IdOf(classes["Ignition"]));
      Assert.Equal(typeof(byte[]), classes["RawFrame"].GetProperty("TypedValue").PropertyType);
      Assert.Equal(typeof(double), classes["BatteryVoltage"].GetProperty("TypedValue").PropertyType);
      Assert.Equal(GenerationResult.Failure, Generator.GenerateDatabaseTypeLibrary(database));
    }

    [Fact]
    public void UnsupportedValueTypeIsReportedOnceAndGetsNoClass()
    {
      // In DBC the field after the colon is the value type. Strange uses 4, which the test treats
      // as unsupported, while Normal uses 0 and must still get a class.
      string file = Write("Odd.dbc", "EV_ Strange: 4 [0|1] \"\" 0 1 DUMMY_NODE_VECTOR0 Vector__XXX;\nEV_ Normal: 0 [0|1] \"\" 0 2 DUMMY_NODE_VECTOR0 Vector__XXX;\n");

      var error = Assert.Throws<GenerationParserException>(() => Generator.GenerateDatabaseTypeLibrary(new DatabaseInformation { File = file }));

      // Exactly one error is counted and one is reported, yet Odd.dll is still written. The bad
      // variable is left out rather than stopping the whole library.
      Assert.Equal(1, error.ErrorCount);
      Assert.Single(Handler.Errors);
      Assembly library = Load(InFolder("Odd.dll"));
      Assert.NotNull(library.GetType("Odd.Normal"));
      Assert.Null(library.GetType("Odd.Strange"));
    }

    [Fact]
    public void MissingDatabaseFails()
    {
      // A missing input file is reported by throwing, not through a GenerationResult.
      Assert.Throws<GeneratorException>(() => Generator.GenerateDatabaseTypeLibrary(new DatabaseInformation { File = InFolder("None.dbc") }));
    }
  }
}
