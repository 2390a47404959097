/*
 * Type codes of uninstall log records, held as a 16-bit unsigned value; the entries Run through
 * MutexCheck are numbered consecutively from 128.
 */
namespace ISULR.Model
{
  internal enum RecordType : ushort
  {
    UserDefined = 1,
    StartInstall = 16,
    EndInstall = 17,
    CompiledCode = 32,

    Run = 128,
    DeleteDirOrFiles = 129,
    DeleteFile = 130,
    DeleteGroupOrItem = 131,
    IniDeleteEntry = 132,
    IniDeleteSection = 133,
    RegDeleteEntireKey = 134,
    RegClearValue = 135,
    RegDeleteKeyIfEmpty = 136,
    RegDeleteValue = 137,
    DecrementSharedCount = 138,
    RefreshFileAssoc = 139,
    MutexCheck = 140
  }
}
