/*
 * Names a native library with separate paths for 32-bit and 64-bit builds. Only the name is
 * validated: a null, empty or whitespace name throws.
 */
namespace VallaVio.Targets.Shared.Interfaces {
  using System;

  public struct NativeLibsSettings {
    public readonly string LibName;
      public readonly string PathX86;
      public readonly string PathX64;

      public NativeLibsSettings(string libName, string pathX86, string pathX64) {
          if (String.IsNullOrWhiteSpace(libName))
              throw new ArgumentNullException("libName");

          LibName = libName;

          PathX86 = pathX86;
          PathX64 = pathX64;
      }
  }
}
