/*
 * Holds the WebGL player's build settings as enums and a class of public fields with no behaviour
 * of their own, plus key and value pairs for the page template; InputData's options read public
 * fields and take enums by name, so such types can be filled from JSON.
 */
namespace WebGLPlayerBuildProgram.Data
{
    // The order matters: CreateConversionSettings compares with ">=".
    public enum WebGLExceptionSupport
    {
        /// <summary>
        /// Values run from 0 here to 3 for FullWithStacktrace, so a test such as mode &gt;=
        /// FullWithoutStacktrace holds for the last two only.
        /// </summary>
        None,
        ExplicitlyThrownExceptionsOnly,
        FullWithoutStacktrace,
        FullWithStacktrace
    }

    public enum WebGLCompressionFormat
    {
        /// <summary>
        /// Brotli is 0, so it is the value of a compressionFormat field that is never set.
        /// </summary>
        Brotli,
        Gzip,
        Disabled
    }

    public enum WebGLDebugSymbolMode
    {
        Off,
        External,
        EmscriptenProfiling
    }

    // WebGL's powerPreference values, passed to the loader as a number.
    public enum WebGLPowerPreference
    {
        /// <summary>
        /// Numbered from 0, so Default, LowPower and HighPerformance reach the loader as 0, 1 and
        /// 2.
        /// </summary>
        Default,
        LowPower,
        HighPerformance
    }

    public class WebGLTemplateCustomKey
    {
        public string key;
        public string value;
    }

    public class WebGLPlayerBuildConfig
    {
        public bool useWasm;
        public bool useEmbeddedResources;
        public WebGLExceptionSupport exceptionMode;
        public string modulesDirectory;
        public bool threadsSupport;
        public bool optimizeForSize;
        public WebGLDebugSymbolMode debugSymbolMode;
        public int totalMemory;
        public string[] emscriptenLinkerArgs;
        public WebGLCompressionFormat compressionFormat;
        public bool decompressionFallback;
        public bool nameFilesAsHashes;
        public string templatePath;
        public string backgroundImage;
        public string bundleVersion;
        public int defaultWebScreenWidth;
        public int defaultWebScreenHeight;
        public string splashScreenStyle;
        public string backgroundColor;
        public bool useWebGL10;
        public bool useWebGL20;
        public WebGLPowerPreference powerPreference;
        public bool dataCaching;
        public WebGLTemplateCustomKey[] templateCustomKeys;
    }
}
