using System;
using System.IO;
using System.Linq;
using VallaVio.Targets.Shared;
using Xunit;

namespace VallaVio.Tests
{
  /// <summary>
  /// ${name} expansion, ListVariable, and the command line read at start and built for a relaunch.
  /// </summary>
  public class VariableTests
  {
    [Fact]
    public void ExpansionFollowsNestedOptionalSystemAndLocalNames()
    {
      var vars = new VariableTranslatorImpl();
      vars.SetVariable("name", "World");
      vars.SetVariable("greet", "Hello ${name}");
      vars.SetVariable("a", "<${b}>");
      vars.SetVariable("b", "${a}");

      Assert.Equal("Hello World!", vars.TranslateString("${greet}!"));
      Assert.Equal("[]", vars.TranslateString("[${missing?}]"));
      Assert.Equal("[${missing}] ${open", vars.TranslateString("[${missing}] ${open"));
      Assert.Equal("<${a}>", vars.TranslateString("${a}"));
      Assert.Equal(Path.GetTempPath() + "|" + Environment.Is64BitOperatingSystem, vars.TranslateString("${:temp}|${:x64}"));
      Assert.Equal(Environment.GetEnvironmentVariable("PATH"), vars.TranslateString("${:env:PATH}"));
      Assert.Equal("5 World", vars.TranslateString("${.n} ${name}", new[] { new Local(".n", 5), new Local("name", "local") }));
      Assert.Equal("Hello ${name}", vars.GetVariable("greet", null, false));

      string removed = "";
      vars.OnSet += (name, value) => removed = name + "=" + value;
      vars.SetVariable("name", null);
      Assert.False(vars.TryGetVariable("name", out _));
      Assert.Equal("name=", removed);
      Assert.Equal("Hello ${name}", vars.GetVariable("greet", null));
    }

    [Fact]
    public void ListKeepsEscapedSeparatorsAndRemovesExactOrAll()
    {
      var vars = new VariableTranslatorImpl();
      var list = new ListVariable(vars, "list");

      Assert.True(list.Add("a;b"));
      Assert.True(list.Add("c"));
      Assert.True(list.Add("abc", true));
      Assert.False(list.Add("c", true));
      Assert.Equal("a\\;b;c;abc", vars.GetVariable("list", null));
      Assert.Equal(new[] { "a;b", "c", "abc" }, list.Values);

      list.RemoveExact("a;b");
      Assert.Equal(new[] { "c", "abc" }, list.Values);

      list.RemoveAll("c");
      Assert.Empty(list.Values);

      Assert.Equal("x", ListVariable.RemoveAllValues("a\\;b;x", "a;b"));
    }

    [Fact]
    public void CommandLineSeparatesSwitchesArgsAndVariables()
    {
      var parser = new CommandLineParser(new[] { "/silent", "/attach", "pack.zip", "--~targetDir", "C:\\Apps", "--flag", "-x", "--last" });

      Assert.True(parser.HasSwitch("silent"));
      Assert.True(parser.HasSwitch("x"));
      Assert.False(parser.HasSwitch("attach"));
      Assert.Equal("pack.zip", parser["attach"]);
      Assert.Null(parser["missing"]);
      Assert.Equal(new[] { "~targetDir=C:\\Apps", "flag=True", "last=True" },
        parser.EnumerateVariables().Select(v => v.Item1 + "=" + v.Item2));
    }

    [Fact]
    public void RelaunchLineCarriesVariablesAndDependentArgs()
    {
      var vars = new VariableTranslatorImpl();
      vars.SetVariable("~startupPath", "C:\\My Apps\\setup.exe");
      vars.SetVariable("~silent", "FALSE");
      vars.SetVariable("~attachedPack", "C:\\packs\\a.pack");

      // Built as InitCheckRestart builds it.
      string line = new CommandLineBuilder(vars, new CommandLineParser(new[] { "--lang", "de" }))
        .AddVariable("pid", 42)
        .AddVariable("~startupPath")
        .AddVariable("ignoreVersionCheck")
        .AddDependentArg("~silent", "silent", null, false)
        .AddDependentArg("~attachedPack", "attach", null, true)
        .ToString();

      Assert.Equal("--lang de --pid 42 --~startupPath \"C:\\My Apps\\setup.exe\" /attach C:\\packs\\a.pack", line);

      vars.SetVariable("~silent", "True");
      Assert.Equal("/silent", new CommandLineBuilder(vars).AddDependentArg("~silent", "silent").ToString());
    }
  }
}
