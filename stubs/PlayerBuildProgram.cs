// Stand-in for the editor's player build program library: it reads the editor's input data and drives the
// platform program's hooks, recording the shared steps (data files, plugins, managed linker, code generator) as actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using BeeBuildProgramCommon;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace BeeBuildProgramCommon
{
    // One JSON file per type in the input data folder, named after the type; enums as names.
    public class InputData
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
        readonly string m_Folder;

        public InputData(string folder)
        {
            m_Folder = folder;
        }

        public T Get<T>() => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(m_Folder, typeof(T).Name + ".json")), s_Options);
    }

    public class BuildProgramContext
    {
        public BuildProgramContext(string inputDataFolder)
        {
            InputData = new InputData(inputDataFolder);
        }

        public InputData InputData { get; }
    }
}

namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public bool Development;
        public string CompanyName;
        public string ProductName;
        public string StagingArea;
    }

    public class Il2CppConfig
    {
        public string[] AdditionalCppFiles;
    }

    public class EditorConfig
    {
        public string UnityVersion;
        public string EditorContentsPath;
    }

    public class Plugin
    {
        public string AssetPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins;
    }
}

namespace PlayerBuildProgramLibrary
{
    // The editor resolves package paths; here an asset path is taken as it is, relative to the working directory.
    public static class Packages
    {
        public static NPath Resolve(string assetPath) => assetPath;
    }

    public class ConversionResult
    {
        public NativeProgram GeneratedCode;
    }

    public class Il2CppSetup
    {
        public ConversionResult ConversionResult;
    }

    public abstract class PlayerBuildProgramBase
    {
        protected readonly BuildProgramContext m_Context;
        protected readonly NPath m_Artifacts;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildProgramContext(args[0]);
            m_Artifacts = $"Library/Artifacts/{ArtifactsSubFolderName}";
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlatformBuildTargetDir => $"{EditorConfig.EditorContentsPath}/Platforms/{ArtifactsSubFolderName}";
        protected NPath Il2CppOutput => $"{m_Artifacts}/il2cppOutput";
        protected NPath LinkerToEditorData => $"{m_Artifacts}/LinkerToEditorData.json";
        protected string GameAssemblyName => $"GameAssembly{GeneratedCodeLibraryExtension}";
        NPath CodeGeneratorDir => $"{EditorConfig.EditorContentsPath}/il2cpp";
        NPath[] ManagedAssemblies => new NPath($"{PlayerBuildConfig.StagingArea}/Managed").FilesIfExists("*.dll");
        NPath[] LinkedAssemblies => ManagedAssemblies.Select(assembly => new NPath($"{m_Artifacts}/ManagedStripped/{assembly.FileName}")).ToArray();

        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract bool SupportsEngineStripping { get; }
        protected abstract bool CopyIl2CppResources { get; }
        protected abstract Func<NPath, bool> CopyIl2CppEtcFilter { get; }
        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath PlayerBackupDir { get; }
        protected abstract NPath PlayerIl2CppDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract string[] AdditionalCppFilesForIl2Cpp { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain);
        protected abstract ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath);
        protected abstract IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest);

        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            if (PlayerDataDir != null)
                yield return CopyTool.Instance().Setup($"{PlayerDataDir}/{dataRelativePath}", srcFile);
        }

        protected virtual ConversionSettings CreateConversionSettings() => new ConversionSettings();

        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var settings = CreateConversionSettings();
            var cppDir = new NPath($"{Il2CppOutput}/cpp");
            var outputs = new List<NPath> { cppDir };
            if (settings.EmitMethodMap)
                outputs.Add($"{cppDir}/Symbols/MethodMap.tsv");
            var flags = new[]
            {
                (settings.EmitMethodMap, "--emit-method-map"),
                (settings.EnableStacktrace, "--enable-stacktrace"),
                (settings.EmitNullChecks, "--emit-null-checks"),
                (settings.EnableArrayBoundsCheck, "--enable-array-bounds-check")
            };
            var arguments = new[] { "--convert-to-cpp", $"--platform={Il2CppPlatformName}", $"--generatedcppdir={cppDir.InQuotes()}" }
                .Concat(flags.Where(flag => flag.Item1).Select(flag => flag.Item2))
                .Concat(LinkedAssemblies.Select(assembly => $"--assembly={assembly.InQuotes()}"));
            Backend.Current.Record("Il2Cpp", outputs, LinkedAssemblies, $"{CodeGeneratorDir}/il2cpp{HostPlatform.Exe}".InQuotes(), arguments);

            var generatedCode = new NativeProgram(gameAssemblyOutput.FileNameWithoutExtension) { Sources = { cppDir, AdditionalCppFilesForIl2Cpp.Select(Packages.Resolve) } };
            return new Il2CppSetup { ConversionResult = new ConversionResult { GeneratedCode = generatedCode } };
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var dataDir = new NPath($"{PlayerBuildConfig.StagingArea}/Data");
            var dataFiles = dataDir.Files(true).Select(file => (RelativePath: file.RelativeTo(dataDir), File: file));
            if (CopyIl2CppResources)
            {
                var etcFiles = new NPath($"{CodeGeneratorDir}/etc").Files(true).Where(CopyIl2CppEtcFilter);
                dataFiles = dataFiles.Concat(etcFiles.Select(file => (RelativePath: new NPath($"{PlayerIl2CppDataDir}/{file.RelativeTo(CodeGeneratorDir)}"), File: file)));
            }
            var plugins = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => Packages.Resolve(plugin.AssetPath));
            var outputs = dataFiles.SelectMany(file => SetupPlayerDataFile(file.RelativePath, file.File))
                .Concat(plugins.SelectMany(plugin => SetupCopyPlugin(plugin, PlayerPluginsDir == null ? null : $"{PlayerPluginsDir}/{plugin.FileName}")))
                .Concat(SetupManagedLinker());
            foreach (var output in outputs)
                yield return output;

            var gameAssemblyOutput = new NPath($"{Il2CppOutput}/build/{GameAssemblyName}");
            var il2cpp = SetupIl2Cpp(gameAssemblyOutput);
            var platform = MakePlatformBuildLogic(new EnvironmentData());
            var toolchain = GetIl2CppToolChain(platform, platform.Architecture, null, null);
            foreach (var output in Il2CppNativeProgramFormatFor(toolchain).Setup(il2cpp.ConversionResult.GeneratedCode, gameAssemblyOutput))
                yield return output;
            if (PlayerLibDir != null)
                yield return CopyTool.Instance().Setup($"{PlayerLibDir}/{GameAssemblyName}", gameAssemblyOutput);
        }

        IEnumerable<NPath> SetupManagedLinker()
        {
            var arguments = new[] { $"--out={$"{m_Artifacts}/ManagedStripped".InQuotes()}", $"--platform={Il2CppPlatformName}", $"--architecture={LinkerArchitecture}", $"--search-directory={BaseLibDir.InQuotes()}", $"--editor-data-file={LinkerToEditorData.InQuotes()}" }
                .Concat(SupportsEngineStripping ? new[] { "--enable-engine-module-stripping" } : Array.Empty<string>())
                .Concat(ManagedAssemblies.Select(assembly => $"--include-assembly={assembly.InQuotes()}"));
            Backend.Current.Record("ManagedLinker", LinkedAssemblies.Append(LinkerToEditorData), ManagedAssemblies, $"{CodeGeneratorDir}/linker{HostPlatform.Exe}".InQuotes(), arguments);
            yield return LinkerToEditorData;
            if (PlayerBackupDir != null)
                foreach (var assembly in LinkedAssemblies)
                    yield return CopyTool.Instance().Setup($"{PlayerBackupDir}/{assembly.FileName}", assembly);
        }
    }
}
