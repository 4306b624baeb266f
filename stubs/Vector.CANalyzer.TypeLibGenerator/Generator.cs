// Stand-in for the base type-library generator (Vector.CANalyzer.TypeLibGenerator): progress, the
// generation id that tells whether a library is up to date, compiling with Roslyn, and the type library
// of a database's environment variables (read from a .dbc file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Vector.CANalyzer.TypeLibGenerator
{
  public static class GeneratorBase
  {
    /// <summary>The id is kept beside the library, in "library.dll.genid".</summary>
    public static void WriteGenerationID(string outputFile, string generationId)
    {
      File.WriteAllText(outputFile + ".genid", generationId);
    }

    internal static string ReadGenerationID(string outputFile)
    {
      return File.Exists(outputFile + ".genid") ? File.ReadAllText(outputFile + ".genid") : null;
    }

    /// <summary>The default library of a source file: its path with the extension .dll.</summary>
    public static string GetAssemblyName(string sourceFile)
    {
      return Path.ChangeExtension(sourceFile, ".dll");
    }
  }

  public class Generator
  {
    private static readonly Lazy<MetadataReference[]> sFrameworkReferences = new Lazy<MetadataReference[]>(() =>
      ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
        .Where(file => Path.GetDirectoryName(file) == Path.GetDirectoryName(RuntimeEnvironment.GetRuntimeDirectory()))
        .Select(file => (MetadataReference)MetadataReference.CreateFromFile(file)).ToArray());

    private readonly IMessageHandler mMessageHandler;
    private bool mCanceled;

    public Generator(IMessageHandler messageHandler)
    {
      mMessageHandler = messageHandler;
    }

    /// <summary>Generate even where the library is up to date.</summary>
    public bool ForceGeneration { get; set; }
    public DotNetVersionType DotNetVersion { get; set; }
    protected int NrOfFiles { get; set; }
    protected int CurrentFileNr { get; set; }

    protected virtual bool HasEnvironmentVariables() { return false; }

    protected virtual AssemblyGenerator CreateAssemblyGenerator(string outputFile, DotNetVersionType dotnetVersion)
    {
      return new AssemblyGenerator(outputFile, dotnetVersion);
    }

    private static string GetOutputFile(DatabaseInformation info)
    {
      return string.IsNullOrEmpty(info.OutputFileName) ? GeneratorBase.GetAssemblyName(info.File) : info.OutputFileName;
    }

    protected bool IsGenerationNecessary(DatabaseInformation info)
    {
      return IsGenerationNecessary(new[] { info.File }, GetOutputFile(info));
    }

    /// <summary>True unless the library exists with the id of these source files.</summary>
    protected bool IsGenerationNecessary(IList<string> sourceFiles, string outputFile)
    {
      return !File.Exists(outputFile) || GeneratorBase.ReadGenerationID(outputFile) != GetGenerationID(sourceFiles, outputFile);
    }

    protected string GetGenerationID(DatabaseInformation info)
    {
      return GetGenerationID(new[] { info.File }, GetOutputFile(info));
    }

    /// <summary>A hash of the generator's version and of each source file's path and content.</summary>
    protected string GetGenerationID(IList<string> sourceFiles, string outputFile)
    {
      using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
      {
        hash.AppendData(Encoding.UTF8.GetBytes(GetType().Assembly.GetName().Version.ToString()));
        foreach (string file in sourceFiles)
        {
          hash.AppendData(Encoding.UTF8.GetBytes("|" + Path.GetFullPath(file) + "|"));
          if (File.Exists(file))
            hash.AppendData(File.ReadAllBytes(file));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
      }
    }

    /// <summary>Hands a report to the message handler; a report of 0 starts a run and clears the last run's errors and cancel.</summary>
    protected void InformOfProgress(ProgressEventArgs e)
    {
      if (e.Progress == 0)
      {
        AppMessages.Instance.StartRun(mMessageHandler);
        mCanceled = false;
      }
      Report(e);
    }

    /// <summary>A handler that cancels a report makes the next report throw.</summary>
    private void Report(ProgressEventArgs e)
    {
      if (mCanceled)
        throw new GenerationCanceledException();
      mMessageHandler?.OnProgress(e);
      mCanceled = e.Cancel;
    }

    /// <summary>Progress of the current file, weighted by the number of files.</summary>
    protected void SubProcessProgressChanged(float percent, string message)
    {
      float filePercent = float.IsNaN(percent) ? 0 : Math.Clamp(percent, 0, 100);
      float total = NrOfFiles > 0 ? (CurrentFileNr * 100 + filePercent) / NrOfFiles : filePercent;
      Report(new ProgressEventArgs((int)Math.Min(total, 100)) { Message = message });
    }

    /// <summary>Compiles "library.cs" into "library"; compiler errors become a GeneratorException.</summary>
    protected void CompileAssembly(string sourceFile, string[] dependencies)
    {
      string outputFile = sourceFile.Substring(0, sourceFile.Length - ".cs".Length);
      SyntaxTree tree = CSharpSyntaxTree.ParseText(File.ReadAllText(sourceFile), path: sourceFile);
      CSharpCompilation compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(outputFile), new[] { tree },
        sFrameworkReferences.Value.Concat(dependencies.Select(file => MetadataReference.CreateFromFile(file))),
        new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
      using (MemoryStream image = new MemoryStream())
      {
        var result = compilation.Emit(image);
        if (!result.Success)
        {
          IEnumerable<Diagnostic> errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error);
          throw new GeneratorException("Compiling '" + sourceFile + "' failed:" + Environment.NewLine + string.Join(Environment.NewLine, errors.Take(20)));
        }
        File.WriteAllBytes(outputFile, image.ToArray());
      }
    }

    /// <summary>
    /// Makes the type library of a database: a class for each environment variable of the .dbc file where
    /// the generator has them. An up-to-date library is skipped (Failure) unless ForceGeneration.
    /// </summary>
    public GenerationResult GenerateDatabaseTypeLibrary(DatabaseInformation database)
    {
      try
      {
        InformOfProgress(new ProgressEventArgs(0) { Message = "Initializing" });
        if (!ForceGeneration && !IsGenerationNecessary(database))
          return GenerationResult.Failure;
        if (!File.Exists(database.File))
          throw new GeneratorException("database file not found: '" + database.File + "'.");

        NrOfFiles = 1;
        CurrentFileNr = 0;
        string outputFile = GetOutputFile(database);
        using (AssemblyGenerator generator = CreateAssemblyGenerator(outputFile, DotNetVersion))
        {
          if (HasEnvironmentVariables())
          {
            List<EnvironmentVariableInfo> variables = DbcReader.ReadEnvironmentVariables(database.File);
            string nameSpace = AssemblyGenerator.MakeDotNetIdentifier(Path.GetFileNameWithoutExtension(database.File), true);
            for (int i = 0; i < variables.Count; i++)
            {
              generator.assemblyWriter.WriteLine("namespace " + nameSpace);
              generator.assemblyWriter.WriteLine("{");
              generator.GenerateEV(variables[i].Name, "envVar://" + variables[i].Name, variables[i].ValueType, variables[i].ValueTable);
              SubProcessProgressChanged((i + 1) * 75.0f / variables.Count, variables[i].Name);
            }
          }
          string[] dependencies;
          CompileAssembly(generator.FinishGeneration(out dependencies), dependencies);
        }
        GeneratorBase.WriteGenerationID(outputFile, GetGenerationID(database));
        SubProcessProgressChanged(100.0f, outputFile);

        if (AppMessages.Instance.HasErrors)
          throw new GenerationParserException(AppMessages.Instance.ErrorCounter);
      }
      catch (GenerationCanceledException)
      {
        return GenerationResult.Canceled;
      }
      catch (GeneratorException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new GeneratorException(e.Message, e);
      }
      return GenerationResult.Success;
    }
  }

  internal class EnvironmentVariableInfo
  {
    public string Name;
    public int ValueType;
    public DBValueTableInfo ValueTable;
  }

  /// <summary>Reads the environment variables of a .dbc file: EV_, ENVVAR_DATA_ and their VAL_ lines.</summary>
  internal static class DbcReader
  {
    // The .dbc types integer, float and string, as GenerateEV takes them; ENVVAR_DATA_ makes a data variable.
    private static readonly int[] sValueTypes = { 3, 5, 6 };
    private const int DataValueType = 7;

    internal static List<EnvironmentVariableInfo> ReadEnvironmentVariables(string file)
    {
      string text = File.ReadAllText(file);
      List<EnvironmentVariableInfo> variables = new List<EnvironmentVariableInfo>();
      foreach (Match match in Regex.Matches(text, @"^\s*EV_\s+(\w+)\s*:\s*(\d+)", RegexOptions.Multiline))
      {
        int dbcType = int.Parse(match.Groups[2].Value);
        variables.Add(new EnvironmentVariableInfo
        {
          Name = match.Groups[1].Value,
          ValueType = dbcType < sValueTypes.Length ? sValueTypes[dbcType] : dbcType,
        });
      }
      foreach (Match match in Regex.Matches(text, @"^\s*ENVVAR_DATA_\s+(\w+)\s*:", RegexOptions.Multiline))
      {
        foreach (EnvironmentVariableInfo variable in variables.Where(v => v.Name == match.Groups[1].Value))
          variable.ValueType = DataValueType;
      }
      // VAL_ of an environment variable names it first; a signal's starts with its message id.
      foreach (Match match in Regex.Matches(text, @"^\s*VAL_\s+([A-Za-z_]\w*)((?:\s+-?\d+\s+""[^""]*"")*)\s*;", RegexOptions.Multiline))
      {
        DBValueTableInfo table = new DBValueTableInfo();
        foreach (Match entry in Regex.Matches(match.Groups[2].Value, @"(-?\d+)\s+""([^""]*)"""))
          table.Entries.Add(new KeyValuePair<long, string>(long.Parse(entry.Groups[1].Value), entry.Groups[2].Value));
        foreach (EnvironmentVariableInfo variable in variables.Where(v => v.Name == match.Groups[1].Value))
          variable.ValueTable = table;
      }
      return variables;
    }
  }
}
