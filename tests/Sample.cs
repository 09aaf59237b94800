/*
 * Builds test inputs: temp folders holding given files, and copies of the stub editor configs with
 * some top-level fields overridden. It also runs Program.Plan on those copies and looks up the
 * action that writes a given output.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Bee.Core;
using WebGLPlayerBuildProgram;

// The backend, the working directory and the console are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Sample
{
    /// <summary>
    /// Moves up from the run folder until stubs/editor exists, so every relative stubs path
    /// resolves.
    /// </summary>
    static Sample()
    {
        while (!Directory.Exists("stubs/editor"))
            Directory.SetCurrentDirectory("..");
    }

    // A copy of stubs/editor's input data in a temp folder, with the given fields changed in each config.
    public static string Input(object config = null, object player = null, object editor = null)
    {
        var folder = Temp();
        foreach (var file in Directory.GetFiles("stubs/editor", "*.json"))
        {
            var json = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            var changes = Path.GetFileName(file) switch { "WebGLPlayerBuildConfig.json" => config, "PlayerBuildConfig.json" => player, "EditorConfig.json" => editor, _ => null };
            foreach (var change in JsonSerializer.SerializeToNode(changes ?? new { }).AsObject())
                json[change.Key] = change.Value?.DeepClone();
            File.WriteAllText($"{folder}/{Path.GetFileName(file)}", json.ToJsonString());
        }
        return folder;
    }

    public static List<BuildAction> Plan(object config = null, object player = null, object editor = null) => Program.Plan(new[] { Input(config, player, editor) });

    /// <summary>
    /// Single throws unless exactly one action has an output ending with the suffix, so the suffix
    /// must be unique in the plan.
    /// </summary>
    public static BuildAction Writing(this List<BuildAction> actions, string output) => actions.Single(action => action.Outputs.Any(path => path.EndsWith(output)));

    public static string Temp(params (string Path, string Text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName($"{folder}/{file.Path}"));
            File.WriteAllText($"{folder}/{file.Path}", file.Text);
        }
        return folder;
    }
}
