// Stand-in helper: the stand-ins' data folder, named by the WINSTORE_STUB_DATA environment variable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinStore.Stubs
{
    internal static class StubData
    {
        internal static string PathOf(params string[] parts) =>
            Path.Combine(new[] { Environment.GetEnvironmentVariable("WINSTORE_STUB_DATA") }.Concat(parts).ToArray());

        internal static string Text(string file) => File.ReadAllText(PathOf(file)).Trim();

        internal static IEnumerable<string[]> Rows(string file) =>
            File.ReadAllLines(PathOf(file)).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
    }
}
