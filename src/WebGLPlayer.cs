/*
 * Turns a player build into a WebGL web build. The constructor picks an Emscripten SDK. IL2CPP
 * output is built as a static library and linked with runtime modules and plugins into JavaScript
 * and either wasm or a memory init file. Every output is renamed, optionally hashed and
 * compressed, and non-streaming data files are packed into one data file. Finally the loader and
 * the HTML template are preprocessed with the final output names. SetupPlayerBuild chains lazy
 * sequences whose steps fill m_DataFiles and m_BuildOutputFiles. The loader step reads names that
 * earlier steps recorded, so the order of that chain matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Emscripten;
using Bee.Tools;
using BeeBuildProgramCommon;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using WebGLPlayerBuildProgram.Data;

namespace WebGLPlayerBuildProgram
{
    /// <summary>
    /// Overrides the base build program's directory, toolchain and IL2CPP hooks, and adds the
    /// Emscripten link and web post-processing steps on top of the base player build.
    /// </summary>
    public class WebGLPlayer : PlayerBuildProgramBase
    {
        /// <summary>
        /// One shared MD5 instance used by GetOutputFilePath to name files after their content;
        /// each digest is 16 bytes, written as 32 lowercase hex characters.
        /// </summary>
        readonly HashAlgorithm m_Hash = MD5.Create();
        /// <summary>
        /// Root for everything WebGL-specific used here: the SDK folders, lib, prejs, modules,
        /// Preprocess.js, Demangle.js, the Brotli binaries and the default resources.
        /// </summary>
        NPath WebGLBuildToolsDir => $"{PlatformBuildTargetDir}/BuildTools";
        EmscriptenSdk m_EmscriptenSDK;
        /// <summary>
        /// One extension shared by the generated-code library name and both EmscriptenToolchain
        /// instances, so the IL2CPP library and the linked modules agree on ".bc".
        /// </summary>
        string _emscriptenStaticLibraryExtension = ".bc";
        protected override bool SupportsEngineStripping => true;
        protected override bool CopyIl2CppResources => WebGlConfig.useEmbeddedResources;
        /// <summary>
        /// Of IL2CPP's etc files, only the machine.config under etc/mono/4.0 passes this filter.
        /// </summary>
        protected override Func<NPath, bool> CopyIl2CppEtcFilter => path => path.ToString().EndsWith("etc/mono/4.0/machine.config");
        protected override string ArtifactsSubFolderName => "WebGL";
        /// <summary>
        /// Maps a source file path to its path inside the packed data file. A second entry for the
        /// same source replaces the first.
        /// </summary>
        Dictionary<string, string> m_DataFiles = new Dictionary<string, string>();
        /// <summary>
        /// Maps an output kind to the final file name it was given. Keys are the file extension, or
        /// "framework.js" and "symbols.json" for those two outputs. GetPreprocessorArguments reads
        /// it back to tell the loader the names.
        /// </summary>
        Dictionary<string, NPath> m_BuildOutputFiles = new Dictionary<string, NPath>();
        WebGLPlayerBuildConfig WebGlConfig { get; }
        public WebGLPlayer(string[] args) : base(args)
        {
            ArtifactLocationPolicy.Factory = (program, configuration) => new ShortPathArtifactLocationPolicy(m_Artifacts, program, configuration, false);

            // The WebGL options are read once here, and everything below, including the linker
            // flags, compression and file naming, branches on them.
            WebGlConfig = m_Context.InputData.Get<WebGLPlayerBuildConfig>();
            var architecture = WebGlConfig.useWasm ? EmscriptenArchitecture.Wasm : EmscriptenArchitecture.AsmJs;
            // Prefers a host-specific SDK folder; on macOS that is BuildTools/Emscripten-mac-x64
            // if that directory exists. All three fallback picks are the same
            // BuildTools/Emscripten folder.
            var localEmscriptenDir = HostPlatform.Pick($"{WebGLBuildToolsDir}/Emscripten-linux-x64", $"{WebGLBuildToolsDir}/Emscripten-mac-x64", $"{WebGLBuildToolsDir}/Emscripten-win-x64");
            var emscriptenDir = Directory.Exists(localEmscriptenDir) ? localEmscriptenDir : HostPlatform.Pick($"{WebGLBuildToolsDir}/Emscripten", $"{WebGLBuildToolsDir}/Emscripten", $"{WebGLBuildToolsDir}/Emscripten");
            m_EmscriptenSDK = new EmscriptenSdk(emscriptenDir, architecture);
        }

        /// <summary>
        /// Base name for the named outputs. For DestinationPath "/out/Game", this gives
        /// "/out/Game/Build/Game", and outputs append ".wasm", ".data", ".framework.js" and so on.
        /// </summary>
        NPath PlayerBuildFilesBasePath => $"{DestinationPath}/Build/{DestinationPath.FileName}";
        protected override NPath PlayerDataDir => PlayerBuildConfig.DestinationPath;
        protected override NPath PlayerPluginsDir => null;
        protected override NPath PlayerBackupDir => null;
        protected override NPath PlayerIl2CppDataDir => "Il2CppData";
        protected override NPath PlayerLibDir => null;
        protected override NPath BaseLibDir => $"{PlatformBuildTargetDir}/Variations/development/";
        /// <summary>
        /// Keeps the generated-code library name in step with the ".bc" files that the Emscripten
        /// toolchains produce.
        /// </summary>
        protected override NPath GeneratedCodeLibraryExtension => _emscriptenStaticLibraryExtension;
        
        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new Unity.IL2CPP.Bee.BuildLogic.WebGL.WebGLBuildLogic(data, m_EmscriptenSDK);
        /// <summary>
        /// IL2CPP code is built as a static library, which SetupPlayerExecutable then links by path
        /// from Il2CppOutput/build.
        /// </summary>
        protected override NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.StaticLibraryFormat;
        protected override string Il2CppPlatformName => "WebGL";
        protected override string LinkerArchitecture => "EmscriptenJavaScript";

        protected override IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            // Files outside StreamingAssets are not copied. They are recorded for packing by
            // SetupAssembleData, and the empty result means no copy step is made for them.
            // StreamingAssets files keep the base behaviour.
            if (!dataRelativePath.IsChildOf("StreamingAssets"))
            {
                m_DataFiles[srcFile.ToString()] = dataRelativePath.ToString();
                return Array.Empty<NPath>();
            }

            return base.SetupPlayerDataFile(dataRelativePath, srcFile);
        }

        protected override ConversionSettings CreateConversionSettings()
        {
            var settings = base.CreateConversionSettings();
            // SetupEditorBuildOutput copies a MethodMap.tsv from the IL2CPP Symbols folder, so the
            // method map has to be emitted.
            settings.EmitMethodMap = true;
            settings.EnableStacktrace = WebGlConfig.exceptionMode == WebGLExceptionSupport.FullWithStacktrace;
            // The >= tests depend on the numeric order of WebGLExceptionSupport values. Modes from
            // FullWithoutStacktrace upward enable null and array bounds checks, while only
            // FullWithStacktrace adds stack traces.
            settings.EmitNullChecks = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;
            settings.EnableArrayBoundsCheck = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;
            return settings;
        }

        /// <summary>
        /// Because nothing is yielded, no copy action is made for any plugin. SetupPlayerExecutable
        /// links .jslib, .bc and .a plugins, and SetupAssembleFramework merges .jspre plugins.
        /// </summary>
        protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest)
        {
            // WebGL player treats plugin files as artifacts used during linking.
            yield break;
        }

        /// <summary>
        /// Extra C++ files from the IL2CPP config are resolved through Packages and added to the
        /// generated code. They are kept out of lumping so each compiles on its own, and only they
        /// get the UNITY_WEBGL=1 define.
        /// </summary>
        protected override Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var result = base.SetupIl2Cpp(gameAssemblyOutput);
            var additionalFiles = Il2CppConfig.AdditionalCppFiles.Select(Packages.Resolve);
            result.ConversionResult.GeneratedCode.Sources.Add(additionalFiles);
            result.ConversionResult.GeneratedCode.NonLumpableFiles.Add(additionalFiles);
            result.ConversionResult.GeneratedCode.PerFileDefines.Add("UNITY_WEBGL=1", additionalFiles);
            return result;
        }
        /// <summary>
        /// Returns no entries; the extra C++ files reach the build through SetupIl2Cpp instead.
        /// </summary>
        protected override string[] AdditionalCppFilesForIl2Cpp => Array.Empty<string>();

        /// <summary>
        /// Describes the final Emscripten link of engine modules, game code and plugins. Each
        /// linker output is then routed to symbol stripping, framework assembly or plain
        /// post-processing.
        /// </summary>
        private IEnumerable<NPath> SetupPlayerExecutable()
        {
            var webGLLibDir = new NPath($"{WebGLBuildToolsDir}/lib");
            var webGLPreJsDir = new NPath($"{WebGLBuildToolsDir}/prejs");
            NPath webGLModulesDir;
            // Without an explicit modulesDirectory, the folder name is built from flags.
            // Development with threads gives lib/modules_development_mt, and a release build with
            // optimizeForSize and no threads gives lib/modules_optsize. Development builds never
            // take _optsize.
            if (string.IsNullOrEmpty(WebGlConfig.modulesDirectory))
            {
                var moduleSuffix = string.Empty;
                if (PlayerBuildConfig.Development)
                    moduleSuffix += "_development";
                if (WebGlConfig.threadsSupport)
                    moduleSuffix += "_mt";
                if (!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize)
                    moduleSuffix += "_optsize";
                webGLModulesDir = new NPath($"{webGLLibDir}/modules{moduleSuffix}/");
            }
            else
            {
                webGLModulesDir = new NPath(WebGlConfig.modulesDirectory);
                // A relative modulesDirectory is taken from WebGLBuildToolsDir, while an absolute
                // one is used as given.
                if (webGLModulesDir.IsRelative)
                    webGLModulesDir = new NPath($"{WebGLBuildToolsDir}/{webGLModulesDir}");
            }

            // Plugins are split by extension, which NPath gives without the dot. Files other than
            // jslib, bc and a do not enter the link here.
            var pluginPaths = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => Packages.Resolve(plugin.AssetPath)).ToArray();
            var jslibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "jslib").ToArray();
            var staticLibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "bc" || pluginPath.Extension == "a").ToArray();

            // The user pre-js placeholder is listed before the prejs folder's scripts. The game
            // code comes from the IL2CPP static library, and the runtime is every .bc and .a file
            // in the chosen modules folder.
            var playerExecutable = new NativeProgram("build")
            {
                Libraries =
                {
                    //libraries
                    webGLLibDir.FilesIfExists("*.js").Select(path => new JavascriptLibrary(path)),
                    new PreJsLibrary(new NPath($"{WebGLBuildToolsDir}/UserJsprePlaceholder.js")),
                    //prejs
                    webGLPreJsDir.FilesIfExists("*.js").Select(path => new PreJsLibrary(path)),
                    //code
                    new StaticLibrary($"{Il2CppOutput}/build/{GameAssemblyName}"),
                    //runtime
                    webGLModulesDir.FilesIfExists("*.bc").Select(path => new StaticLibrary(path)),
                    webGLModulesDir.FilesIfExists("*.a").Select(path => new StaticLibrary(path)),
                    //plugins
                    jslibPlugins.Select(path => new JavascriptLibrary(path)),
                    staticLibPlugins.Select(path => new StaticLibrary(path))
                },
            };

            // With exception support off, catching is disabled at link time (see
            // DISABLE_EXCEPTION_CATCHING below), and ExceptionLogger.js is added as a pre-js
            // instead.
            if (WebGlConfig.exceptionMode == WebGLExceptionSupport.None)
                playerExecutable.Libraries.Add(new PreJsLibrary($"{WebGLBuildToolsDir}/ExceptionLogger.js"));

            // The memory init file exists only for asm.js builds. Optimisation is "s" only for a
            // release build with optimizeForSize and "3" otherwise. The symbol map and profiling
            // are release-only and follow debugSymbolMode. INITIAL_MEMORY is totalMemory for
            // asm.js or threaded builds, and 32MB otherwise with growth allowed.
            playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                .WithMemoryInitFile(!WebGlConfig.useWasm)
                .WithOptLevel(PlayerBuildConfig.Development || !WebGlConfig.optimizeForSize ? "3" : "s")
                .WithDebugLevel(PlayerBuildConfig.Development ? "2" : "0")
                .WithOutputEol(EmscriptenLineEndingsMode.Unix)
                .WithNoExitRuntime(true)
                .WithEmitSymbolMap(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.External)
                .WithEnableProfiling(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.EmscriptenProfiling)
                .WithExportedRuntimeMethods("addRunDependency", "removeRunDependency", "FS_createPath", "FS_createDataFile", "ccall", "cwrap", "stackTrace")
                .WithMultithreading_Linker(WebGlConfig.threadsSupport ? EmscriptenMultithreadingMode.Enabled : EmscriptenMultithreadingMode.Disabled)
                .WithEmscriptenSetting("FULL_ES3", "1")
                .WithEmscriptenSetting("MAX_WEBGL_VERSION", "2")
                .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_LOCATION", "1")
                .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_BINDING", "1")
                .WithEmscriptenSetting("DYNCALLS", "1")
                .WithEmscriptenSetting("DISABLE_EXCEPTION_CATCHING", WebGlConfig.exceptionMode != WebGLExceptionSupport.None ? "0" : "1")
                .WithEmscriptenSetting("INITIAL_MEMORY", !WebGlConfig.useWasm || WebGlConfig.threadsSupport ? $"{WebGlConfig.totalMemory}" : "32MB")
                .WithEmscriptenSetting("ALLOW_MEMORY_GROWTH", "1")
                .WithEmscriptenSetting("ASSERTIONS", PlayerBuildConfig.Development ? "1" : "0")
            );
            if (PlayerBuildConfig.Development)
            {
                // Demangling support is linked only into development builds, alongside
                // ASSERTIONS=1 set above.
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker.WithEmscriptenSetting("DEMANGLE_SUPPORT", "1"));
            }
            if (WebGlConfig.threadsSupport)
            {
                // Threaded builds are modularized under the name unityFramework with a pool of 8
                // pthreads. MAXIMUM_MEMORY is set to the same totalMemory as INITIAL_MEMORY.
                // PROXY_TO_PTHREAD is on only when modulesDirectory is exactly
                // "lib/modules_testing_mt".
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("PTHREAD_POOL_SIZE", "8")
                    .WithEmscriptenSetting("MODULARIZE", "1")
                    .WithEmscriptenSetting("EXPORT_NAME", "unityFramework")
                    .WithEmscriptenSetting("PROXY_TO_PTHREAD", WebGlConfig.modulesDirectory == "lib/modules_testing_mt" ? "1" : "0")
                    .WithEmscriptenSetting("MAXIMUM_MEMORY", $"{WebGlConfig.totalMemory}")
                );
            }

            // This enables users to pass custom arguments to the emscripten linker
            playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker.WithCustomFlags_workaround(WebGlConfig.emscriptenLinkerArgs));

            var toolchain = new EmscriptenToolchain(m_EmscriptenSDK, _emscriptenStaticLibraryExtension);
            var exeFormat = new EmscriptenExecutableFormat(toolchain, "js");
            // Code generation is always Release, and development builds differ only through the
            // linker opt, debug and assertion settings above.
            var playerDeployed = playerExecutable.SetupSpecificConfiguration(new NativeProgramConfiguration(CodeGen.Release, toolchain, true), exeFormat);
            foreach (var p in playerDeployed.Paths)
            {
                // A symbols output is stripped into a .symbols.json first. A .js output, such as
                // build.js, becomes build.framework.js and then Game.framework.js plus the
                // compression extension. Other outputs such as wasm or mem go straight to naming
                // and compression.
                if (p.FileName.EndsWith("js.symbols") || p.FileName.EndsWith("js.symbols.stripped"))
                    yield return SetupPostProcessBuildFile(SetupSymbolStripping(p));
                else if (p.Extension == "js")
                    yield return SetupPostProcessBuildFile(SetupAssembleFramework(p));
                else
                    yield return SetupPostProcessBuildFile(p);
            }
        }

        /// <summary>
        /// IL2CPP gets the same SDK and library extension as the final link, so its static library
        /// can be linked there.
        /// </summary>
        protected override ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            return new EmscriptenToolchain(m_EmscriptenSDK, _emscriptenStaticLibraryExtension);
        }

        string PreprocessorArgument(string variable, string value)
        {
            var sb = new StringBuilder();
            foreach (var c in value)
            {
                if ('0' <= c && c <= '9' || 'a' <= c && c <= 'z' || 'A' <= c && c <= 'Z' || c == ' ' || c == '.' || c == '/')
                    sb.Append(c);
                else
                {
                    sb.Append(@"\");
                    sb.Append(c < 256 ? "x" : "u");
                    sb.Append(((int)c).ToString(c < 256 ? "x2" : "x4"));
                }
            }
            return $" \"{variable}='{sb}'\"";
        }

        /// <summary>
        /// Booleans and integers are passed unquoted as NAME=true/false or NAME=number, with the
        /// same leading space.
        /// </summary>
        string PreprocessorArgument(string variable, bool value)
        {
            return " \"" + variable + "=" + (value ? "true" : "false") + "\"";
        }

        string PreprocessorArgument(string variable, int value)
        {
            return $" \"{variable}={value}\"";
        }

        /// <summary>
        /// Adds a cached build action that cds into WebGLBuildToolsDir and runs Preprocess.js under
        /// the SDK's node. Because of that cd, a relative source path such as
        /// "UnityLoader/UnityLoader.js" is found under the tools folder, and the output path is
        /// made absolute. The destination is returned at once, while the work happens when the
        /// action runs.
        /// </summary>
        private NPath SetupPreprocessJSFile(NPath source, NPath destination, bool minify, string arguments)
        {
            Backend.Current.AddAction(
                "PreprocessJS",
                new[] { destination },
                new[] { source },
                FilesHelper.ChangeWorkingDirCommand + " " + WebGLBuildToolsDir.InQuotes() + " && " + m_EmscriptenSDK.NodeExe.InQuotes(),
            new[] {
                $"{WebGLBuildToolsDir}/Preprocess.js".InQuotes(),
                PreprocessorArgument("locals.cwd", WebGLBuildToolsDir.ToString()),
                PreprocessorArgument("locals.inputPath", source.ToString()),
                PreprocessorArgument("locals.outputPath", destination.MakeAbsolute().ToString()),
                PreprocessorArgument("locals.minifyOutput", minify),
                arguments
            },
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

            return destination;
        }

        private IEnumerable<NPath> SetupAssembleData()
        {
            // Default resources and builtin extra resources are always packed, alongside the files
            // that SetupPlayerDataFile recorded.
            m_DataFiles[$"{WebGLBuildToolsDir}/data/unity_default_resources"] = "Resources/unity_default_resources";
            m_DataFiles[$"{PlayerBuildConfig.StagingArea}/Data/Resources/unity_builtin_extra"] = "Data/Resources/unity_builtin_extra";

            // Every m_DataFiles entry goes into artifacts/webgl.data. Its extension "data" becomes
            // the m_BuildOutputFiles key that GetPreprocessorArguments reads.
            var dataTmp = new DataAssembler().Setup($"{m_Artifacts}/webgl.data", m_DataFiles);
            yield return SetupPostProcessBuildFile(dataTmp);
        }

        NPath SetupCompressAndMarkBrotli(NPath input, NPath output)
        {
            // Picks the host's Brotli binary, such as BuildTools/Brotli/win_x86_64/brotli plus the
            // host's executable suffix.
            var executable = $"{WebGLBuildToolsDir}/Brotli/{HostPlatform.Pick("linux_x86_64", "macos", "win_x86_64")}/brotli{HostPlatform.Exe}";
            // Writes the compressed output directly and passes a fixed UnityWeb comment string to
            // brotli as the marker, so no separate marking step follows.
            Backend.Current.AddAction(
                "Brotli",
                new[] { output },
                new[] { input },
                executable.InQuotes(),
                new[] { "-o", output.InQuotes(), "-i", input.InQuotes(), "--comment", "\"UnityWeb Compressed Content (brotli)\"" },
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
                true,
                null,
                CachingMode.Enabled,
                null,
                null,
                " ");
            return output;
        }

        NPath SetupCompressAndMarkGzip(NPath input, NPath output)
        {
            var executable = EditorConfig.EditorContentsPath + "/Tools/" + HostPlatform.Pick("7za", "7za", "7z.exe");
            // Gzip takes two steps: 7-Zip writes "<input>.unmarked", and GzipMarker turns that
            // into the final output.
            var unmarkedFile = new NPath($"{input}.unmarked");

            Backend.Current.AddAction(
                "7z",
                new[] { unmarkedFile },
                new[] { input },
                executable.InQuotes(),
                new[] { "a", "-tgzip", unmarkedFile.InQuotes(), input.InQuotes() },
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
                true,
                null,
                CachingMode.Enabled,
                null,
                null,
                " ");

            return GzipMarker.Setup(unmarkedFile, output);
        }

        /// <summary>
        /// Development builds are always copied uncompressed, whatever compressionFormat says, and
        /// so is a release build with compression Disabled.
        /// </summary>
        NPath SetupCompression(NPath input, NPath output)
        {
            if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
            {
                return SetupCompressAndMarkBrotli(input, output);
            }
            else if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
            {
                return SetupCompressAndMarkGzip(input, output);
            }
            else
            {
                return CopyTool.Instance().Setup(output, input);
            }
        }

        /// <summary>
        /// Must agree with SetupCompression. Development builds or Disabled compression give no
        /// suffix. decompressionFallback is checked before the format, so a release Gzip or Brotli
        /// build with fallback gets ".unityweb", not ".gz" or ".br". An unknown format throws.
        /// </summary>
        string GetBuildExtension()
        {
            if (PlayerBuildConfig.Development || WebGlConfig.compressionFormat == WebGLCompressionFormat.Disabled)
                return "";
            if (WebGlConfig.decompressionFallback)
                return ".unityweb";
            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return ".gz";
            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return ".br";
            throw new InvalidDataException($"Unknown WebGL compression format: '{WebGlConfig.compressionFormat}'");
        }
        /// <summary>
        /// Chooses the final name and records it under its kind. For example, "build.framework.js"
        /// in a release Brotli build without fallback becomes
        /// "/out/Game/Build/Game.framework.js.br" under key "framework.js".
        /// </summary>
        NPath GetOutputFilePath(NPath path)
        {
            var extension = path.Extension;
            if (path.FileName.EndsWith("framework.js"))
                extension = "framework.js";
            if (path.FileName.EndsWith("symbols.json"))
                extension = "symbols.json";
            var destinationFile = new NPath($"{PlayerBuildFilesBasePath}.{extension}");
            if (WebGlConfig.nameFilesAsHashes)
            {
                // The file is read while the graph is being set up, not when actions run. A path
                // that does not exist yet is hashed as zero bytes.
                var bytes = path.Exists() ? path.ReadAllBytes() : Array.Empty<byte>();
                var hash = string.Join(string.Empty, Array.ConvertAll(m_Hash.ComputeHash(bytes), b => b.ToString("x2")));
                // With hashing, the name is the MD5 hex plus path.Extension, so build.framework.js
                // is named "<hash>.js". The m_BuildOutputFiles key stays "framework.js".
                destinationFile = new NPath($"{destinationFile.Parent}/{hash}.{path.Extension}");
            }
            destinationFile = new NPath($"{destinationFile}{GetBuildExtension()}");
            // A later call for the same kind overwrites the entry, so the loader sees the last
            // name given.
            m_BuildOutputFiles[extension] = destinationFile;

            return destinationFile;
        }
        NPath SetupPostProcessBuildFile(NPath path)
        {
            var destinationFile = GetOutputFilePath(path);
            return SetupCompression(path, destinationFile);
        }
        /// <summary>
        /// Extracts a minification map from the Emscripten symbols file, copies it to a
        /// .symbols.json file and demangles that copy in place with Demangle.js. For
        /// "build.js.symbols", the output is "build.js.symbols.json", which GetOutputFilePath files
        /// under "symbols.json".
        /// </summary>
        NPath SetupSymbolStripping(NPath symbolsPath)
        {
            var mapFile = MinificationMapExtractor.Setup(symbolsPath, $"{symbolsPath}.minificationMap");
            NPath strippingOutput = $"{symbolsPath.Parent}/{symbolsPath.FileNameWithoutExtension}.symbols.json";
            NPath demangleFile = $"{WebGLBuildToolsDir}/Demangle.js";
            // The command line cds into the tools folder before running node, which is why the
            // output path passed to Demangle.js is absolute.
            Backend.Current.AddAction(
                "Demangle",
                new[] { strippingOutput },
                new[] { demangleFile, mapFile },
                FilesHelper.CopyCommand + " " + mapFile.InQuotes(SlashMode.Native) + " " + strippingOutput.InQuotes(SlashMode.Native) + " && cd " + WebGLBuildToolsDir.InQuotes(SlashMode.Native) + " && " + m_EmscriptenSDK.NodeExe.InQuotes(SlashMode.Native),
            new[] {
                demangleFile.InQuotes(),
                strippingOutput.MakeAbsolute().InQuotes()
            },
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
            return strippingOutput;
        }

        /// <summary>
        /// Joins the linked JavaScript with every .jspre plugin into "&lt;name&gt;.framework.js".
        /// The threading flag is passed along because threaded builds are modularized at link time.
        /// </summary>
        NPath SetupAssembleFramework(NPath source)
        {
            var destination = $"{source.Parent}/{source.FileNameWithoutExtension}.framework.js";
            var pluginFiles = m_Context.InputData.Get<PluginsData>().Plugins
                .Select(plugin => Packages.Resolve(plugin.AssetPath))
                .Where(pluginPath => pluginPath.Extension == "jspre").ToArray();
            return FrameworkAssembler.Setup(WebGlConfig.threadsSupport, destination, source, pluginFiles);
        }

        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            // Concat runs each lazy sequence only when the result is enumerated, and in this
            // order. The executable and data steps record their names in m_BuildOutputFiles before
            // SetupLoaderAndTemplate needs them.
            return base.SetupPlayerBuild()
                .Concat(SetupPlayerExecutable())
                .Concat(SetupEditorBuildOutput())
                .Concat(SetupAssembleData())
                .Concat(SetupLoaderAndTemplate());
        }
        /// <summary>
        /// The loader is written as Game.loader.js without hashing or compression, and it is
        /// minified except in development. Every template file is then written under
        /// DestinationPath at the same relative path.
        /// </summary>
        private IEnumerable<NPath> SetupLoaderAndTemplate()
        {
            var loaderPath = new NPath($"{PlayerBuildFilesBasePath}.loader.js");
            // The arguments are built once, on the first enumeration, and reused for the loader
            // and every template text file.
            var preprocessorArguments = GetPreprocessorArguments(loaderPath);
            yield return SetupPreprocessJSFile("UnityLoader/UnityLoader.js".ToNPath(), loaderPath, !PlayerBuildConfig.Development, preprocessorArguments);
            var templateDir = new NPath(WebGlConfig.templatePath);
            foreach (var sourceFile in templateDir.Files(true))
            {
                var relativePath = sourceFile.RelativeTo(templateDir);
                var dest = $"{DestinationPath}/{relativePath}";

                // The template's thumbnail.png is skipped and never copied to the output.
                if (sourceFile.FileName == "thumbnail.png")
                {
                    continue;
                }

                switch (sourceFile.Extension)
                {
                    // Text formats are preprocessed without minification so template variables are
                    // replaced, .meta files are dropped, and other files are copied unchanged.
                    case "html":
                    case "php":
                    case "css":
                    case "js":
                    case "json":
                        yield return SetupPreprocessJSFile(sourceFile, dest, false, preprocessorArguments);
                        break;
                    case "meta":
                        break;
                    default:
                        yield return CopyTool.Instance().Setup(dest, sourceFile);
                        break;
                }
            }

            // The background image goes through the same naming and compression as every other
            // output, so it is written under the name that the loader receives.
            if (!string.IsNullOrEmpty(WebGlConfig.backgroundImage))
            {
                var backgroundImgPath = new NPath(WebGlConfig.backgroundImage);
                yield return SetupPostProcessBuildFile(backgroundImgPath);
            }
        }

        private string GetPreprocessorArguments(NPath loaderPath)
        {
            // The indexer throws KeyNotFoundException if the executable and data steps have not
            // recorded these names yet.
            var dataFileName = m_BuildOutputFiles["data"].FileName;
            var frameworkFileName = m_BuildOutputFiles["framework.js"].FileName;
            // "wasm" is looked up only for Wasm builds, and "mem" only for asm.js builds. These
            // conditions must stay in step with the linker outputs, which include a memory init
            // file only when useWasm is false.
            var wasmCodeFileName = WebGlConfig.useWasm ? m_BuildOutputFiles["wasm"].FileName : "";
            var memFilename = WebGlConfig.useWasm ? "" : m_BuildOutputFiles["mem"].FileName;
            // Uses the same condition as WithEmitSymbolMap in the linker settings, so the key
            // exists exactly when a symbol map is emitted.
            var symbolsFileName = !PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.External ? m_BuildOutputFiles["symbols.json"].FileName : "";
            // Calls GetOutputFilePath again with the same path, so hashing and suffixes match the
            // name that SetupLoaderAndTemplate gives the image.
            var backgroundFileName = !string.IsNullOrEmpty(WebGlConfig.backgroundImage) ? GetOutputFilePath(WebGlConfig.backgroundImage).FileName : "";

            // Build arguments
            var preprocessorArguments = "";
            preprocessorArguments += PreprocessorArgument("COMPANY_NAME", PlayerBuildConfig.CompanyName);
            preprocessorArguments += PreprocessorArgument("PRODUCT_NAME", PlayerBuildConfig.ProductName);
            preprocessorArguments += PreprocessorArgument("PRODUCT_VERSION", WebGlConfig.bundleVersion);
            preprocessorArguments += PreprocessorArgument("WIDTH", WebGlConfig.defaultWebScreenWidth);
            preprocessorArguments += PreprocessorArgument("HEIGHT", WebGlConfig.defaultWebScreenHeight);
            preprocessorArguments += PreprocessorArgument("SPLASH_SCREEN_STYLE", WebGlConfig.splashScreenStyle);
            preprocessorArguments += PreprocessorArgument("BACKGROUND_COLOR", WebGlConfig.backgroundColor);
            preprocessorArguments += PreprocessorArgument("DATA_FILENAME", dataFileName);
            preprocessorArguments += PreprocessorArgument("FRAMEWORK_FILENAME", frameworkFileName);
            preprocessorArguments += PreprocessorArgument("CODE_FILENAME", wasmCodeFileName);
            preprocessorArguments += PreprocessorArgument("MEMORY_FILENAME", memFilename);
            preprocessorArguments += PreprocessorArgument("SYMBOLS_FILENAME", symbolsFileName);
            preprocessorArguments += PreprocessorArgument("BACKGROUND_FILENAME", backgroundFileName);
            preprocessorArguments += PreprocessorArgument("USE_WASM", WebGlConfig.useWasm);
            preprocessorArguments += PreprocessorArgument("USE_THREADS", WebGlConfig.threadsSupport);
            preprocessorArguments += PreprocessorArgument("USE_WEBGL_1_0", WebGlConfig.useWebGL10);
            preprocessorArguments += PreprocessorArgument("USE_WEBGL_2_0", WebGlConfig.useWebGL20);
            // The power preference is passed as its integer value, not its name.
            preprocessorArguments += PreprocessorArgument("WEBGL_POWER_PREFERENCE", (int)WebGlConfig.powerPreference);
            preprocessorArguments += PreprocessorArgument("USE_DATA_CACHING", WebGlConfig.dataCaching);
            // Empty in development or without fallback. Otherwise it is the enum member name, such
            // as "Gzip" or "Brotli", for the loader to choose a decompressor.
            preprocessorArguments += PreprocessorArgument("DECOMPRESSION_FALLBACK", PlayerBuildConfig.Development || !WebGlConfig.decompressionFallback ? "" : WebGlConfig.compressionFormat.ToString());
            preprocessorArguments += PreprocessorArgument("TOTAL_MEMORY", WebGlConfig.totalMemory);
            preprocessorArguments += PreprocessorArgument("DEVELOPMENT_PLAYER", PlayerBuildConfig.Development);
            preprocessorArguments += PreprocessorArgument("UNITY_VERSION", EditorConfig.UnityVersion);
            // Custom template keys follow the built-in ones and go through the same string
            // escaping.
            foreach (var customArg in WebGlConfig.templateCustomKeys)
                preprocessorArguments += PreprocessorArgument(customArg.key, customArg.value);
            preprocessorArguments += PreprocessorArgument("LOADER_FILENAME", loaderPath.FileName);

            return preprocessorArguments;
        }

        /// <summary>
        /// Copies the linker-to-editor data and IL2CPP's MethodMap.tsv into Temp/EditorBuildOutput,
        /// keeping their file names.
        /// </summary>
        private IEnumerable<NPath> SetupEditorBuildOutput()
        {
            yield return FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/" + LinkerToEditorData.FileName, LinkerToEditorData);
            var symbolMapFile = new NPath($"{Il2CppOutput}/cpp/Symbols/MethodMap.tsv");
            yield return FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/" + symbolMapFile.FileName, symbolMapFile);
        }
    }
}
