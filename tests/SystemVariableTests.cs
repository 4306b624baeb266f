/*
 * Covers system variable libraries in three forms: one library written beside each input file, a
 * primary library that also draws struct definitions from storage files, and a test-variable
 * library with its own id scheme. Other tests write small XML inputs to check naming rules for
 * namespaces, value tables and variable names, and how unreadable input and cancellation end a
 * run. Results are checked by loading the DLL and reading its types, constants and the Id held by
 * each class's singleton.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Vector.CANalyzer.TypeLibGenerator;
using Xunit;

namespace Vector.CANoe.TypeLibGenerator.Tests
{
  public class SystemVariableTests : GeneratorTestBase
  {
    [Fact]
    public void SVTypeLibrariesAreWrittenBesideEachFile()
    {
      // This method returns a bool, not a GenerationResult; each input gets a DLL of the same base
      // name in its own folder, so Vehicle.vsysvar yields Vehicle.dll.
      Assert.True(Generator.GenerateSVTypeLibraries(new[] { InFolder("Vehicle.vsysvar"), InFolder("Types.vsysvar") }));

      Assembly library = Load(InFolder("Vehicle.dll"));
      System.Type gear = library.GetType("Vehicle.Gear");
      Assert.Equal("sysVar://Vehicle::Gear", IdOf(gear));
      // Value table entries become constants, and negative values are kept, as Reverse = -1 shows.
      Assert.Equal(-1, Constant(gear, "Reverse"));
      Assert.NotNull(library.GetType("Vehicle.Position+X_Type"));
      Assert.True(File.Exists(InFolder("Types.dll")));
      Assert.Empty(Handler.Errors);
    }

    [Fact]
    public void PrimaryLibraryTakesStructsFromStorageFilesAndIsSkippedWhileUpToDate()
    {
      string output = InFolder("Primary.dll");
      var generate = new[] { InFolder("Vehicle.vsysvar") };
      var storage = new[] { InFolder("Types.vsysvar") };

      // Only Vehicle.vsysvar is generated; Types.vsysvar is passed as storage, so its structs fill
      // in Vehicle types while no Types.dll is written, as checked below.
      Assert.Equal(GenerationResult.Success, Generator.GeneratePrimarySVTypeLibraries(generate, storage, new[] { output }, SysVarGenType.SystemVariables));
      Assembly library = Load(output);
      System.Type position = library.GetType("Vehicle.Position");
      // Each struct member becomes a nested class named after the member plus _Type, compared here
      // in sorted order.
      Assert.Equal(new[] { "Quality_Type", "X_Type", "Y_Type" }, position.GetNestedTypes().Select(t => t.Name).OrderBy(n => n));
      System.Type quality = library.GetType("Vehicle.Position+Quality_Type");
      // Good is read through the Instance singleton and compared with 1u, so its value is an
      // unsigned integer.
      Assert.Equal(1u, quality.GetField("Good").GetValue(quality.GetProperty("Instance").GetValue(null)));
      // An array of structs nests its element members under ArrayElementsAccessType and
      // ArrayElementType0, and the array class implements IDynamicArray.
      Assert.NotNull(library.GetType("Vehicle.Track+ArrayElementsAccessType+ArrayElementType0+Y_Type"));
      Assert.Contains(library.GetType("Vehicle.Track").GetInterfaces(), i => i.Name == "IDynamicArray");
      Assert.False(File.Exists(InFolder("Types.dll")));
      Assert.Empty(Handler.Warnings);

      // Right after a successful run no regeneration is needed, and a run without the force flag
      // returns Failure.
      Assert.False(Generator.IsLibraryGenerationNecessary(generate, new[] { output }));
      Assert.Equal(GenerationResult.Failure, Generator.GeneratePrimarySVTypeLibraries(generate, storage, new[] { output }, SysVarGenType.SystemVariables));
      Generator.ForceGeneration = true;
      Assert.Equal(GenerationResult.Success, Generator.GeneratePrimarySVTypeLibraries(generate, storage, new[] { output }, SysVarGenType.SystemVariables));
      // Cleared before the file change below, so the final check runs without the force flag.
      Generator.ForceGeneration = false;

      // Appending an XML comment changes the file but not any variable, yet the check turns true.
      File.AppendAllText(generate[0], "<!-- changed -->");
      Assert.True(Generator.IsLibraryGenerationNecessary(generate, new[] { output }));
    }

    [Fact]
    public void TestSystemVariablesGetTheirSchemeAndAMissingStructIsWarnedOf()
    {
      string output = InFolder("Test.dll");
      // No storage files are passed, so the Position struct cannot be resolved; generation still
      // succeeds and a warning names it.
      Assert.Equal(GenerationResult.Success, Generator.GenerateTestSysVarTypeLibrary(InFolder("Vehicle.vsysvar"), output));

      Assert.Equal("testsysVar://Vehicle::Gear", IdOf(Load(output).GetType("Vehicle.Gear")));
      Assert.Contains(Handler.Warnings, w => w.Contains("'Position'"));
    }

    [Fact]
    public void UnnamedNamespaceAddsNothingToThePath()
    {
      // The inner namespace has an empty name and holds B.
      string file = Write("Nested.vsysvar", @"<systemvariables><namespace name='Outer'>
        <namespace name=''><variable name='B' type='int'/></namespace><variable name='A' type='int'/>
        </namespace></systemvariables>");

      Assert.True(Generator.GenerateSVTypeLibraries(new[] { file }));

      Assembly library = Load(InFolder("Nested.dll"));
      // B gets the same path as A: the empty namespace adds neither a dot to the type name nor a
      // :: segment to the id.
      Assert.Equal("sysVar://Outer::B", IdOf(library.GetType("Outer.B")));
      Assert.Equal("sysVar://Outer::A", IdOf(library.GetType("Outer.A")));
    }

    [Fact]
    public void ValueTablesDropRepeatedAndUnusableNamesAndMaskKeywords()
    {
      string file = Write("Rules.vsysvar", @"<systemvariables><namespace name='N'>
        <variable name='Value' type='longlong'><valuetable>
          <valuetableentry value='1' description='Low'/><valuetableentry value='2' description='Low'/>
          <valuetableentry value='3' description='class'/><valuetableentry value='4' description='Not usable'/>
          <valuetableentry value='5' description='Value_'/><valuetableentry value='6' description='Ok'/>
        </valuetable></variable></namespace></systemvariables>");

      Assert.True(Generator.GenerateSVTypeLibraries(new[] { file }));

      // The variable named Value is emitted as type Value_.
      System.Type type = Load(InFolder("Rules.dll")).GetType("N.Value_");
      var constants = type.GetFields().Where(f => f.IsLiteral).ToDictionary(f => f.Name, f => f.GetRawConstantValue());
      // Of six entries only two remain: both Low entries are dropped because the name repeats, Not
      // usable contains a space, and Value_ equals the type's own name. class keeps its name, and
      // the values are long because the variable is longlong.
      Assert.Equal(new Dictionary<string, object> { { "class", 3L }, { "Ok", 6L } }, constants);
    }

    [Fact]
    public void InvalidNamesUnreadableFilesAndCancelingEndTheRun()
    {
      // A variable named with a keyword is an error that throws, unlike a value table entry named
      // class.
      string keyword = Write("Keyword.vsysvar", "<systemvariables><namespace name='N'><variable name='class' type='int'/></namespace></systemvariables>");
      Assert.Throws<GeneratorException>(() => Generator.GenerateSVTypeLibraries(new[] { keyword }));
      Assert.Contains(Handler.Errors, e => e.Contains("'class'"));

      string notXml = Write("Broken.vsysvar", "this is not XML");
      // The exception message must name the file that could not be read.
      var error = Assert.Throws<GeneratorException>(() => Generator.GenerateSVTypeLibraries(new[] { notXml }));
      Assert.Contains("Broken.vsysvar", error.Message);

      Handler.CancelOnReport = true;
      // With cancellation on, GenerateSVTypeLibrariesEx with null as its second argument returns
      // Canceled, and no Vehicle.dll is left behind.
      Assert.Equal(GenerationResult.Canceled, Generator.GenerateSVTypeLibrariesEx(new[] { InFolder("Vehicle.vsysvar") }, null));
      Assert.False(File.Exists(InFolder("Vehicle.dll")));
    }
  }
}
