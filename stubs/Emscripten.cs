// Stand-in for the editor's Emscripten toolchain support: it records the emcc actions that the build program asks for, and runs none.
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.Emscripten
{
    public enum EmscriptenLineEndingsMode
    {
        Unix,
        Windows
    }

    public enum EmscriptenMultithreadingMode
    {
        Disabled,
        Enabled
    }

    public class EmscriptenArchitecture : Architecture
    {
        public static readonly EmscriptenArchitecture Wasm = new EmscriptenArchitecture();
        public static readonly EmscriptenArchitecture AsmJs = new EmscriptenArchitecture();
    }

    public class JavascriptLibrary : Library
    {
        public JavascriptLibrary(NPath path) : base(path)
        {
        }
    }

    public class PreJsLibrary : Library
    {
        public PreJsLibrary(NPath path) : base(path)
        {
        }
    }

    public class EmscriptenSdk
    {
        public EmscriptenSdk(NPath root, EmscriptenArchitecture architecture)
        {
            Root = root;
            Architecture = architecture;
        }

        public NPath Root { get; }
        public EmscriptenArchitecture Architecture { get; }
        public NPath NodeExe => $"{Root}/node/node{HostPlatform.Exe}";
        internal NPath Emcc => $"{Root}/emcc";
    }

    public class EmscriptenToolchain : ToolChain
    {
        readonly string m_StaticLibraryExtension;

        public EmscriptenToolchain(EmscriptenSdk sdk, string staticLibraryExtension)
        {
            Sdk = sdk;
            m_StaticLibraryExtension = staticLibraryExtension;
        }

        public EmscriptenSdk Sdk { get; }
        public override NativeProgramFormat StaticLibraryFormat => new EmscriptenStaticLibraryFormat(this, m_StaticLibraryExtension);
    }

    public class EmscriptenStaticLibraryFormat : NativeProgramFormat
    {
        public EmscriptenStaticLibraryFormat(EmscriptenToolchain toolchain, string extension) : base(toolchain, extension)
        {
        }

        public override NPath[] Setup(NativeProgram program, NPath output)
        {
            // Every define from PerFileDefines goes on this one emcc command for all sources, with
            // its file list ignored, while Bee applies such a define only when compiling the files
            // listed with it.
            var arguments = new[] { "-r", "-o", output.InQuotes() }
                .Concat(program.PerFileDefines.Select(define => $"-D{define.Define}"))
                .Concat(program.Sources.Select(source => source.InQuotes()));
            Backend.Current.Record("Compile", new[] { output }, program.Sources, ((EmscriptenToolchain)ToolChain).Sdk.Emcc.InQuotes(), arguments);
            return new[] { output };
        }
    }

    public class EmscriptenExecutableFormat : NativeProgramFormat
    {
        public EmscriptenExecutableFormat(EmscriptenToolchain toolchain, string extension) : base(toolchain, extension)
        {
        }

        public override NPath[] Setup(NativeProgram program, NPath output)
        {
            var linker = program.DynamicLinkerSettingsForEmscripten().Aggregate(new EmscriptenDynamicLinker(), (current, settings) => settings(current));
            var sdk = ((EmscriptenToolchain)ToolChain).Sdk;
            var libraries = program.Libraries;
            var arguments = linker.Flags
                .Concat(libraries.OfType<JavascriptLibrary>().Select(library => $"--js-library {library.Path.InQuotes()}"))
                .Concat(libraries.OfType<PreJsLibrary>().Select(library => $"--pre-js {library.Path.InQuotes()}"))
                .Concat(libraries.OfType<StaticLibrary>().Select(library => library.Path.InQuotes()))
                .Concat(new[] { "-o", output.InQuotes() });
            var outputs = new List<NPath> { output };
            if (sdk.Architecture == EmscriptenArchitecture.Wasm)
                outputs.Add($"{output.Parent}/{output.FileNameWithoutExtension}.wasm");
            if (linker.MemoryInitFile)
                outputs.Add($"{output}.mem");
            if (linker.EmitSymbolMap)
                outputs.Add($"{output}.symbols");
            Backend.Current.Record("Link", outputs, libraries.Select(library => library.Path), sdk.Emcc.InQuotes(), arguments);
            return outputs.ToArray();
        }
    }

    // Each setting becomes the emcc flag or "-s NAME=VALUE" setting that it names.
    public class EmscriptenDynamicLinker
    {
        internal List<string> Flags { get; } = new List<string>();
        internal bool MemoryInitFile { get; private set; }
        internal bool EmitSymbolMap { get; private set; }

        EmscriptenDynamicLinker WithFlag(bool enabled, string flag)
        {
            if (enabled)
                Flags.Add(flag);
            return this;
        }

        public EmscriptenDynamicLinker WithEmscriptenSetting(string name, string value) => WithFlag(true, $"-s {name}={value}");
        public EmscriptenDynamicLinker WithOptLevel(string level) => WithFlag(true, $"-O{level}");
        public EmscriptenDynamicLinker WithDebugLevel(string level) => WithFlag(true, $"-g{level}");
        public EmscriptenDynamicLinker WithOutputEol(EmscriptenLineEndingsMode mode) => WithFlag(true, mode == EmscriptenLineEndingsMode.Unix ? "--output_eol linux" : "--output_eol windows");
        public EmscriptenDynamicLinker WithNoExitRuntime(bool enabled) => WithEmscriptenSetting("NO_EXIT_RUNTIME", enabled ? "1" : "0");
        public EmscriptenDynamicLinker WithEnableProfiling(bool enabled) => WithFlag(enabled, "--profiling");
        public EmscriptenDynamicLinker WithExportedRuntimeMethods(params string[] methods) => WithEmscriptenSetting("EXPORTED_RUNTIME_METHODS", $"[{string.Join(",", methods)}]");
        public EmscriptenDynamicLinker WithMultithreading_Linker(EmscriptenMultithreadingMode mode) => WithEmscriptenSetting("USE_PTHREADS", mode == EmscriptenMultithreadingMode.Enabled ? "1" : "0");

        public EmscriptenDynamicLinker WithMemoryInitFile(bool enabled)
        {
            MemoryInitFile = enabled;
            return WithFlag(true, $"--memory-init-file {(enabled ? 1 : 0)}");
        }

        public EmscriptenDynamicLinker WithEmitSymbolMap(bool enabled)
        {
            EmitSymbolMap = enabled;
            return WithFlag(enabled, "--emit-symbol-map");
        }

        public EmscriptenDynamicLinker WithCustomFlags_workaround(string[] flags)
        {
            Flags.AddRange(flags);
            return this;
        }
    }
}
