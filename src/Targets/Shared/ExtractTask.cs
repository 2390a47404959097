/*
 * EnumerateTargets is the one filter the other members share: a null package yields nothing,
 * otherwise files are walked by index and kept when they have an output path and a holding
 * condition, paired with the translated path. Execute extracts each pair and reports its
 * uncompressed length as progress, while EnumerateFiles and Weight read the same pairs without
 * extracting.
 */
using System.Collections.Generic;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// Extracts every package file that has an output path and whose condition holds to that path
  /// (variables expanded), with its flags and tag.
  /// </summary>
  internal class ExtractTask : SetupTask
  {
    private readonly ISetupTaskArgs args;

    public ExtractTask(XmlElement el, ISetupTaskArgs args) : base(el, args)
    {
      this.args = args;
    }

    private static IEnumerable<KeyValuePair<IPackageFile, string>> EnumerateTargets(ISetupTaskArgs args)
    {
      Package package = args.Package;
      if (package == null)
        yield break;

      for (int i = 0; i < package.FilesCount; i++)
      {
        IPackageFile file = package[i];
        if (!string.IsNullOrEmpty(file.OutputPath) && EvaluateCondition(args.Variables, file.Expression))
          yield return new KeyValuePair<IPackageFile, string>(file, args.Variables.TranslateString(file.OutputPath));
      }
    }

    public override bool Execute(ISetupTaskArgs args)
    {
      foreach (var target in EnumerateTargets(args))
      {
        // Checked before each file, so a cancel lets the current file finish, stops the rest and
        // still returns true.
        if (args.IsCanceled)
          break;

        args.IO.ExtractFile(target.Key, target.Value, target.Key.FileFlags, args.UI, target.Key.Tag);
        args.OnTaskProgress(target.Key.UncompressedLength);
      }

      return true;
    }

    public override IEnumerable<FileDescription> EnumerateFiles(ISetupTaskArgs args)
    {
      foreach (var target in EnumerateTargets(args))
        yield return new FileDescription(target.Value, target.Key.UncompressedLength);
    }

    public override long Weight
    {
      get
      {
        long weight = 0;
        // Uses the args kept from construction and re-evaluates every condition on each read;
        // files of 100 and 30 bytes weigh 130.
        foreach (FileDescription file in EnumerateFiles(args))
          weight += file.Size;
        return weight;
      }
    }
  }
}
