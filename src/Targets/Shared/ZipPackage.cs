/*
 * OpenPackage drops any previous archive, wraps the stream in a read-only archive that leaves the
 * stream open, makes one package file per entry and then applies each element of the manifest to
 * the entry it names. Entries the manifest does not name keep a null output path, so ExtractTask
 * passes them over. Lookups by name ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  /// <summary>
  /// Package in a ZIP archive: each entry is a package file. What ZIP does not hold - output path,
  /// condition, flags, tag and MD5 - comes from the manifest entry (MANIFEST), one "file" element
  /// per entry that is installed.
  /// </summary>
  internal class ZipPackage : Package
  {
    public const string MANIFEST = ".Manifest.xml";

    private readonly List<ZipPackageFile> files = new List<ZipPackageFile>();
    private ZipArchive archive;

    public ZipPackage(XmlElement el) : base(el)
    {
    }

    public override void OpenPackage(Stream stream)
    {
      Dispose();
      files.Clear();
      // leaveOpen is true, so disposing the archive leaves the stream to its source.
      archive = new ZipArchive(stream, ZipArchiveMode.Read, true);

      // Every entry gets a file object, the manifest entry included, so it counts in FilesCount
      // and UncompressedSize.
      foreach (ZipArchiveEntry entry in archive.Entries)
        files.Add(new ZipPackageFile(entry));

      ZipArchiveEntry manifest = archive.GetEntry(MANIFEST);
      // Without a manifest no file has an output path, so nothing is extracted.
      if (manifest == null)
        return;

      var doc = new XmlDocument { XmlResolver = null };
      using (Stream manifestStream = manifest.Open())
        doc.Load(manifestStream);

      foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        if (node.NodeType == XmlNodeType.Element)
        {
          var el = (XmlElement) node;
          string name = el.GetAttributeRequired("name");
          // A name that matches no entry throws, even though earlier elements have already been
          // applied.
          var file = (ZipPackageFile) this[name];
          if (file == null)
            throw new InvalidDataException("The manifest names a file that the package lacks: " + name);

          file.Load(el);
        }
    }

    public override long UncompressedSize
    {
      get
      {
        long size = 0;
        foreach (ZipPackageFile file in files)
          size += file.UncompressedLength;
        return size;
      }
    }

    public override int FilesCount => files.Count;

    public override IPackageFile this[int index] => files[index];

    public override IPackageFile this[string path] =>
      files.Find(file => string.Equals(file.Name, path, StringComparison.OrdinalIgnoreCase));

    public override int IndexOf(IPackageFile file)
    {
      return files.IndexOf(file as ZipPackageFile);
    }

    public override void Dispose()
    {
      // Cleared after disposal so a second call does nothing.
      archive?.Dispose();
      archive = null;
    }

    private class ZipPackageFile : IPackageFile
    {
      private readonly ZipArchiveEntry entry;

      public ZipPackageFile(ZipArchiveEntry entry)
      {
        this.entry = entry;
      }

      public void Load(XmlElement el)
      {
        OutputPath = el.GetAttributeOptional("output");
        Expression = el.GetAttributeOptional("condition");
        FileFlags = el.GetAttributeOptionalEnum<FileFlags>("flags");
        Tag = el.GetAttributeOptional("tag");
        MD5 = el.GetAttributeOptional("md5", ParseHex);
      }

      private static byte[] ParseHex(string hex)
      {
        // Two hex digits per byte: "0aFF" gives {0x0A, 0xFF}; an odd last digit is dropped, and a
        // non-hex pair makes Convert.ToByte throw FormatException.
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
          bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
      }

      public long UncompressedLength => entry.Length;
      public string Name => entry.FullName;
      public FileAttributes Attributes => FileAttributes.Normal;
      public DateTime LastChangeDate => entry.LastWriteTime.DateTime;
      public string Expression { get; private set; }
      public string OutputPath { get; private set; }
      public FileFlags FileFlags { get; private set; }
      public string Tag { get; private set; }
      public byte[] MD5 { get; private set; }

      public Stream OpenStream()
      {
        // Each call opens a new stream on the entry, which needs the archive to still be open.
        return entry.Open();
      }
    }
  }
}
