/*
 * Runs single build steps through Program.Main, with the step name first and then output and input
 * paths, on files in a fresh temp folder. Each test checks the written bytes or text and the exit
 * code: 0 on success, and 1 with a message on standard error when an input is missing or
 * malformed.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using WebGLPlayerBuildProgram;

public class BuildStepTests
{
    [Fact]
    public void DataAssemblerWritesTheHeaderThenTheFiles()
    {
        var folder = Sample.Temp(("a.txt", "AB"), ("b.txt", "CDE"));
        Assert.Equal(0, Program.Main(new[] { "DataAssembler", $"{folder}/out.data", $"{folder}/a.txt", "Data/a", $"{folder}/b.txt", "é" }));
        var data = File.ReadAllBytes($"{folder}/out.data");
        // The header is 16 magic bytes and a 4-byte header length, then one 12-byte entry (offset,
        // size, name length) per file followed by its UTF-8 name: 16+4+12+6+12+2 = 52, because é
        // takes two bytes.
        var headerLength = 16 + 4 + 12 + 6 + 12 + 2;
        Assert.Equal("UnityWebData1.0\0", Encoding.ASCII.GetString(data, 0, 16));
        // At 16 is the header length, 52, then the first entry: data offset 52, size 2, name
        // length 6. The name starts at 32.
        Assert.Equal(new[] { headerLength, headerLength, 2, 6 }, new[] { 16, 20, 24, 28 }.Select(at => BitConverter.ToInt32(data, at)));
        Assert.Equal("Data/a", Encoding.UTF8.GetString(data, 32, 6));
        // The second entry starts after the 6-byte name, at 38: offset 52+2 = 54, size 3, and name
        // length 2, counted in bytes rather than characters.
        Assert.Equal(new[] { headerLength + 2, 3, 2 }, new[] { 38, 42, 46 }.Select(at => BitConverter.ToInt32(data, at)));
        Assert.Equal("é", Encoding.UTF8.GetString(data, 50, 2));
        // File contents follow the header back to back, in argument order.
        Assert.Equal("ABCDE", Encoding.ASCII.GetString(data, headerLength, data.Length - headerLength));
    }

    [Theory]
    [InlineData("")]
    [InlineData("build.wasm")]
    public void GzipMarkerPutsTheCommentWhereRfc1952Says(string fileName)
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal))
            gzip.Write(Encoding.ASCII.GetBytes("wasm bytes"));
        var stream = packed.ToArray().ToList();
        // Setting FLG bit 0x08 (FNAME) and inserting a zero-terminated name after the 10-byte
        // fixed header imitates a gzip file that stores its original name.
        if (fileName != "")
        {
            stream[3] |= 0x08;
            stream.InsertRange(10, Encoding.ASCII.GetBytes(fileName + "\0"));
        }
        var folder = Sample.Temp();
        File.WriteAllBytes($"{folder}/in", stream.ToArray());
        Assert.Equal(0, Program.Main(new[] { "GzipMarker", $"{folder}/in", $"{folder}/out" }));
        var marked = File.ReadAllBytes($"{folder}/out");
        const string comment = "UnityWeb Compressed Content (gzip)\0";
        // The marker sets FLG bit 0x10 (FCOMMENT) and keeps every other flag bit.
        Assert.Equal(stream[3] | 0x10, marked[3]);
        // The comment sits right after the fixed header, or after the stored name and its
        // terminator: for build.wasm that is 10 + 10 + 1 = 21.
        Assert.Equal(comment, Encoding.ASCII.GetString(marked, fileName == "" ? 10 : 11 + fileName.Length, comment.Length));
        Assert.Equal("wasm bytes", new StreamReader(new GZipStream(new MemoryStream(marked), CompressionMode.Decompress)).ReadToEnd());
    }

    [Fact]
    public void SymbolMapBecomesJson()
    {
        var folder = Sample.Temp(("build.js.symbols", "a:_main\nb:Foo::Bar\n"));
        Assert.Equal(0, Program.Main(new[] { "MinificationMapExtractor", $"{folder}/build.js.symbols", $"{folder}/map.json" }));
        // Each key:value line becomes one entry, split at the first colon only, so Foo::Bar keeps
        // its own colons.
        var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText($"{folder}/map.json"));
        Assert.Equal(new Dictionary<string, string> { ["a"] = "_main", ["b"] = "Foo::Bar" }, map);
    }

    [Fact]
    public void FrameworkIsWrappedOnlyWithoutThreads()
    {
        var folder = Sample.Temp(("build.js", "LINKED"), ("a.jspre", "A"), ("b.jspre", "B"));
        foreach (var threads in new[] { "false", "true" })
            Assert.Equal(0, Program.Main(new[] { "FrameworkAssembler", threads, $"{folder}/{threads}.js", $"{folder}/build.js", $"{folder}/a.jspre", $"{folder}/b.jspre" }));
        // Without threads, the .jspre files come first, then the linked code, all wrapped in a
        // unityFramework(Module) function. With threads, the same parts are only joined by
        // newlines.
        Assert.Equal("function unityFramework(Module) {\nA\nB\nLINKED\n}\n", File.ReadAllText($"{folder}/false.js"));
        Assert.Equal("A\nB\nLINKED", File.ReadAllText($"{folder}/true.js"));
    }

    [Fact]
    public void StepsStopOnMissingOrWrongInput()
    {
        var folder = Sample.Temp(("plain.txt", "not gzip"));
        var error = new StringWriter();
        // Standard error is redirected so its messages can be read, which works only because tests
        // run one at a time.
        Console.SetError(error);
        Assert.Equal(1, Program.Main(new[] { "DataAssembler", $"{folder}/out.data", $"{folder}/missing.txt", "missing.txt" }));
        Assert.Equal(1, Program.Main(new[] { "GzipMarker", $"{folder}/plain.txt", $"{folder}/out.gz" }));
        Assert.Contains($"{folder}/missing.txt", error.ToString());
        Assert.Contains("not a gzip stream", error.ToString());
    }
}
