/*
 * Checks the action graph that Program.Plan builds from the stub editor input with chosen config
 * overrides. The tests check which steps exist, which files each step reads and writes, and which
 * arguments reach each command line. Most tests pick an action by an output path it writes, then
 * inspect its Name, Inputs, Outputs or CommandLine.
 */
using System.Text.Json;
using Bee.Core;
using WebGLPlayerBuildProgram;

public class WebGLPlayerTests
{
    [Fact]
    public void StartPrintsTheGraphOfEveryStep()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(0, Program.Main(new[] { Sample.Input() }));
        // With only an input folder, Main prints the whole graph as a JSON array whose elements
        // carry a name. The printed set only has to contain these steps.
        var names = JsonSerializer.Deserialize<JsonElement[]>(output.ToString()).Select(action => action.GetProperty("name").GetString());
        Assert.Superset(new HashSet<string> { "ManagedLinker", "Il2Cpp", "Compile", "Link", "FrameworkAssembler", "MinificationMapExtractor", "Demangle", "DataAssembler", "GzipMarker", "PreprocessJS" }, names.ToHashSet());
    }

    [Fact]
    public void LinkChoosesModulesExceptionLoggerAndThreadSettings()
    {
        // A fake editor tree holds one module file and one custom library, so the test can see
        // which folder the link step reads.
        var editor = Sample.Temp(("Platforms/WebGL/BuildTools/lib/modules_development_mt/m.bc", ""), ("Platforms/WebGL/BuildTools/custom/c.a", ""));
        var buildTools = $"{editor}/Platforms/WebGL/BuildTools";
        // Threads plus a development build select the modules_development_mt folder and add the
        // MODULARIZE, EXPORT_NAME, PROXY_TO_PTHREAD and MAXIMUM_MEMORY settings. The exception
        // logger is left out.
        var threaded = Sample.Plan(new { threadsSupport = true }, new { Development = true }, new { EditorContentsPath = editor }).Writing("build.js");
        Assert.Contains($"{buildTools}/lib/modules_development_mt/m.bc", threaded.Inputs);
        Assert.Contains("-s MODULARIZE=1 -s EXPORT_NAME=unityFramework -s PROXY_TO_PTHREAD=0 -s MAXIMUM_MEMORY=33554432", threaded.CommandLine);
        Assert.DoesNotContain($"{buildTools}/ExceptionLogger.js", threaded.Inputs);

        // modulesDirectory names a folder under BuildTools. Exception mode None adds
        // ExceptionLogger.js, and without threads no MODULARIZE setting is passed.
        var custom = Sample.Plan(new { modulesDirectory = "custom", exceptionMode = "None" }, editor: new { EditorContentsPath = editor }).Writing("build.js");
        Assert.Contains($"{buildTools}/custom/c.a", custom.Inputs);
        Assert.Contains($"{buildTools}/ExceptionLogger.js", custom.Inputs);
        Assert.DoesNotContain("MODULARIZE", custom.CommandLine);
    }

    [Theory]
    [InlineData("None", "--emit-method-map")]
    [InlineData("FullWithoutStacktrace", "--emit-method-map --emit-null-checks --enable-array-bounds-check")]
    [InlineData("FullWithStacktrace", "--emit-method-map --enable-stacktrace --emit-null-checks --enable-array-bounds-check")]
    public void ConversionFlagsFollowTheExceptionMode(string exceptionMode, string flags)
    {
        // The step that writes MethodMap.tsv gets its flags last, after the final quoted argument,
        // and the flags grow with the exception mode.
        Assert.EndsWith($"\" {flags}", Sample.Plan(new { exceptionMode }).Writing("cpp/Symbols/MethodMap.tsv").CommandLine);
    }

    [Fact]
    public void StreamingAssetsAreCopiedAndOtherDataIsPacked()
    {
        var actions = Sample.Plan();
        // Files under StreamingAssets are copied next to the build. Other Staging/Data files are
        // packed into webgl.data, each given as a quoted source path and a quoted name relative to
        // Staging.
        Assert.Equal("CopyFile", actions.Writing("Builds/Game/StreamingAssets/config.txt").Name);
        var data = actions.Writing("webgl.data");
        Assert.Contains("stubs/editor/Staging/Data/level0", data.Inputs);
        Assert.Contains("\"stubs/editor/Staging/Data/Resources/unity_builtin_extra\" \"Data/Resources/unity_builtin_extra\"", data.CommandLine);
        Assert.DoesNotContain(data.Inputs, input => input.Contains("StreamingAssets"));
        // level0 is only packed into the data file and is never written as a separate output.
        Assert.DoesNotContain(actions, action => action.Outputs.Any(output => output.EndsWith("level0")));
    }

    [Fact]
    public void OutputsAreNamedAndCompressedAsConfigured()
    {
        // Brotli output gets the .br suffix, and its comment is passed on the command line.
        var brotli = Sample.Plan(new { compressionFormat = "Brotli" }).Writing("Build/Game.data.br");
        Assert.EndsWith("--comment \"UnityWeb Compressed Content (brotli)\"", brotli.CommandLine);
        // By default, 7z writes an unmarked file and GzipMarker turns it into the final .gz.
        var gzip = Sample.Plan();
        Assert.Equal("7z", gzip.Writing("webgl.data.unmarked").Name);
        Assert.Equal("GzipMarker", gzip.Writing("Build/Game.data.gz").Name);
        // Disabled compression or a development build copies the data uncompressed. A numeric
        // format value is rejected with InvalidDataException.
        Assert.Equal("CopyFile", Sample.Plan(new { compressionFormat = "Disabled" }).Writing("Build/Game.data").Name);
        Assert.Equal("CopyFile", Sample.Plan(player: new { Development = true }).Writing("Build/Game.data").Name);
        Assert.Equal("GzipMarker", Sample.Plan(new { nameFilesAsHashes = true }).Writing("Build/d41d8cd98f00b204e9800998ecf8427e.data.gz").Name);
        Assert.Equal("GzipMarker", Sample.Plan(new { decompressionFallback = true }).Writing("Build/Game.data.unityweb").Name);
        Assert.Throws<InvalidDataException>(() => Sample.Plan(new { compressionFormat = 7 }));
    }

    [Fact]
    public void LoaderAndTemplateArePreprocessedWithTheOutputNames()
    {
        var template = Sample.Temp(("index.html", ""), ("index.html.meta", ""), ("thumbnail.png", ""), ("logo.svg", ""));
        var actions = Sample.Plan(new { templatePath = template, templateCustomKeys = new[] { new { key = "TITLE", value = "It's €" } } });
        var loader = actions.Writing("Build/Game.loader.js").CommandLine;
        Assert.Contains("\"locals.minifyOutput=true\"", loader);
        // Each output file name reaches the loader as a quoted define, and an empty value means
        // there is no such file.
        Assert.Contains("\"DATA_FILENAME='Game.data.gz'\" \"FRAMEWORK_FILENAME='Game.framework.js.gz'\" \"CODE_FILENAME='Game.wasm.gz'\" \"MEMORY_FILENAME=''\" \"SYMBOLS_FILENAME='Game.symbols.json.gz'\"", loader);
        Assert.Contains("\"BACKGROUND_COLOR='\\x23231F20'\"", loader);
        Assert.EndsWith("\"TITLE='It\\x27s \\u20ac'\" \"LOADER_FILENAME='Game.loader.js'\"", loader);
        // Only the loader is minified, and only outside development builds. The template page is
        // not minified.
        Assert.Contains("\"locals.minifyOutput=false\"", actions.Writing("Builds/Game/index.html").CommandLine);
        Assert.Equal("CopyFile", actions.Writing("Builds/Game/logo.svg").Name);
        // Template .meta files and the template's thumbnail.png feed no action.
        Assert.DoesNotContain(actions, action => action.Inputs.Any(input => input.EndsWith(".meta") || input.StartsWith(template) && input.EndsWith("thumbnail.png")));
        Assert.Contains("\"locals.minifyOutput=false\"", Sample.Plan(player: new { Development = true }).Writing("Build/Game.loader.js").CommandLine);
    }

    [Fact]
    public void LinkerDataAndMethodMapAreCopiedForTheEditor()
    {
        var actions = Sample.Plan();
        // Each editor copy reads the last output of the action that writes the original file,
        // which chains the two actions.
        Assert.Equal(actions.Writing("WebGL/LinkerToEditorData.json").Outputs.Last(), actions.Writing("Temp/EditorBuildOutput/LinkerToEditorData.json").Inputs.Single());
        Assert.Equal(actions.Writing("cpp/Symbols/MethodMap.tsv").Outputs.Last(), actions.Writing("Temp/EditorBuildOutput/MethodMap.tsv").Inputs.Single());
    }

    [Fact]
    public void ThreadedWasmBuildHasNoMemoryFile()
    {
        // A threaded build passes an empty memory file name, while useWasm false gives a gzipped
        // .mem file.
        Assert.Contains("\"MEMORY_FILENAME=''\"", Sample.Plan(new { threadsSupport = true }).Writing("Build/Game.loader.js").CommandLine);
        Assert.Contains("\"MEMORY_FILENAME='Game.mem.gz'\"", Sample.Plan(new { useWasm = false }).Writing("Build/Game.loader.js").CommandLine);
    }

    [Fact]
    public void BackgroundImageIsWrittenUnderTheLoadersName()
    {
        var actions = Sample.Plan(new { backgroundImage = "stubs/editor/Template/thumbnail.png", nameFilesAsHashes = true });
        // With hashed names, the background image gets a hashed .png.gz name and is gzip-marked,
        // and the loader is given that name.
        Assert.Contains("\"BACKGROUND_FILENAME='d41d8cd98f00b204e9800998ecf8427e.png.gz'\"", actions.Writing("Build/Game.loader.js").CommandLine);
        Assert.Equal("GzipMarker", actions.Writing("Builds/Game/Build/d41d8cd98f00b204e9800998ecf8427e.png.gz").Name);
    }
}
