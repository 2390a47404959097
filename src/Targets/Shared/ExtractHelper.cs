using System;
using System.IO;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.Targets.Shared
{
  internal class ExtractHelper
  {
    /// <summary>
    /// Extracts file carefully and gently. Handles all errors from inside and tries to recover from them. Can be aborted with core.IsCanceled() method.
    /// </summary>
    /// <param name="file"> Archive package file object to extract the file from. </param>
    /// <param name="targetPath"> File system path to extract file to. </param>
    /// <param name="ui"> UI object to communicate with user. </param>
    /// <param name="core"> Core object to communicate with external world. </param>
    internal static void ExtractFileCarefully(IPackageFile file, string targetPath, ISetupUI ui, ICore core)
    {
      FileStream fs = null;
      Stream input = null;
      byte[] buffer = new byte[IO_BUFFER_SIZE];

      bool ioerror = false;
      bool complete = false;

      try
      {
        do
        {
          // Retry loop: an input or output error during copying reopens whatever failed and
          // restarts the copy from the beginning.
          ioerror = false;
          while (fs == null)
          {
            try
            {
              if (core.IsCanceled(true))
                return;

              fs = new FileStream(targetPath, FileMode.Create);

              // Preallocation is only an optimisation; failure here is ignored.
              try { fs.SetLength(file.UncompressedLength); }
              catch { }

              break;
            }
            catch (Exception e)
            {
              // Returns only if the user chose to retry; otherwise it throws and aborts
              // extraction.
              HandleExtractOutputException(e, ui, core);
            }
          }

          while (input == null)
          {
            try
            {
              if (core.IsCanceled(true))
                return;

              input = file.OpenStream();
              break;
            }
            catch (Exception e)
            {
              HandleExtractInputException(e, ref file, ui, core);
            }
          }

          // copying here
          fs.Position = 0;

          int readBytes = -1;

          try
          {
            while (true)
            {
              // The -1 marks that Read was where the exception happened, which tells input errors
              // apart from write errors.
              readBytes = -1;
              readBytes = input.Read(buffer, 0, IO_BUFFER_SIZE);

              // A cancel also ends the loop without error; the check after the retry loop tells it
              // from the end of the data.
              if (core.IsCanceled(true) || readBytes == 0)
                break;

              fs.Write(buffer, 0, readBytes);
            }
          }
          catch (Exception e)
          {
            // retry extraction
            ioerror = true;
            if (readBytes == -1) // input error... reopen stream and all
            {
              HandleExtractInputException(e, ref file, ui, core);
              // Only the input is reopened; the output stream is kept and rewound.
              input.Dispose();
              input = null;
            }
            else // output error... truncate file and reopen stream
            {
              HandleExtractOutputException(e, ui, core);
              fs.Dispose();
              fs = null;

              input.Dispose();
              input = null;
            }
          }
        }
        while (ioerror);

        complete = !core.IsCanceled(false);
      }
      finally
      {
        if (input != null)
          input.Dispose();

        if (fs != null)
        {
          fs.Dispose();

          // A failed, canceled or abandoned copy leaves no partial file; on success the timestamp
          // and attributes are copied from the package entry.
          if (!complete)
            File.Delete(fs.Name);
          else
          {
            File.SetLastWriteTime(fs.Name, file.LastChangeDate);
            File.SetAttributes(fs.Name, file.Attributes);
          }

          fs = null;
        }
      }
    }

    private static void HandleExtractInputException(Exception e, ref IPackageFile file, ISetupUI ui, ICore core)
    {
      // Sources that cannot be reopened do not allow a retry.
      if ((core.Bundle.Source.Flags & SourceFlags.Reopenable) == 0)
        throw e;

      if (!ui.OnRetriableError(RetriableError.ExtractionInputError, e.Message))
        throw e;

      // The index is looked up before reopening, because after ReopenPackage the old file object
      // is no longer used.
      int index = core.Bundle.Package.IndexOf(file);

      if(index == -1)
        throw new SilentException(e);

      try
      {
        core.Bundle.ReopenPackage();
      }
      catch (Exception)
      {
        // A failed reopen returns without throwing, so the caller's loop retries with the old file
        // object.
        return;
      }

      file = core.Bundle.Package[index];
      
      if(file == null)
        throw new SilentException(e);
    }

    internal static void HandleExtractOutputException(Exception e, ISetupUI ui, ICore core)
    {
      if(!ui.OnRetriableError(RetriableError.ExtractionOutputError, e.Message))
        throw new SilentException(e);
    }

    /// <summary>
    /// 256 KiB copy buffer.
    /// </summary>
    private const int IO_BUFFER_SIZE = 1024 * 256;
  }
}
