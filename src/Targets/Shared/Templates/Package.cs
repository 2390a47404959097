/*
 * Abstract contract for a package archive: subclasses load it from a stream in OpenPackage and
 * then expose its total uncompressed size, its file count, and its files by index or by path.
 */
using System;
using System.IO;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared.Templates
{
  public abstract class Package : IDisposable
  {
    public abstract long UncompressedSize { get; }
    public abstract int FilesCount { get; }
    public abstract IPackageFile this[int index] { get; }
    public abstract IPackageFile this[string path] { get; }

    protected Package(XmlElement el) { }
    public abstract void OpenPackage(Stream stream);
    public virtual void Dispose() { }
    public abstract int IndexOf(IPackageFile file);
  }
}
