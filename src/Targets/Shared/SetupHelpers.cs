/*
 * Gathers static helpers for setup code: extension methods that read and write child elements and
 * attributes of an XmlElement, case-insensitive directory and list comparisons, process lookups
 * that wrap each process in ProcessVisualInfo, and Shlwapi calls for byte-size text and wildcard
 * matching. The methods keep no state between calls apart from the invalid-character list built
 * once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml;
using VallaVio.Targets.Shared.Debug;
using VallaVio.Targets.Shared.Interfaces;
using Environment = System.Environment;

namespace VallaVio.Targets.Shared
{
  public static class SetupHelpers
  {
    /// <summary>
    /// 0x40000 bytes is 262144, or 256 KiB.
    /// </summary>
    public const int IO_BUFFER_SIZE = 0x40000;

    /// <summary>
    /// Built once from Path.GetInvalidPathChars for TranslateFilename; directory separators are not
    /// in it, so they pass through.
    /// </summary>
    private static readonly List<char> INVALID_CHARS = new List<char>(Path.GetInvalidPathChars());

    /// <summary>
    /// Writes the shell's human-readable size text into buffer; FormatByteSize ignores the return
    /// value.
    /// </summary>
    [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
    private static extern long StrFormatByteSize(
        long fileSize,
        [MarshalAs(UnmanagedType.LPTStr)] StringBuilder buffer,
        int bufferSize);

    [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
    private static extern bool PathMatchSpec(
      [MarshalAs(UnmanagedType.LPTStr)] string str, [MarshalAs(UnmanagedType.LPTStr)] string expression
      );

    /// <summary>
    /// Reads the first child element with that name; returns null when there is none, and an empty
    /// string for an empty child.
    /// </summary>
    public static string GetValue(this XmlElement el, string name)
    {
      XmlElement child = el[name];
      if (child == null) return null;
      return child.InnerText;
    }

    public static XmlElement AddElement(this XmlElement el, string name)
    {
      XmlElement child = el.OwnerDocument.CreateElement(name);
      el.AppendChild(child);
      return child;
    }

    /// <summary>
    /// Always appends a new child, even when one with that name exists, so two calls give two
    /// children and GetValue returns the first.
    /// </summary>
    public static void SetValue(this XmlElement el, string name, string value)
    {
      XmlElement child = el.OwnerDocument.CreateElement(name);
      el.AppendChild(child);
      child.InnerText = value;
    }

    /// <summary>
    /// Null, empty and whitespace-only values write no element at all, so GetValue later returns
    /// null for them.
    /// </summary>
    public static void SetValueSafe(this XmlElement el, string name, string value)
    {
      if (String.IsNullOrWhiteSpace(value)) return;

      XmlElement child = el.OwnerDocument.CreateElement(name);
      el.AppendChild(child);
      child.InnerText = value;
    }

    /// <summary>
    /// HasAttribute separates a missing attribute from an empty one: a present but empty attribute
    /// returns an empty string, not the default.
    /// </summary>
    public static string GetAttributeOptional(this XmlElement el, string attrName, string defaultValue = null)
    {
      if (el.HasAttribute(attrName)) return el.GetAttribute(attrName);
      return defaultValue;
    }

    /// <summary>
    /// The parser runs only when the attribute exists, and any exception it throws reaches the
    /// caller.
    /// </summary>
    public static T GetAttributeOptional<T>(this XmlElement el, string attrName, Func<string, T> parser, T defaultValue = default(T))
    {
      if (el.HasAttribute(attrName)) return parser(el.GetAttribute(attrName));
      return defaultValue;
    }

    /// <summary>
    /// Enum.Parse here is case-sensitive and throws for a name the enum does not define.
    /// </summary>
    public static T GetAttributeOptionalEnum<T>(this XmlElement el, string attrName, T defaultValue = default(T)) where T : struct
    {
      if (el.HasAttribute(attrName)) return (T)Enum.Parse(typeof(T), el.GetAttribute(attrName));
      return defaultValue;
    }

    public static string GetAttributeRequired(this XmlElement el, string attrName)
    {
      if (!el.HasAttribute(attrName)) throw new ArgumentException("Missing required attribute: " + attrName);
      return el.GetAttribute(attrName);
    }

    public static T GetAttributeRequired<T>(this XmlElement el, string attrName, Func<string, T> parser)
    {
      if (!el.HasAttribute(attrName)) throw new ArgumentException("Missing required attribute: " + attrName);
      return parser(el.GetAttribute(attrName));
    }

    public static T GetAttributeRequiredEnum<T>(this XmlElement el, string attrName) where T : struct
    {
      if (!el.HasAttribute(attrName)) throw new ArgumentException("Missing required attribute: " + attrName);
      return (T)Enum.Parse(typeof(T), el.GetAttribute(attrName));
    }

    public static bool ContainsCaseInsensitive(this List<string> list, string value)
    {
      for (int i = 0, c = list.Count; i < c; i++)
        if (String.Equals(list[i], value, StringComparison.InvariantCultureIgnoreCase))
          return true;

      return false;
    }

    /// <summary>
    /// A 32-character buffer holds the result, and StrFormatByteSize picks the unit.
    /// </summary>
    public static string FormatByteSize(long filesize)
    {
      StringBuilder size = new StringBuilder(32);
      StrFormatByteSize(filesize, size, size.Capacity);
      return size.ToString();
    }

    /// <summary>
    /// Lazy: processes are looked up only as the caller enumerates. The setup's own process is
    /// skipped, and ids with no running process are dropped.
    /// </summary>
    public static IEnumerable<ProcessVisualInfo> GetProcessVisualInfoList(IEnumerable<int> pids)
    {
      int currentPid = Process.GetCurrentProcess().Id;
      foreach (int pid in pids)
      {
        if (currentPid == pid) continue;

        var info = GetProcessVisualInfo(pid, true);
        if (info != null) yield return info;
      }
    }

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no process has that id, which becomes
    /// null here; other exceptions pass through.
    /// </summary>
    public static ProcessVisualInfo GetProcessVisualInfo(int pid, bool getIcon)
    {
      try
      {
        return new ProcessVisualInfo(Process.GetProcessById(pid), getIcon);
      }
      catch (ArgumentException)
      {
        return null;
      }
    }

    /// <summary>
    /// Invalid path characters are removed, not replaced, so the result can be shorter than the
    /// input.
    /// </summary>
    public static string TranslateFilename(string filename)
    {
      StringBuilder result = new StringBuilder();
      foreach (char c in filename)
      {
        if (INVALID_CHARS.Contains(c))
          continue;

        result.Append(c);
      }

      return result.ToString();
    }

    /// <summary>
    /// Only trailing DirectorySeparatorChar characters are trimmed, so C:\Apps\ equals c:\apps, but
    /// a path ending in '/' keeps that character.
    /// </summary>
    public static bool CompareDirectoryNames(string path1, string path2)
    {
      return String.Equals(
        path1.TrimEnd(Path.DirectorySeparatorChar), path2.TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.InvariantCultureIgnoreCase
        );
    }

    /// <summary>
    /// True when target is root or lies under it, so "C:\Windows2" does not count as lying under
    /// "C:\Windows".
    /// </summary>
    public static bool CompareDirectoryRoot(string target, string root)
    {
      target = target.TrimEnd(Path.DirectorySeparatorChar);
      root = root.TrimEnd(Path.DirectorySeparatorChar);
      // Example: target C:\Windows\System32 and root C:\Windows\ become C:\Windows\System32 and
      // C:\Windows. The prefix matches and the character at index 10 is a separator, so the result
      // is true.
      return target.StartsWith(root, StringComparison.InvariantCultureIgnoreCase)
             && (target.Length == root.Length || target[root.Length] == Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Only an exact match with one of the seven folders counts; a subfolder inside Program Files
    /// returns false.
    /// </summary>
    public static bool IsSystemDirectory(string path)
    {
      if (CompareDirectoryNames(path, Environment.GetFolderPath(Environment.SpecialFolder.System))) return true;
      if (CompareDirectoryNames(path, Environment.GetFolderPath(Environment.SpecialFolder.SystemX86))) return true;
      if (CompareDirectoryNames(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows))) return true;
      if (CompareDirectoryNames(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))) return true;
      if (CompareDirectoryNames(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))) return true;
      if (CompareDirectoryNames(path, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))) return true;
      if (CompareDirectoryNames(path, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))) return true;

      return false;
    }

    /// <summary>
    /// Возвращает <code>true</code>, если имя файла соответствует маске со звездочками.
    /// </summary>
    /// <example>
    /// SetupHelpers.MatchesMask("dir1\\dir2\\file.ext", "dir1\\*");
    /// SetupHelpers.MatchesMask("file.ext", "*.ext");
    /// </example>
    public static bool MatchesMask(string filename, string mask)
    {
      // Empty strings raise ArgumentNullException too, not ArgumentException.
      if (String.IsNullOrEmpty(filename))
        throw new ArgumentNullException("filename");

      if (String.IsNullOrEmpty(mask))
        throw new ArgumentNullException("mask");

      return PathMatchSpec(filename, mask);
    }

    /// <summary>
    /// Возвращает <code>true</code>, если имя файла соответствует списку списку масок (маски разделяются точкой с запятой и учитываются со звездочками).
    /// </summary>
    /// <example>
    /// SetupHelpers.MatchesMasks("dir1\\dir2\\file.ext", "dir1\\*");
    /// SetupHelpers.MatchesMasks("file.ext", "*.ext");
    /// SetupHelpers.MatchesMasks("dir1\\file.txt", "dir1\\*; *.txt");
    /// </example>
    public static bool MatchesMasks(string filename, string masks)
    {
      if (String.IsNullOrEmpty(filename))
        throw new ArgumentNullException("filename");

      if (String.IsNullOrEmpty(masks))
        throw new ArgumentNullException("masks");

      // Masks are split on ';', with empty entries dropped and each one trimmed, so "dir1\*;
      // *.txt" tests dir1\* and then *.txt; the first match returns true.
      foreach (string mask in masks.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        if (PathMatchSpec(filename, mask.Trim()))
          return true;

      return false;
    }
  }
}
