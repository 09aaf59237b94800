using System;
using System.IO;
using System.Text;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    /// <summary>
    /// Marks a gzip stream the way SetupCompressAndMarkBrotli marks brotli output: with a header comment.
    /// The marked stream still inflates with gzip.
    /// </summary>
    public static class GzipMarker
    {
        const string k_Comment = "UnityWeb Compressed Content (gzip)";

        public static NPath Setup(NPath input, NPath output)
        {
            return Program.SetupStep(nameof(GzipMarker), output, new[] { input }, new[] { input.InQuotes(), output.InQuotes() });
        }

        public static void Run(string[] args)
        {
            var data = File.ReadAllBytes(args[0]);
            if (data.Length < 10 || data[0] != 0x1f || data[1] != 0x8b)
                throw new InvalidDataException($"{args[0]} is not a gzip stream");
            // RFC 1952: the comment follows the 10-byte header, FEXTRA (0x04) and FNAME (0x08), and sets FCOMMENT (0x10).
            var position = 10;
            if ((data[3] & 0x04) != 0)
                position += 2 + (data[10] | data[11] << 8);
            if ((data[3] & 0x08) != 0)
                position = Array.IndexOf(data, (byte)0, position) + 1;
            data[3] |= 0x10;
            using var output = File.Create(args[1]);
            output.Write(data, 0, position);
            output.Write(Encoding.ASCII.GetBytes(k_Comment + "\0"));
            output.Write(data, position, data.Length - position);
        }
    }
}
