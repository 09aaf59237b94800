using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    /// <summary>
    /// Packs the player data into the one data file that the loader reads: a 16-byte signature, the header's
    /// length, then for each file its offset, length, name length and name, then the files' bytes in that order.
    /// All numbers are little-endian uint32.
    /// </summary>
    public class DataAssembler
    {
        const string k_Signature = "UnityWebData1.0\0";

        public NPath Setup(NPath output, Dictionary<string, string> files)
        {
            var arguments = files.SelectMany(file => new[] { file.Key.InQuotes(), file.Value.InQuotes() }).Prepend(output.InQuotes());
            return Program.SetupStep(nameof(DataAssembler), output, files.Keys.Select(file => new NPath(file)), arguments);
        }

        /// <summary>
        /// The arguments are the output, then pairs of a source file and its path inside the data file.
        /// </summary>
        public static void Run(string[] args)
        {
            var files = Enumerable.Range(0, (args.Length - 1) / 2)
                .Select(i => (Source: args[1 + 2 * i], Name: Encoding.UTF8.GetBytes(args[2 + 2 * i].Replace('\\', '/'))))
                .ToArray();
            foreach (var file in files)
            {
                if (!File.Exists(file.Source))
                    throw new FileNotFoundException($"Data file not found: {file.Source}", file.Source);
            }

            var headerLength = k_Signature.Length + 4 + files.Sum(file => 12 + file.Name.Length);
            using var writer = new BinaryWriter(File.Create(args[0]));
            writer.Write(Encoding.ASCII.GetBytes(k_Signature));
            writer.Write((uint)headerLength);
            long offset = headerLength;
            foreach (var file in files)
            {
                var length = new FileInfo(file.Source).Length;
                writer.Write((uint)offset);
                writer.Write((uint)length);
                writer.Write((uint)file.Name.Length);
                writer.Write(file.Name);
                offset += length;
            }
            foreach (var file in files)
                writer.Write(File.ReadAllBytes(file.Source));
        }
    }
}
