/*
 * Each test builds a Sandbox, writes a pack from script text and files given as name, content and
 * manifest attributes, runs the setup through Install or Run and then checks the exit code, the
 * target folder and the saved XML log. Several tests start Unix tools or read /proc, so the suite
 * expects a Unix-like system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;
using Xunit;

namespace VallaVio.Tests
{
  /// <summary>
  /// The jobs, each run end to end as the silent start runs it.
  /// </summary>
  public class InstallTests
  {
    /// <summary>
    /// Manifest attribute text that gives a file the AddToLogs flag; the tests that look for a
    /// record in the saved log add it to those files.
    /// </summary>
    private const string Logged = "flags=\"AddToLogs\"";

    private static XmlDocument LoadLog(Sandbox box)
    {
      var log = new XmlDocument();
      log.Load(box.LogFile);
      return log;
    }

    [Fact]
    public void SilentInstallExtractsTheFilesWhoseConditionHoldsAndSavesTheLog()
    {
      using (var box = new Sandbox())
      {
        // a.txt and sub/b.txt are installed and logged; c.txt's condition names a variable that is
        // never set, and readme.txt has no output path, so neither reaches the target folder.
        box.MakePack(Sandbox.Extract,
          ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\" " + Logged),
          ("sub/b.txt", "beta", "output=\"${~targetDir}/sub/b.txt\" " + Logged),
          ("c.txt", "gamma", "output=\"${~targetDir}/c.txt\" condition=\"withC\""),
          ("readme.txt", "not installed", ""));

        Assert.Equal(0, box.Install());

        Assert.Equal("alpha", File.ReadAllText(box.File("a.txt")));
        Assert.Equal("beta", File.ReadAllText(box.File("sub/b.txt")));
        Assert.Equal(new[] { "a.txt", "sub" }, Directory.GetFileSystemEntries(box.TargetDir).Select(Path.GetFileName).OrderBy(n => n));

        XmlDocument log = LoadLog(box);
        Assert.Equal("1.0.0", log.DocumentElement.GetAttribute("version"));
        Assert.NotNull(log.SelectSingleNode("//record[@path='" + box.File("sub/b.txt") + "']"));
        // The saved target folder variable equals the TargetArg value the sandbox passes in.
        Assert.Equal(box.TargetArg, log.SelectSingleNode("//variable[@name='~targetDir']").InnerText);
      }
    }

    [Fact]
    public void SecondStartIsNotNeededUnlessTheVersionCheckIsIgnored()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract, ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\" " + Logged));
        Assert.Equal(0, box.Install());

        ICore second = null;
        // The log saved by the first run makes the second one report EXIT_NOT_NEEDED, with the
        // logged version loaded as the installed version.
        Assert.Equal(SetupTarget.EXIT_NOT_NEEDED, box.Install(core => second = core));
        Assert.Equal("1.0.0", second.GetVariable(Variables.VAR_INSTALLED_VERSION, null));

        Assert.Equal(0, box.Install(null, "--ignoreVersionCheck", "True"));
      }
    }

    [Fact]
    public void TargetFolderThatIsAFileCancels()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract, ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\""));
        File.WriteAllText(box.TargetDir, "a file");

        // A target path that is a regular file cancels the run, and the file is left as it was.
        Assert.Equal(SetupTarget.EXIT_CANCEL, box.Install());
        Assert.Equal("a file", File.ReadAllText(box.TargetDir));
      }
    }

    [Fact]
    public void FileHeldOpenByAnotherProcessCancels()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract, ("a.txt", "new", "output=\"${~targetDir}/a.txt\""));
        Directory.CreateDirectory(box.TargetDir);
        File.WriteAllText(box.File("a.txt"), "old");

        // bash keeps a.txt open on descriptor 3 and sleeps; reading its "open" line first ensures
        // the file is held before the install starts.
        var start = new ProcessStartInfo("bash", "-c 'exec 3<a.txt; echo open; exec sleep 30'")
        {
          WorkingDirectory = box.TargetDir, UseShellExecute = false, RedirectStandardOutput = true
        };
        using (Process holder = Process.Start(start))
        {
          try
          {
            Assert.Equal("open", holder.StandardOutput.ReadLine());

            Assert.Equal(SetupTarget.EXIT_CANCEL, box.Install());
            Assert.Equal("old", File.ReadAllText(box.File("a.txt")));
          }
          finally
          {
            // Killed in finally so the 30-second sleep does not outlive a failing assertion.
            holder.Kill();
          }
        }
      }
    }

    [Fact]
    public void FailedExtractionRollsBackAndFails()
    {
      using (var box = new Sandbox())
      {
        // a.txt lands in a new folder, then b.txt needs a folder named blocker where a file
        // already sits, so extraction fails after a.txt is written.
        box.MakePack(Sandbox.Extract,
          ("a.txt", "alpha", "output=\"${~targetDir}/new/a.txt\" " + Logged),
          ("b.txt", "beta", "output=\"${~targetDir}/blocker/b.txt\" " + Logged));
        Directory.CreateDirectory(box.TargetDir);
        File.WriteAllText(box.File("blocker"), "a file where a folder should be");

        ICore run = null;
        Assert.Equal(SetupTarget.EXIT_FAILURE, box.Install(core => run = core));

        Assert.NotEmpty(run.GetVariable(Variables.VAR_SETUP_FAIL_DESC, ""));
        // Rollback removes the new folder and a.txt, leaving only blocker, and no setup log is
        // saved.
        Assert.Equal(new[] { box.File("blocker") }, Directory.GetFileSystemEntries(box.TargetDir));
        Assert.False(File.Exists(box.LogFile));
      }
    }

    [Fact]
    public void CancelWhileAFileIsCopiedLeavesNoPartOfIt()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract, ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\""));
        // The source's _className selects the class built for it; the test expects a canceled run
        // that leaves no a.txt, not even a partial one.
        box.EditSettings(settings =>
          ((XmlElement)settings.SelectSingleNode("source")).SetAttribute("_className", typeof(CancelingSource).FullName));

        Assert.Equal(SetupTarget.EXIT_CANCEL, box.Install());
        Assert.False(File.Exists(box.File("a.txt")));
      }
    }

    [Fact]
    public void DownloadedPackIsAttachedInstalledAndRemoved()
    {
      using (var box = new Sandbox())
      using (var server = new HttpListener())
      {
        // A random port from 20000 to 39999 keeps parallel runs from colliding in most cases.
        int port = 20000 + new Random().Next(20000);
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        byte[] pack = File.ReadAllBytes(box.MakePack(Sandbox.Extract, ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\"")));
        // Deleting the pack leaves the served bytes as the only copy, so the install must use the
        // download.
        File.Delete(box.Pack);
        var serving = new Thread(() =>
        {
          // Exactly three requests are served: Setup.pack and extra.txt for the first run, and
          // missing.pack for the second, which gets 404.
          for (int i = 0; i < 3; i++)
          {
            HttpListenerContext context = server.GetContext();
            byte[] body = context.Request.Url.AbsolutePath == "/Setup.pack" ? pack
              : context.Request.Url.AbsolutePath == "/extra.txt" ? new byte[] { (byte) 'x' } : null;
            context.Response.StatusCode = body != null ? 200 : 404;
            if (body != null)
            {
              context.Response.ContentLength64 = body.Length;
              context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
          }
        });
        serving.Start();

        string download = Path.Combine(box.Dir, "download.pack");
        Assert.Equal(0, box.Run(core =>
        {
          // AttachPack makes this download the package, and it is queued before extra.txt.
          core.AddToDownload(new UrlToDownload("http://127.0.0.1:" + port + "/Setup.pack", download) { Flags = FileFlags.AttachPack });
          // Into the install folder, which does not exist yet: it is created and logged.
          core.AddToDownload(new UrlToDownload("http://127.0.0.1:" + port + "/extra.txt", "${~targetDir}/extra.txt") { Flags = FileFlags.AddToLogs });
        }));
        Assert.Equal("alpha", File.ReadAllText(box.File("a.txt")));
        Assert.Equal("x", File.ReadAllText(box.File("extra.txt")));
        Assert.NotNull(LoadLog(box).SelectSingleNode("//record[@path='" + box.TargetDir + "']"));
        Assert.False(File.Exists(download));

        // The failed download makes the run fail; --ignoreVersionCheck is needed because the first
        // run installed the same version.
        Assert.Equal(SetupTarget.EXIT_FAILURE, box.Run(core => core.AddToDownload(
          new UrlToDownload("http://127.0.0.1:" + port + "/missing.pack", download) { Flags = FileFlags.AttachPack }),
          "--ignoreVersionCheck", "True"));
        // Returns once the third request is answered.
        serving.Join();
      }
    }

    [Fact]
    public void MissingDependencyStopsTheSetupAndThePostTaskRunsOnlyAfterSuccess()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract, ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\""));
        string runtime = Path.Combine(box.Dir, "runtime");
        string ran = Path.Combine(box.Dir, "ran.txt");
        File.WriteAllText(Path.Combine(box.Dir, "post.sh"), "echo \"$1\" >> '" + ran + "'\n");
        box.EditSettings(settings =>
        {
          XmlElement pre = settings.AddElement("preTasks");
          // Three identical checks of a path that does not exist yet; only the last may run after
          // a failure.
          foreach (string title in new[] { "Runtime", "Skipped", "Always" })
          {
            XmlElement task = pre.AddElement("task");
            task.SetAttribute("_className", typeof(DependencyPreTask).FullName);
            task.SetAttribute("title", title);
            task.SetAttribute("path", runtime);
          }
          ((XmlElement) pre.LastChild).SetAttribute("settings", "ExecuteOnFailedDependency");

          XmlElement post = settings.AddElement("postTasks").AddElement("task");
          post.SetAttribute("_className", typeof(RunPostTask).FullName);
          post.SetAttribute("path", "/bin/sh");
          // The script appends its first argument to ran.txt, so the file shows which runs started
          // the post task.
          post.SetAttribute("args", "post.sh ${run}");
          post.SetAttribute("condition", "runApp");
        });

        // After a failed dependency the later pre tasks run only where their settings ask to.
        ICore run = null;
        Assert.Equal(SetupTarget.EXIT_FAILURE, box.Install(core => run = core, "--runApp", "--run", "failed"));
        Assert.Equal(SetupResult.DependenciesFailed, run.Result);
        // Runtime fails, Skipped is passed over because of that failure, and Always runs and fails
        // too; no target folder is made.
        Assert.Equal(new[] { "Runtime", "Always" }, run.GetFailedDependencies().Select(d => d.Title));
        Assert.False(Directory.Exists(box.TargetDir));

        Directory.CreateDirectory(runtime);
        Assert.Equal(0, box.Install(null, "--runApp", "--run", "installed"));
        Assert.True(File.Exists(box.File("a.txt")));
        // The post task's process is not waited for, so the test polls up to 100 times 100 ms for
        // ran.txt.
        for (int i = 0; i < 100 && !File.Exists(ran); i++)
          Thread.Sleep(100);
        // Only "installed" is written, so the failed run never started the post task.
        Assert.Equal("installed\n", File.ReadAllText(ran));
      }
    }

    [Fact]
    public void StartOptionsWriteTheLogAndWaitForTheProcess()
    {
      using (var box = new Sandbox())
      using (Process sleeper = Process.Start("sleep", "2"))
      {
        box.MakePack(Sandbox.Extract, ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\""));
        string logDir = Path.GetDirectoryName(Sandbox.Runner.Location);
        // Old logs are deleted so Single finds the one this run writes.
        foreach (string old in Directory.GetFiles(logDir, "Install_*.log"))
          File.Delete(old);

        try
        {
          Assert.Equal(0, box.Install(null, "/dlog", "--pid", sleeper.Id.ToString()));
          // With --pid, setup is expected to wait for the sleep process, which is therefore gone
          // when Install returns.
          Assert.True(sleeper.HasExited);

          string log = File.ReadAllText(Directory.GetFiles(logDir, "Install_*.log").Single());
          Assert.Contains("Setup stage switch: Finish", log);
        }
        finally
        {
          // Trace listeners left by the run are removed and disposed, closing the log file and
          // keeping later tests from writing to it.
          foreach (TextWriterTraceListener listener in Trace.Listeners.OfType<TextWriterTraceListener>().ToList())
          {
            Trace.Listeners.Remove(listener);
            listener.Dispose();
          }
        }
      }
    }

    [Fact]
    public void MovedFileIsFollowedByTheLog()
    {
      using (var box = new Sandbox())
      {
        // A RecordingTask with from and to attributes follows the extract script; the log is
        // expected to hold a.txt's record under the to path only.
        box.MakePack(Sandbox.Extract + "<task _className=\"" + typeof(RecordingTask).FullName +
                     "\" from=\"${~targetDir}/a.txt\" to=\"${~targetDir}/moved.txt\" />",
          ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\" " + Logged));

        Assert.Equal(0, box.Install());

        XmlDocument log = LoadLog(box);
        Assert.NotNull(log.SelectSingleNode("//record[@path='" + box.File("moved.txt") + "']"));
        Assert.Null(log.SelectSingleNode("//record[@path='" + box.File("a.txt") + "']"));
      }
    }

    [Fact]
    public void NativeLibraryIsLoadedAndDeletedAtShutdown()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract);
        string lib = Path.Combine(Path.GetDirectoryName(typeof(SetupTarget).Assembly.Location), "libwinapi.so");
        // The temp folder plus the sandbox folder name plus .so: a temp path of /tmp/ and a
        // box.Dir of /tmp/abc give /tmp/abc.so.
        string deployed = Path.Combine(Path.GetTempPath(), box.Dir.Substring(Path.GetTempPath().Length) + ".so");
        bool loaded = false;

        Assert.Equal(0, box.Install(core =>
        {
          // The same library serves both bitnesses, so the branch in PreloadNativeLibFile does not
          // matter here.
          core.PreloadNativeLibFile(new NativeLibsSettings(Path.GetFileName(deployed), lib, lib));
          // /proc/self/maps lists the files mapped into this process, so the deployed path shows
          // up there once the library is loaded.
          loaded = File.ReadAllText("/proc/self/maps").Contains(deployed);
        }));

        Assert.True(loaded);
        Assert.False(File.Exists(deployed));
      }
    }
  }
}
