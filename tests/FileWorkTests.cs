/*
 * Checks the setup log bookkeeping, a reopened file source, directory-root matching and the list
 * of folders to create directly, and the install-folder check inside a sandboxed core run.
 */
using System.IO;
using System.Linq;
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;
using Xunit;

namespace VallaVio.Tests
{
  /// <summary>
  /// The setup log, the folders to create and the answers of the install-folder check.
  /// </summary>
  public class FileWorkTests
  {
    [Fact]
    public void SetupLogReplacesRefusesMovesAndDeletesRecords()
    {
      var log = new SetupLog(null);
      log.AddDirectory("/app");
      log.AddFile("/app/a.txt", 100);
      log.AddFile("/app/sub/b.txt", 20);
      log.AddFile("/app/big.bin", 1000, "tag", FileFlags.IgnoreSize);
      // Paths compare without case, so this replaces the a.txt record, keeping its place, with
      // size 50.
      log.AddFile("/APP/A.TXT", 50);

      Assert.Equal(4, log.Count);
      Assert.Equal(50, log["/app/a.txt"].Size);
      // 70 is 50 + 20: big.bin has IgnoreSize and is not counted, and the folder adds nothing.
      Assert.Equal(70, log.GetTotalSize());
      Assert.Throws<System.ArgumentException>(() => log.AddDirectory("/app/a.txt"));

      // Moving a folder moves the records under it, and each record keeps its place in the log.
      log.Move("/app/sub", "/app/moved");
      log.Move("/app/a.txt", "/app/c.txt");
      Assert.Equal(new[] { "/app", "/app/c.txt", "/app/moved/b.txt", "/app/big.bin" }, log.Select(r => r.Path));
      Assert.Equal("tag", log["/app/big.bin"].Tag);

      Assert.True(log.Delete("/app/c.txt"));
      Assert.False(log.Delete("/app/c.txt"));
      // Only b.txt, now moved, is still counted.
      Assert.Equal(20, log.GetTotalSize());
    }

    [Fact]
    public void ReopenedSourceHandsOutAFreshStream()
    {
      using (var box = new Sandbox())
      {
        box.MakePack("");
        // No core is given; FileSource only translates its configured path, and this element has
        // none.
        var source = new FileSource(new System.Xml.XmlDocument().CreateElement("source"), null);
        source.AttachPack(box.Pack);
        Assert.True(source.OpenStream());
        Stream first = source.Stream;

        source.ReopenStream();

        Assert.NotSame(first, source.Stream);
        Assert.True(source.Stream.CanRead);
        source.Dispose();
      }
    }

    [Fact]
    public void DirectoryRootMatchesOnlyWholeFolders()
    {
      // The first path must equal the second or lie under it, case aside, with a trailing
      // separator ignored; /usr/lib2 only shares a prefix with /usr/lib, so it fails.
      Assert.True(SetupHelpers.CompareDirectoryRoot("/usr/lib", "/usr/lib/"));
      Assert.True(SetupHelpers.CompareDirectoryRoot("/USR/LIB/x", "/usr/lib"));
      Assert.False(SetupHelpers.CompareDirectoryRoot("/usr/lib2", "/usr/lib"));
      Assert.False(SetupHelpers.CompareDirectoryRoot("/usr", "/usr/lib"));
    }

    [Fact]
    public void FoldersToCreateStartAtTheFirstMissingOneBelowTheRoot()
    {
      // The predicate tells which folders exist; the result runs from the first missing folder
      // downward, and the root itself is never listed, as the C: cases show.
      Assert.Equal(new[] { "/a/b", "/a/b/c" }, SetupIO.GetDirsToCreate("/a/b/c", path => path == "/a"));
      Assert.Empty(SetupIO.GetDirsToCreate("/a/b", path => path.Length > 0));
      Assert.Equal(new[] { "C:\\x", "C:\\x\\y" }, SetupIO.GetDirsToCreate("C:\\x\\y\\", path => false));
      Assert.Empty(SetupIO.GetDirsToCreate("C:", path => false));
    }

    [Fact]
    public void InstallFolderCheckAnswers()
    {
      using (var box = new Sandbox())
      {
        File.WriteAllText(Path.Combine(box.Dir, "file"), "");
        DirectoryCheckError[] relative = null, file = null, existing = null, missing = null, tooBig = null;
        long required = 0;

        box.Run(core =>
        {
          // Mono has no Windows folder, so every folder counts as lying under it: left aside here.
          DirectoryCheckError[] Check(string path, long? size) => core.IO.CheckInstallDirectory(path, size)
            .Where(state => state.Error != DirectoryCheckError.SystemDirectory).Select(state => state.Error).ToArray();

          core.AddToDownload(new UrlToDownload("http://127.0.0.1/x", Path.Combine(box.Dir, "x")) { EstimatedSize = 7 });
          relative = Check("app", null);
          file = Check(Path.Combine(box.Dir, "file"), null);
          existing = Check(box.Dir, 1);
          missing = Check(box.TargetDir, 1);
          tooBig = Check(box.TargetDir, long.MaxValue - 100);
          // The required size is the requested long.MaxValue - 100 plus the 7 bytes of the queued
          // download, whose file lies under the same root, giving long.MaxValue - 93.
          required = core.IO.CheckInstallDirectory(box.TargetDir, long.MaxValue - 100).Last().SizeRequired;
          core.CancelSetup();
        });

        Assert.Equal(new[] { DirectoryCheckError.InvalidPath }, relative);
        Assert.Equal(new[] { DirectoryCheckError.InvalidPath }, file);
        Assert.Equal(new[] { DirectoryCheckError.AlreadyExists }, existing);
        Assert.Empty(missing);
        Assert.Equal(new[] { DirectoryCheckError.InsufficientSpace }, tooBig);
        Assert.Equal(long.MaxValue - 93, required);
      }
    }
  }
}
