/*
 * Asks a solver to stop by rewriting every stopAt value in the case's controlDict to writeNow.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace MetaFOAM;

/// <summary>
/// Asks a running solver to stop at its next write by rewriting the <c>stopAt</c> entry
/// of the case's controlDict to <c>writeNow</c>.
/// </summary>
public static class GracefulStop
{
   /// <summary>The result of a patch attempt, so callers can report what actually happened.</summary>
   public enum Outcome
   {
      /// <summary>The file was rewritten.</summary>
      Patched,
      /// <summary>The rewrite left the file unchanged, so nothing was written.</summary>
      AlreadyWriteNow,
      /// <summary>There is no controlDict at the given path.</summary>
      Missing,
   }

   /// <summary>
   /// Applies the graceful-stop request to the case at <paramref name="caseDir"/>. The check
   /// is recomputed from the file itself on every call, so it is safe to run several times.
   /// </summary>
   public static Outcome PatchStopAtWriteNow(string caseDir)
   {
      string controlDict = Path.Combine(caseDir, "system", "controlDict");
      if (!File.Exists(controlDict))
      {
         return Outcome.Missing;
      }

      string text = File.ReadAllText(controlDict);
      // An entry that already reads writeNow is replaced by identical text, so the file is left alone.
      string patched = Regex.Replace(text, @"stopAt\s+\w+;", "stopAt          writeNow;");
      if (patched == text)
      {
         return Outcome.AlreadyWriteNow;
      }

      // The whole file is overwritten with the patched text.
      File.WriteAllText(controlDict, patched);
      return Outcome.Patched;
   }
}
