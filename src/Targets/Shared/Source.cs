/*
 * Base for a setup package source whose data is read through a lazily opened stream. A file path
 * can be attached with AttachPack, but only before the stream exists. OpenStream then opens that
 * file read-only, and ReopenStream discards the current stream and opens it again.
 */
using System;
using System.IO;
using System.Xml;

using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  public class Source : IDisposable
  {
    protected readonly ICore core;
    protected SourceFlags flags;
    protected Stream stream;
    protected string attachedFilePath;

    protected Source(XmlElement el, ICore core)
    {
      this.core = core;
    }

    public virtual void AttachPack(string path)
    {
      if (stream != null)
        throw new InvalidOperationException("Unable to attach package after package stream is created.");

      attachedFilePath = path;
    }

    /// <summary>
    /// Returns true when a stream already exists or has just been opened; returns false when no
    /// file is attached.
    /// </summary>
    public virtual bool OpenStream()
    {
      if (stream != null)
        return true;

      if (attachedFilePath != null)
      {
        stream = new FileStream(attachedFilePath, FileMode.Open, FileAccess.Read);
        return true;
      }

      return false;
    }

    public virtual void ReopenStream()
    {
      try
      {
        // Errors while closing the old stream are ignored so that the reopen still happens.
        stream?.Dispose();
      }
      catch { }

      stream = null;

      OpenStream();
    }

    public Stream Stream => stream;

    public virtual void Dispose()
    {
      stream?.Dispose();
    }

    public SourceFlags Flags => flags;
  }
}
