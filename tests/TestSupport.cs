/*
 * Shared fixture for the generator tests: each test class instance gets a fresh temporary folder
 * with copies of the sample files and a Generator wired to a handler that records warnings and
 * errors. Helpers write input files and read generated assemblies back by reflection. xUnit
 * creates a new instance per test and calls Dispose afterwards, which deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Vector.CANalyzer.TypeLibGenerator;
using Xunit;

// The library keeps process-wide singletons, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vector.CANoe.TypeLibGenerator.Tests
{
  class RecordingHandler : IMessageHandler
  {
    public readonly List<string> Warnings = new List<string>();
    public readonly List<string> Errors = new List<string>();
    public bool CancelOnReport { get; set; }

    /// <summary>
    /// While CancelOnReport is true, every progress event is canceled, which is how the tests reach
    /// a Canceled result.
    /// </summary>
    public void OnProgress(ProgressEventArgs e) { e.Cancel = CancelOnReport; }
    public void OnWarning(string message) { Warnings.Add(message); }
    public void OnError(string message) { Errors.Add(message); }
  }

  /// <summary>A temporary folder with copies of the example's sample files.</summary>
  public abstract class GeneratorTestBase : IDisposable
  {
    internal readonly RecordingHandler Handler = new RecordingHandler();
    internal readonly Generator Generator;
    /// <summary>
    /// The GUID keeps each test's folder distinct.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "typelib-" + Guid.NewGuid().ToString("N"));

    protected GeneratorTestBase()
    {
      Directory.CreateDirectory(Folder);
      // Samples are read from a samples folder beside the test assembly; File.Copy does not
      // overwrite, so the target folder must be new.
      foreach (string sample in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "samples")))
        File.Copy(sample, InFolder(Path.GetFileName(sample)));
      Generator = new Generator(Handler);
    }

    protected string InFolder(string name) { return Path.Combine(Folder, name); }

    protected string Write(string name, string text)
    {
      File.WriteAllText(InFolder(name), text);
      return InFolder(name);
    }

    /// <summary>
    /// Loading from bytes rather than by path leaves the DLL unlocked, so a test can regenerate it
    /// and Dispose can delete the folder.
    /// </summary>
    protected static Assembly Load(string library) { return Assembly.Load(File.ReadAllBytes(library)); }

    protected static object Constant(Type type, string name)
    {
      // Returns null when no public static field has that name; GetRawConstantValue reads a
      // literal field's value without running the type's initializer.
      return type.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetRawConstantValue();
    }

    /// <summary>The id that the generated class hands to the runtime, read from its singleton.</summary>
    protected static string IdOf(Type type)
    {
      // Instance is looked up whether public or not; Id is then read from the singleton's runtime
      // type.
      object instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      return (string)instance.GetType().GetProperty("Id").GetValue(instance);
    }

    /// <summary>
    /// The recursive delete also removes every generated DLL.
    /// </summary>
    public void Dispose() { Directory.Delete(Folder, true); }
  }
}
