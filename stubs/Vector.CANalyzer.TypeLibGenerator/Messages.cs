// Stand-in for the base type-library generator (Vector.CANalyzer.TypeLibGenerator): the messages of a
// generation run, and the C# naming rules, taken from Roslyn.
using Microsoft.CodeAnalysis.CSharp;

namespace Vector.CANalyzer.TypeLibGenerator
{
  /// <summary>Counts one run's errors and hands every warning and error to the run's message handler.</summary>
  public class AppMessages
  {
    private IMessageHandler mHandler;

    public static AppMessages Instance { get; } = new AppMessages();

    public int ErrorCounter { get; private set; }
    public bool HasErrors { get { return ErrorCounter > 0; } }

    internal void StartRun(IMessageHandler handler)
    {
      mHandler = handler;
      ErrorCounter = 0;
    }

    public void AddWarning(string message) { mHandler?.OnWarning(message); }

    public void AddError(string message)
    {
      ErrorCounter++;
      mHandler?.OnError(message);
    }
  }

  /// <summary>Checks names against C#'s identifier and keyword rules; each failure is reported as an error.</summary>
  public class CSharpLanguageHelper
  {
    public static CSharpLanguageHelper Instance { get; } = new CSharpLanguageHelper();

    internal static bool IsKeyword(string name)
    {
      return SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None;
    }

    public bool IsValidName(string name)
    {
      if (!SyntaxFacts.IsValidIdentifier(name))
        AppMessages.Instance.AddError("'" + name + "' is not a valid C# name.");
      else if (IsKeyword(name))
        AppMessages.Instance.AddError("'" + name + "' is a C# keyword and cannot be used as a name.");
      else
        return true;
      return false;
    }

    public bool IsValidNamespace(string name)
    {
      foreach (string part in (name ?? "").Split('.'))
      {
        if (!SyntaxFacts.IsValidIdentifier(part) || IsKeyword(part))
        {
          AppMessages.Instance.AddError("'" + name + "' is not a valid C# namespace.");
          return false;
        }
      }
      return true;
    }
  }
}
