/*
 * Asks the Windows Restart Manager which processes hold given files open. The constructor starts a
 * session with a fresh GUID key. RegisterFiles adds file paths to that session,
 * EnumerateLockingProcesses lists the IDs of the processes using them, and Dispose ends the
 * session. The session handle is the only state these calls share, so they must run in that order.
 * Each non-zero native result is raised as a Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VallaVio.Targets.Shared
{
  internal class RestartManager : IDisposable
  {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RM_PROCESS_INFO
    {
      public RM_UNIQUE_PROCESS Process;
      /// <summary>
      /// Fixed-size inline buffers; the extra character holds the terminating null, so names carry
      /// at most 255 and 63 characters.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
      public string strAppName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
      public string strServiceShortName;
      public RM_APP_TYPE ApplicationType;
      public uint AppStatus;
      public uint TSSessionId;
      [MarshalAs(UnmanagedType.Bool)]
      public bool bRestartable;
    }

    enum RM_APP_TYPE
    {
      RmUnknownApp = 0,
      RmMainWindow = 1,
      RmOtherWindow = 2,
      RmService = 3,
      RmExplorer = 4,
      RmConsole = 5,
      RmCritical = 1000
    }

    const int RmRebootReasonNone = 0;
    const int CCH_RM_MAX_APP_NAME = 255;
    const int CCH_RM_MAX_SVC_NAME = 63;
    const int ERROR_MORE_DATA = 234;

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, [In] RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
    static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

    [StructLayout(LayoutKind.Sequential)]
    private struct RM_UNIQUE_PROCESS
    {
      public int dwProcessId;
      public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    string key;
    uint handle;

    public RestartManager()
    {
      key = Guid.NewGuid().ToString();

      int res = RmStartSession(out handle, 0, key);
      if (res != 0)
        throw new Win32Exception(res);
    }

    public void RegisterFiles(List<string> files)
    {
      string[] array = files.ToArray();

      int res = RmRegisterResources(handle, (uint)array.Length, array, 0, null, 0, null);
      if (res != 0)
        throw new Win32Exception(res);
    }

    /// <summary>
    /// This is a lazy iterator: no native call runs until the caller starts enumerating, so errors
    /// also surface only then.
    /// </summary>
    public IEnumerable<int> EnumerateLockingProcesses()
    {
      uint pnProcInfo = 0;
      uint lpdwRebootReasons = RmRebootReasonNone;

      RM_PROCESS_INFO[] processInfo = null;
      int res;
      do
      {
        uint pnProcInfoNeeded = 0;

        // The first query passes no buffer. A zero result means no process uses the files, and
        // ERROR_MORE_DATA reports in pnProcInfoNeeded how many entries are needed.
        res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);
        if (res == 0)
          yield break;

        if (res != ERROR_MORE_DATA)
          throw new Win32Exception(res);

        processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
        pnProcInfo = pnProcInfoNeeded;

        // If more processes take the files between the two calls, this returns ERROR_MORE_DATA
        // again and the loop asks afresh; e.g. 3 needed, an array of 3 allocated, a fourth process
        // appears, and the next pass sizes the array again.
        res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
      }
      while (res == ERROR_MORE_DATA);

      if (res != 0)
        throw new Win32Exception(res);

      // After success pnProcInfo holds the number of entries actually filled, so only those are
      // read.
      for (int i = 0; i < pnProcInfo; i++)
        yield return processInfo[i].Process.dwProcessId;
    }

    public void Dispose()
    {
      // Only a non-zero session handle is passed to RmEndSession.
      if (handle != 0)
        RmEndSession(handle);
    }
  }
}
