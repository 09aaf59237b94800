using System.IO;
using System.Linq;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    /// <summary>
    /// Writes the framework file: each .jspre plugin in order, then the linker's .js. A build without threads is
    /// wrapped in a function named as the threaded build's EXPORT_NAME, so that the loader calls every build the same way.
    /// </summary>
    public static class FrameworkAssembler
    {
        public static NPath Setup(bool threadsSupport, NPath destination, NPath source, NPath[] jspreFiles)
        {
            var arguments = new[] { threadsSupport ? "true" : "false", destination.InQuotes(), source.InQuotes() }.Concat(jspreFiles.Select(file => file.InQuotes()));
            return Program.SetupStep(nameof(FrameworkAssembler), destination, jspreFiles.Append(source), arguments);
        }

        /// <summary>
        /// The arguments are threadsSupport, the destination, the linker's .js, then the .jspre plugins in order.
        /// </summary>
        public static void Run(string[] args)
        {
            var framework = string.Join("\n", args.Skip(3).Append(args[2]).Select(File.ReadAllText));
            // A threaded build is already modularized under EXPORT_NAME by the linker.
            if (!bool.Parse(args[0]))
                framework = $"function unityFramework(Module) {{\n{framework}\n}}\n";
            File.WriteAllText(args[1], framework);
        }
    }
}
