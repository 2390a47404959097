/*
 * One progress report: a title, a detail line and a position out of a maximum.
 */
namespace VallaVio.Targets.Shared.Interfaces {
  using System;

  public struct ProgressData {
    public readonly string Text;
      public readonly string Comment;
      public readonly long Current;
      public readonly long Max;

      public ProgressData(string text, string comment, long current, long max) {
          // A Max of -1 skips the range check. Current 5 with max -1 is accepted, while current 5
          // with max 3 throws. The two-argument form uses -1 for both.
          if (max != -1 && current > max)
              throw new ArgumentException("current");

          Text = text;
          Comment = comment;
          Current = current;
          Max = max;
      }

      public ProgressData(string text, string comment): this(text, comment, -1, -1) {}
  }
}
