using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Bee.Core;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    public static class Program
    {
        static readonly Dictionary<string, Action<string[]>> s_Steps = new Dictionary<string, Action<string[]>>
        {
            [nameof(DataAssembler)] = DataAssembler.Run,
            [nameof(GzipMarker)] = GzipMarker.Run,
            [nameof(MinificationMapExtractor)] = MinificationMapExtractor.Run,
            [nameof(FrameworkAssembler)] = FrameworkAssembler.Run,
        };

        /// <summary>
        /// "WebGLPlayerBuildProgram &lt;input data folder&gt;" prints the build graph as JSON. The actions of the
        /// program's own steps run it again as "WebGLPlayerBuildProgram &lt;step&gt; &lt;arguments&gt;".
        /// </summary>
        public static int Main(string[] args)
        {
            if (s_Steps.TryGetValue(args[0], out var step))
            {
                try
                {
                    step(args.Skip(1).ToArray());
                    return 0;
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException)
                {
                    Console.Error.WriteLine($"{args[0]}: {e.Message}");
                    return 1;
                }
            }

            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            Console.WriteLine(JsonSerializer.Serialize(Plan(args), options));
            return 0;
        }

        /// <summary>
        /// The steps of SetupPlayerBuild are lazy iterators, so each one is enumerated to its end to record its actions.
        /// </summary>
        public static List<BuildAction> Plan(string[] args)
        {
            Backend.Current = new Backend();
            foreach (var _ in new WebGLPlayer(args).SetupPlayerBuild())
            {
            }
            return Backend.Current.Actions;
        }

        /// <summary>
        /// Records an action that runs this program with the step's name and arguments; the step writes output.
        /// </summary>
        internal static NPath SetupStep(string step, NPath output, IEnumerable<NPath> inputs, IEnumerable<string> arguments)
        {
            Backend.Current.AddAction(
                step,
                new[] { output },
                inputs.ToArray(),
                "dotnet",
                new[] { typeof(Program).Assembly.Location.InQuotes(), step }.Concat(arguments).ToArray(),
                false,
                null,
                null,
                true,
                false,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                CachingMode.Enabled,
                null,
                null,
                " ");
            return output;
        }
    }
}
