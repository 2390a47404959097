/*
 * Downloads or probes HTTP resources with retries, resumable transfers, cancellation checks and
 * progress reports. DownloadHttp loops over requests built by PrepareRequest. Transient connection
 * failures go to HandleWebException, which counts tries and, once they run out, asks the UI
 * whether to keep trying. A resumed reply is kept only if ParseContentRange shows it continues at
 * the bytes already written. DownloadSettings reads retry counts, delays, timeouts and certificate
 * handling from core variables, and DownloadResult carries back length, status, encoding and
 * content type.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VallaVio.Targets.Shared.Interfaces;

namespace VallaVio.Targets.Shared
{
  public static class WebHelper
  {
    public const string VAR_WEBHELPER_RETRY_COUNT = "~WebHelper.retryCount";
    public const string VAR_WEBHELPER_RETRY_DELAY = "~WebHelper.retryDelay";
    public const string VAR_WEBHELPER_CONNECTION_TIMEOUT = "~WebHelper.connectionTimeout";
    public const string VAR_WEBHELPER_IO_TIMEOUT = "~WebHelper.ioTimeout";
    public const string VAR_WEBHELPER_NO_HTTPS_VALIDATION = "~WebHelper.noHttpsValidation";

    public const int DEFAULT_COUNT_TRIES = 3;
    public const int DEFAULT_RETRY_DELAY = 2;
    public const int DEFAULT_CONNECTION_TIMEOUT = 15000;
    public const int DEFAULT_IO_TIMEOUT = 15000;

    /// <summary>
    /// A single buffer reused by every read in this class.
    /// </summary>
    private static byte[] buffer = new byte[SetupHelpers.IO_BUFFER_SIZE];

    public static string DownloadString(string url)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        DownloadResult result = DownloadHttp(new DownloadSettings(url, stream));
        // GetBuffer together with the stream length decodes the written bytes without copying the
        // array; when no encoding was reported, UTF-8 is used.
        return (string.IsNullOrEmpty(result.Encoding) ? Encoding.UTF8 : Encoding.GetEncoding(result.Encoding)).GetString(stream.GetBuffer(), 0, (int)stream.Length);
      }
    }

    public static void DownloadHttp(string url, Stream stream, OnProgressDelegate onProgress, ISetupUI ui)
    {
      DownloadHttp(new DownloadSettings(url, stream, onProgress, ui));
    }

    public static DownloadResult DownloadHttp(DownloadSettings settings)
    {
      HttpWebRequest request;
      DownloadResult result = new DownloadResult(settings.Url, settings.Stream);

      // tryNum counts consecutive connection failures; position is the number of body bytes
      // written so far and serves as the resume offset.
      int tryNum = 0;
      long position = 0;
      while (true)
      {
        // A Range header is sent only once the full length is known, so the first request always
        // asks for the whole body.
        PrepareRequest(out request, position, result.ContentLength, ref settings, false);

        HttpWebResponse response;
        try
        {
          settings.OnProgress?.Invoke(new ProgressData("Common.WebHelper.Header", "Common.WebHelper.Connecting"));
          response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException e)
        {
          if (e.Status == WebExceptionStatus.ProtocolError && settings.IgnoreProtocolErrors)
            response = (HttpWebResponse)e.Response;
          else
          {
            if (HandleWebException(e, settings.UI, ref tryNum, settings.CountTries))
            {
              // retrying, making delay
              int retryDelay = settings.RetryDelay;
              // Sleeps in slices of at most one second, checking for cancellation and showing the
              // remaining whole seconds each time; e.g. 2000 ms shows 2, sleeps 1000, shows 1,
              // then sleeps 1000 more.
              while (retryDelay > 0)
              {
                if (SetupTarget.Core.IsCanceled(true))
                  return result;

                settings.OnProgress?.Invoke(new ProgressData("Common.WebHelper.Header", SetupTarget.Core.Strings.GetString("Common.WebHelper.Retry", new Local(".delay", retryDelay / 1000))));

                int delay = retryDelay > 1000 ? 1000 : retryDelay;
                Thread.Sleep(delay);
                retryDelay -= delay;
              }
            }

            // Reached after the delay, and also when the UI chose to go on after the tries ran
            // out; in that second case there is no delay.
            continue;
          }
        }

        if (SetupTarget.Core.IsCanceled(true))
        {
          response.Close();
          response.Dispose();
          return result;
        }

        // A 200 reply carries the whole body, so writing restarts at offset 0 even if a range was
        // requested. A known length is recorded so that later drops can resume, and the output is
        // pre-sized where the stream allows it.
        if (response.StatusCode == HttpStatusCode.OK)
        {
          if (response.ContentLength != -1)
          {
            settings.Stream.Position = response.ContentLength;
            result.ContentLength = response.ContentLength;
            settings.Stream.Position = 0;
            position = 0;

            try
            {
              settings.Stream.SetLength(response.ContentLength);
            }
            catch
            {
              // just skip this
            }
          }
          else
          {
            settings.Stream.Position = 0;
            position = 0;
          }
        }
        else if (response.StatusCode == HttpStatusCode.PartialContent)
        {
          // handling possible partial data mismatch

          if (!ParseContentRange(response, out long start, out long length) || start != position || length != result.ContentLength)
          {
            // A partial reply that does not start exactly at position, or that reports another
            // total, is dropped, and clearing the length makes the next request a full GET. E.g.
            // with 4096 of 10000 bytes written, "bytes 4096-9999/10000" is accepted.
            result.ContentLength = -1;
            response.Dispose();
            continue;
          }
        }

        result.HttpStatus = response.StatusCode;
        result.Encoding = response.ContentEncoding;
        result.ContentType = response.ContentType;

        using (Stream responseStream = response.GetResponseStream())
        {
          int bytes = -1;
          try
          {
            do
            {
              // Resetting to -1 before each read lets the catch below tell a failed read (bytes
              // still -1) from a failed write to the output.
              bytes = -1;
              bytes = responseStream.Read(buffer, 0, buffer.Length);

              if (SetupTarget.Core.IsCanceled(true))
                return result;

              // Zero bytes means the server has ended the body; when the length is unknown this is
              // the only normal exit.
              if (bytes == 0)
                return result;

              settings.Stream.Write(buffer, 0, bytes);
              position += bytes;

              if (settings.OnProgress != null)
                UpdateProgress(position, result.ContentLength, settings.OnProgress);
            }
            while (position != result.ContentLength);

            return result;
          }
          catch (Exception e)
          {
            if (bytes != -1) // stream output error
            {
              if (settings.UI != null)
                HandleExtractOutputException(e, settings.UI, SetupTarget.Core);
              else
                throw;
            }
            else // input error: counted and asked about as a dropped connection, then resumed
              HandleWebException(e as WebException ?? new WebException(e.Message, e, WebExceptionStatus.ReceiveFailure, null), settings.UI, ref tryNum, settings.CountTries);
          }
        }

        // After a handled error the loop sends a new request, resuming from position when the
        // length is known.
        response.Close();
        response.Dispose();
      }
    }

    public static DownloadResult ProbeHttp(DownloadSettings settings)
    {
      HttpWebRequest request;
      // A HEAD request made once with no retries: any WebException other than an ignored protocol
      // error reaches the caller.
      DownloadResult result = new DownloadResult(settings.Url, null);

      PrepareRequest(out request, 0, result.ContentLength, ref settings, true);

      HttpWebResponse response;
      try
      {
        settings.OnProgress?.Invoke(new ProgressData("Common.WebHelper.Header", "Common.WebHelper.Connecting"));
        response = (HttpWebResponse)request.GetResponse();
      }
      catch (WebException e)
      {
        if (e.Status == WebExceptionStatus.ProtocolError && settings.IgnoreProtocolErrors)
          response = (HttpWebResponse)e.Response;
        else
          throw;
      }

      // If setup was cancelled in the meantime, the result keeps its defaults, e.g. a content
      // length of -1.
      if (!SetupTarget.Core.IsCanceled(true))
      {
        result.ContentLength = response.ContentLength;
        result.HttpStatus = response.StatusCode;
        result.Encoding = response.ContentEncoding;
        result.ContentType = response.ContentType;
      }

      response.Close();
      response.Dispose();

      return result;
    }

    private static void UpdateProgress(long current, long max, OnProgressDelegate onProgress)
    {
      // A length of -1 means the size is unknown, so only the header is shown, without byte
      // counts.
      if (max == -1)
      {
        onProgress.Invoke(new ProgressData("Common.WebHelper.Header", null));
        return;
      }

      onProgress.Invoke(new ProgressData("Common.WebHelper.Header", SetupTarget.Core.Strings.GetString("Common.WebHelper.Downloading", new Local(".current", SetupHelpers.FormatByteSize(current)), new Local(".max", SetupHelpers.FormatByteSize(max))), current, max));
    }

    private static void PrepareRequest(out HttpWebRequest request, long position, long length, ref DownloadSettings settings, bool isHead)
    {
      request = WebRequest.CreateHttp(settings.Url);

      // Each request asks for its connection to be closed after the reply.
      request.KeepAlive = false;
      request.Method = isHead ? "HEAD" : "GET";

      request.UseDefaultCredentials = false;
      request.PreAuthenticate = false;

      request.UserAgent = "VallaVio.InstallBuilder.WebHelper/" + SetupTarget.SETUP_ASSEMBLY.GetName().Version;
      // Both timeouts are in milliseconds: ReadWriteTimeout limits each read or write, and Timeout
      // limits the wait for a response.
      request.ReadWriteTimeout = settings.IoTimeout;
      request.Timeout = settings.ConnectionTimeout;

      if (settings.IgnoreCertValidation)
        request.ServerCertificateValidationCallback += ServerCertificateValidationCallback;

      if (length != -1)
        request.AddRange(position);
    }

    private static bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return true;
    }

    private static bool ParseContentRange(HttpWebResponse response, out long position, out long totalLength)
    {
      position = 0;
      totalLength = 0;

      string contentRangeValue = response.Headers.Get("Content-Range");
      if (contentRangeValue == null)
        return false;

      Match match = Regex.Match(contentRangeValue, @"bytes (\d*)-(\d+)/(\d+)", RegexOptions.Compiled | RegexOptions.ECMAScript);
      if (!match.Success)
        return false;

      long.TryParse(match.Groups[1].Value, out position);
      if (!long.TryParse(match.Groups[3].Value, out totalLength))
        return false;

      return true;
    }

    private static bool HandleWebException(WebException e, ISetupUI ui, ref int tryNum, int retryCount)
    {
      // Any status outside the listed connection failures, such as a protocol error, is thrown
      // again at once.
      WebExceptionStatus status = e.Status;
      if (status == WebExceptionStatus.NameResolutionFailure ||
          status == WebExceptionStatus.ConnectFailure ||
          status == WebExceptionStatus.ReceiveFailure ||
          status == WebExceptionStatus.SendFailure ||
          status == WebExceptionStatus.ConnectionClosed ||
          status == WebExceptionStatus.Timeout ||
          status == WebExceptionStatus.ProxyNameResolutionFailure)
      {
        // With three tries, the first two failures return true for a delayed retry, and the third
        // failure asks the UI.
        tryNum++;
        if (tryNum < retryCount)
          return true;

        // Resetting the counter gives a full new round of tries if the UI chooses to go on; the
        // false return that follows means the caller retries without delay.
        tryNum = 0;
        if (ui == null || !ui.OnRetriableError(RetriableError.WebConnectionError, e.Message))
          throw new SilentException(e);
      }
      else
        throw e;

      return false;
    }

    private static void HandleExtractOutputException(Exception e, ISetupUI ui, ICore core)
    {
      // A declined prompt ends the download with a SilentException; an accepted one returns, and
      // the caller then sends a new request.
      if (ui != null && !ui.OnRetriableError(RetriableError.WebOutputError, e.Message))
        throw new SilentException(e);
    }
  }

  /// <summary>
  /// Per-download options. The constructor fills them from variables read through SetupTarget.Core,
  /// and the public fields can still be changed before the download starts.
  /// </summary>
  public struct DownloadSettings
  {
    public readonly Stream Stream;
    public readonly string Url;
    public readonly OnProgressDelegate OnProgress;
    public readonly ISetupUI UI;

    public int CountTries;
    public int RetryDelay;
    public int ConnectionTimeout;
    public int IoTimeout;
    public bool IgnoreCertValidation;
    public bool IgnoreProtocolErrors;
    public bool CaptureSpace;

    public DownloadSettings(string url, Stream stream) : this(url, stream, null, null)
    {
    }

    public DownloadSettings(string url, Stream stream, OnProgressDelegate onProgress, ISetupUI ui)
    {
      Url = url;
      OnProgress = onProgress;
      UI = ui;

      Stream = stream;

      CountTries = SetupTarget.Core.GetVariable(WebHelper.VAR_WEBHELPER_RETRY_COUNT, int.Parse, WebHelper.DEFAULT_COUNT_TRIES, true);
      // The retry delay variable is given in seconds and stored in milliseconds; e.g. the default
      // 2 becomes 2000.
      RetryDelay = SetupTarget.Core.GetVariable(WebHelper.VAR_WEBHELPER_RETRY_DELAY, int.Parse, WebHelper.DEFAULT_RETRY_DELAY, true) * 1000;
      ConnectionTimeout = SetupTarget.Core.GetVariable(WebHelper.VAR_WEBHELPER_CONNECTION_TIMEOUT, int.Parse, WebHelper.DEFAULT_CONNECTION_TIMEOUT, true);
      IoTimeout = SetupTarget.Core.GetVariable(WebHelper.VAR_WEBHELPER_IO_TIMEOUT, int.Parse, WebHelper.DEFAULT_IO_TIMEOUT, true);
      IgnoreCertValidation = SetupTarget.Core.GetVariable(WebHelper.VAR_WEBHELPER_NO_HTTPS_VALIDATION, bool.Parse, false, true);
      // Off by default, so error statuses such as 404 are rethrown; when on, the error response is
      // read like a normal reply.
      IgnoreProtocolErrors = false;
      CaptureSpace = true;
    }
  }

  public struct DownloadResult
  {
    public readonly string Url;
    public readonly Stream OutputStream;

    public long ContentLength;
    public string Encoding;
    public HttpStatusCode HttpStatus;
    public string ContentType;

    internal DownloadResult(string url, Stream outputStream)
    {
      this = default;

      Url = url;
      OutputStream = outputStream;

      // A length of -1 means the size is not known yet, and the status -1 means no response has
      // been recorded, e.g. when setup is cancelled before connecting.
      ContentLength = -1;
      Encoding = null;
      HttpStatus = (HttpStatusCode)(-1);
      ContentType = null;
    }
  }
}
