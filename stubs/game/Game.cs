// Stand-in for the built ReSqueezed.exe, the recompiled game (a renderer that this repository cannot
// rebuild): it only prints the settings it was started with, sorted, and exits 0.
using System;
using System.Linq;

internal static class Game {
    private static int Main() {
        foreach (string key in Environment.GetEnvironmentVariables().Keys.Cast<string>()
            .Where(key => key.StartsWith("RECOMP_", StringComparison.Ordinal) || key == "RESQUEEZED_MANAGED_PLAY").OrderBy(key => key, StringComparer.Ordinal))
            Console.WriteLine(key + "=" + Environment.GetEnvironmentVariable(key));
        return 0;
    }
}
