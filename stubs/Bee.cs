// Stand-in for the editor's build backend: it records the actions that the build program asks for, and runs none.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.Toolchain.Emscripten;
using NiceIO;

namespace Bee.Core
{
    public enum CachingMode
    {
        Enabled
    }

    public record BuildAction(string Name, string[] Inputs, string[] Outputs, string CommandLine);

    public class Backend
    {
        public static Backend Current { get; set; } = new Backend();
        public List<BuildAction> Actions { get; } = new List<BuildAction>();

        // Only the name, the files and the command line are kept; the editor's backend alone reads the other arguments.
        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executableStringFor, string[] commandLineArguments,
            bool flag1, object option1, object option2, bool flag2, bool flag3, bool flag4, object option3, object option4, object option5, object option6,
            bool? flag5, object option7, CachingMode cachingMode, object option8, object option9, string argumentSeparator)
        {
            Record(actionName, targetFiles, inputs, executableStringFor, commandLineArguments, argumentSeparator);
        }

        // The command line is the executable and the arguments, joined with the separator.
        internal void Record(string actionName, IEnumerable<NPath> targetFiles, IEnumerable<NPath> inputs, string executable, IEnumerable<string> arguments, string argumentSeparator = " ")
        {
            var commandLine = string.Join(argumentSeparator, arguments.Prepend(executable));
            Actions.Add(new BuildAction(actionName, inputs.Select(path => path.ToString()).ToArray(), targetFiles.Select(path => path.ToString()).ToArray(), commandLine));
        }
    }

    public static class HostPlatform
    {
        public static T Pick<T>(T linux, T mac, T windows) => OperatingSystem.IsWindows() ? windows : OperatingSystem.IsMacOS() ? mac : linux;
        public static string Exe => OperatingSystem.IsWindows() ? ".exe" : "";
    }
}

namespace Bee.Tools
{
    public static class FilesHelper
    {
        public static string CopyCommand => HostPlatform.Pick("cp", "cp", "copy");
        public static string ChangeWorkingDirCommand => HostPlatform.Pick("cd", "cd", "cd /d");

        public static NPath SetupCopyFile(NPath destination, NPath source)
        {
            Backend.Current.Record("CopyFile", new[] { destination }, new[] { source }, CopyCommand, new[] { source.InQuotes(SlashMode.Native), destination.InQuotes(SlashMode.Native) });
            return destination;
        }
    }

    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();
        public static CopyTool Instance() => s_Instance;
        public NPath Setup(NPath destination, NPath source) => FilesHelper.SetupCopyFile(destination, source);
    }
}

namespace Bee.NativeProgramSupport
{
    public class Architecture
    {
    }

    public enum CodeGen
    {
        Debug,
        Release
    }

    public abstract class Library
    {
        protected Library(NPath path)
        {
            Path = path;
        }

        public NPath Path { get; }
    }

    public class StaticLibrary : Library
    {
        public StaticLibrary(NPath path) : base(path)
        {
        }
    }

    // Takes single items and sequences of them, as the build program's collection initializers do.
    public class NativeProgramList<T> : List<T>
    {
        public void Add(IEnumerable<T> items) => AddRange(items);
    }

    public class PerFileDefines : List<(string Define, NPath[] Files)>
    {
        public void Add(string define, IEnumerable<NPath> files) => Add((define, files.ToArray()));
    }

    public abstract class ToolChain
    {
        public abstract NativeProgramFormat StaticLibraryFormat { get; }
    }

    public abstract class NativeProgramFormat
    {
        protected NativeProgramFormat(ToolChain toolChain, string extension)
        {
            ToolChain = toolChain;
            Extension = extension.TrimStart('.');
        }

        public ToolChain ToolChain { get; }
        public string Extension { get; }

        // Records the actions that build the program into output and returns the files they write.
        public abstract NPath[] Setup(NativeProgram program, NPath output);
    }

    public class NativeProgramConfiguration
    {
        public NativeProgramConfiguration(CodeGen codeGen, ToolChain toolChain, bool lump)
        {
            // The toolChain and lump arguments are dropped here, while Bee's
            // NativeProgramConfiguration keeps them as its ToolChain and Lump properties.
            CodeGen = codeGen;
        }

        public CodeGen CodeGen { get; }
    }

    public class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory;
        public NPath Directory { get; protected set; }
    }

    public class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        public ShortPathArtifactLocationPolicy(NPath artifacts, NativeProgram program, NativeProgramConfiguration configuration, bool useHashedNames)
        {
            Directory = $"{artifacts}/{program.Name}_{configuration.CodeGen}";
        }
    }

    public record BuiltNativeProgram(NPath[] Paths);

    public class NativeProgram
    {
        readonly List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>> m_EmscriptenLinkerSettings = new List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>>();

        public NativeProgram(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public NativeProgramList<Library> Libraries { get; } = new NativeProgramList<Library>();
        public NativeProgramList<NPath> Sources { get; } = new NativeProgramList<NPath>();
        public NativeProgramList<NPath> NonLumpableFiles { get; } = new NativeProgramList<NPath>();
        public PerFileDefines PerFileDefines { get; } = new PerFileDefines();

        public List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>> DynamicLinkerSettingsForEmscripten() => m_EmscriptenLinkerSettings;

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration configuration, NativeProgramFormat format)
        {
            return new BuiltNativeProgram(format.Setup(this, $"{ArtifactLocationPolicy.Factory(this, configuration).Directory}/{Name}.{format.Extension}"));
        }
    }
}
