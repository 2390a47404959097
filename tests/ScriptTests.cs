using System.IO;
using System.Linq;
using VallaVio.Targets.Shared;
using Xunit;

namespace VallaVio.Tests
{
  /// <summary>
  /// The script as a core runs it: weighted progress, conditions rechecked, rollback, statistics.
  /// </summary>
  public class ScriptTests
  {
    private static string Task(string attributes, string rollback = "") =>
      "<task _className=\"" + typeof(RecordingTask).FullName + "\" " + attributes + ">" + rollback + "</task>";

    [Fact]
    public void ProgressIsWeightedToppedUpAndFollowsConditionsRecheckedOnTheSecondPass()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Task("id=\"A\" weight=\"10\" progress=\"4\" set=\"enable\"") +
                     Task("id=\"C\" weight=\"100\" condition=\"!enable\"") +
                     Task("id=\"B\" weight=\"30\" condition=\"enable\""));
        var ui = new WatchedUI();
        TestTasks.Ran.Clear();

        Assert.Equal(0, box.Install(ui));

        Assert.Equal(new[] { "A", "B" }, TestTasks.Ran);
        Assert.Equal(new[] { "Tasks.Main.Desc 0/110", "Tasks.Main.Desc 4/110", "Tasks.Main.Desc 10/40" },
          ui.Progress.Where(p => p.StartsWith("Tasks.")));
      }
    }

    [Fact]
    public void FailureRollsBackNewestFirstWithRollbackTasks()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Task("id=\"A\"") +
                     Task("id=\"B\"", "<rollback _className=\"" + typeof(RecordingTask).FullName + "\" id=\"B-rollback\" />") +
                     Task("id=\"C\" fail=\"\""));
        TestTasks.Ran.Clear();

        Assert.Equal(SetupTarget.EXIT_FAILURE, box.Install());
        Assert.Equal(new[] { "A", "B", "C", "undo C", "B-rollback", "undo A" }, TestTasks.Ran);
      }
    }

    [Fact]
    public void NoFullRollbackKeepsTheLoggedFiles()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Sandbox.Extract + Task("id=\"A\" fail=\"\""), ("a.txt", "alpha", "output=\"${~targetDir}/a.txt\" flags=\"AddToLogs\""));

        Assert.Equal(SetupTarget.EXIT_FAILURE, box.Install(null, "--~noFullRollback", "True"));
        Assert.True(File.Exists(box.File("a.txt")));
      }
    }

    [Fact]
    public void StatisticsEventsGoToTheConfiguredStatistics()
    {
      using (var box = new Sandbox())
      {
        box.MakePack(Task("id=\"A\""));
        box.EditSettings(settings =>
          settings.AddElement("statistics").SetAttribute("_className", typeof(RecordingStatistics).FullName));
        TestTasks.Ran.Clear();

        Assert.Equal(0, box.Install());
        Assert.Equal(new[] { "Launch", "SetupStart", "A", "SetupOk", "Finish", "exit" }, TestTasks.Ran);
      }
    }
  }
}
