// The start: one command per public call of the type-library generator, with a console message handler.
using System;
using System.Collections.Generic;
using Vector.CANalyzer.TypeLibGenerator;
using Vector.CANoe.TypeLibGenerator;
using Generator = Vector.CANoe.TypeLibGenerator.Generator;

/// <summary>
/// Writes every progress report, warning and error to the console; it never sets Cancel on a
/// report, so it does not stop a run.
/// </summary>
class ConsoleMessageHandler : IMessageHandler
{
  /// <summary>
  /// The format {0,3} right-aligns the percentage in three characters, so a progress of 5 prints as
  /// "[  5%]".
  /// </summary>
  public void OnProgress(ProgressEventArgs e) { Console.WriteLine("[{0,3}%] {1}", e.Progress, e.Message); }
  public void OnWarning(string message) { Console.WriteLine("warning: " + message); }
  public void OnError(string message) { Console.WriteLine("error: " + message); }
}

static class Program
{
  const string Usage = @"usage: dotnet run --project example -- [--force] COMMAND ARGUMENTS
Lists are comma-separated. --force generates even where a library is up to date.
  sv FILES                          GenerateSVTypeLibraries: a library beside each .vsysvar file
  svex FILES OUTPUTS                GenerateSVTypeLibrariesEx
  primary GENERATE STORAGE OUTPUTS  GeneratePrimarySVTypeLibraries
  testsv FILE OUTPUT                GenerateTestSysVarTypeLibrary
  check FILES [OUTPUTS]             IsLibraryGenerationNecessary
  params DATABASES OUTPUT           GenerateParamsTypeLibraries: .vparam and control-variable databases
  db DBC_FILE [OUTPUT]              GenerateDatabaseTypeLibrary: the environment variables of a .dbc file";

  static int Main(string[] args)
  {
    List<string> words = new List<string>(args);
    // List.Remove takes out only the first "--force" and returns whether it found one, so the flag
    // may stand anywhere among the arguments.
    Generator generator = new Generator(new ConsoleMessageHandler()) { ForceGeneration = words.Remove("--force") };
    if (words.Count < 2)
    {
      Console.WriteLine(Usage);
      // With no arguments the usage is a normal exit (0); a single word, such as a command with no
      // arguments, exits with 2.
      return words.Count == 0 ? 0 : 2;
    }
    // Splits argument i at its commas. A position past the end gives null, so "check a.vsysvar"
    // passes null as the outputs.
    Func<int, IList<string>> list = i => i < words.Count ? words[i].Split(',') : null;
    try
    {
      object result;
      switch (words[0])
      {
        case "sv": result = generator.GenerateSVTypeLibraries(list(1)); break;
        case "svex": result = generator.GenerateSVTypeLibrariesEx(list(1), list(2)); break;
        case "primary": result = generator.GeneratePrimarySVTypeLibraries(list(1), list(2), list(3), SysVarGenType.SystemVariables); break;
        // words[2] is indexed directly, so "testsv" or "params" with only one argument throws
        // ArgumentOutOfRangeException, which the catch below turns into exit code 1.
        case "testsv": result = generator.GenerateTestSysVarTypeLibrary(words[1], words[2]); break;
        case "check": result = generator.IsLibraryGenerationNecessary(list(1), list(2)); break;
        case "params": result = generator.GenerateParamsTypeLibraries(list(1), words[2]); break;
        // Without a third word the output name stays null.
        case "db": result = generator.GenerateDatabaseTypeLibrary(new DatabaseInformation { File = words[1], OutputFileName = words.Count > 2 ? words[2] : null }); break;
        default: Console.WriteLine(Usage); return 2;
      }
      Console.WriteLine("result: " + result);
      return 0;
    }
    catch (Exception e) when (e is GeneratorException || e is ArgumentOutOfRangeException)
    {
      Console.WriteLine(e.GetType().Name + ": " + e.Message);
      return 1;
    }
  }
}
