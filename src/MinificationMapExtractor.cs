/*
 * Converts a symbol map of "minified:original" lines into one JSON object from minified to
 * original name; Setup records the step, and Run does the work when Program is started with the
 * step's name.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    /// <summary>
    /// Turns Emscripten's symbol map, lines of "minified:original", into one JSON object from minified to original name.
    /// </summary>
    public static class MinificationMapExtractor
    {
        public static NPath Setup(NPath symbols, NPath output)
        {
            return Program.SetupStep(nameof(MinificationMapExtractor), output, new[] { symbols }, new[] { symbols.InQuotes(), output.InQuotes() });
        }

        public static void Run(string[] args)
        {
            var map = new Dictionary<string, string>();
            foreach (var line in File.ReadLines(args[0]))
            {
                var separator = line.IndexOf(':');
                // Splitting at the first colon keeps later colons in the original name; a line
                // without a colon, or starting with one, is skipped, and a repeated minified name
                // keeps its last value.
                if (separator > 0)
                    map[line.Substring(0, separator)] = line.Substring(separator + 1);
            }
            File.WriteAllText(args[1], JsonSerializer.Serialize(map));
        }
    }
}
