// Stand-in for the base type-library generator (Vector.CANalyzer.TypeLibGenerator): the small types that
// its callers hand in and get back.
using System;

namespace Vector.CANalyzer.TypeLibGenerator
{
  public enum GenerationResult { Success, Failure, Canceled }

  /// <summary>Only the running framework is a target here.</summary>
  public enum DotNetVersionType { Default }

  public enum AccessorEnum { Public, Public_, Internal }

  /// <summary>Const makes an emitted function static, reading through the singleton.</summary>
  public enum ConstStaticEnum { None, Const }

  /// <summary>Receives a generation's progress and messages; setting Cancel on a report stops it.</summary>
  public interface IMessageHandler
  {
    void OnProgress(ProgressEventArgs e);
    void OnWarning(string message);
    void OnError(string message);
  }

  public class ProgressEventArgs : EventArgs
  {
    public ProgressEventArgs(int progress) { Progress = progress; }
    public int Progress { get; }
    public string Message { get; set; }
    public bool Cancel { get; set; }
  }

  public class DatabaseInformation
  {
    public string File { get; set; }
    /// <summary>Optional; without it the library is named after the file.</summary>
    public string OutputFileName { get; set; }
  }

  [Serializable]
  public class GenerationParams { }

  public class GeneratorException : Exception
  {
    public GeneratorException(string message, Exception innerException = null) : base(message, innerException) { }
  }

  public class GenerationCanceledException : Exception
  {
    public GenerationCanceledException() : base("The generation was canceled.") { }
  }

  public class GenerationParserException : GeneratorException
  {
    public GenerationParserException(int errorCount)
      : base("The generation ended with " + errorCount + " error(s).") { ErrorCount = errorCount; }
    public int ErrorCount { get; }
  }
}
