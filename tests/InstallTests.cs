using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace VallaVio.Tests
{
  public class InstallTests
  {
    [Fact]
    public void SilentInstallExtractsTheFilesWhoseConditionHoldsAndSavesTheLog()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract,
          ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\" flags=\"AddToLogs\""),
          ("sub/b.txt", "beta", "output=\"${~targetDir}/sub/b.txt\" flags=\"AddToLogs\""),
          ("c.txt", "gamma", "output=\"${~targetDir}/c.txt\" condition=\"withC\""),
          ("readme.txt", "not installed", ""));

        Assert.Equal(0, box.Install());

        Assert.Equal("alpha", File.ReadAllText(box.File("a.txt")));
        Assert.Equal("beta", File.ReadAllText(box.File("sub/b.txt")));
        Assert.False(File.Exists(box.File("c.txt")));
        Assert.Equal(new[] { "a.txt", "sub" }, Directory.GetFileSystemEntries(box.TargetDir).Select(Path.GetFileName).OrderBy(n => n));

        var log = new XmlDocument();
        log.Load(box.LogFile);
        Assert.Equal("1.0.0", log.DocumentElement.GetAttribute("version"));
        Assert.NotNull(log.SelectSingleNode("//record[@path='" + box.File("sub/b.txt") + "']"));
        Assert.Equal(box.TargetArg, log.SelectSingleNode("//variable[@name='~targetDir']").InnerText);
      }
    }
  }
}
