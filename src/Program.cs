/*
 * Sets the app identity, applies any --site override, then runs either the self-test or the main
 * window and returns its exit code.
 */
using System;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner {
  internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
      AppInfo.Init("LanmeLio Battery Label Scanner", "label", "1.0");
      // The override is applied before either path runs; the last --site pair wins, and a trailing
      // --site with no value is ignored.
      for (int i = 0; i + 1 < args.Length; i++)
        if (string.Equals(args[i], "--site", StringComparison.OrdinalIgnoreCase)) AppInfo.SiteBase = args[i + 1];
      if (SelfTest.Handles(args)) return SelfTest.Run(args);
      return KitProgram.Run(args, a => new MainWindow(a));
    }
  }
}
