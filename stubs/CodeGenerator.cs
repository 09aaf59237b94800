// Stand-in for the editor's code generator API: the settings and platform logic types that the build program names.
using Bee.NativeProgramSupport;
using Bee.Toolchain.Emscripten;
using Unity.IL2CPP.Bee.BuildLogic;

namespace Unity.IL2CPP.Api
{
    public class ConversionSettings
    {
        public bool EmitMethodMap;
        public bool EnableStacktrace;
        public bool EmitNullChecks;
        public bool EnableArrayBoundsCheck;
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
    }

    public abstract class PlatformBuildLogic
    {
        protected PlatformBuildLogic(EnvironmentData data, Architecture architecture)
        {
            Architecture = architecture;
        }

        public Architecture Architecture { get; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.WebGL
{
    public class WebGLBuildLogic : PlatformBuildLogic
    {
        public WebGLBuildLogic(EnvironmentData data, EmscriptenSdk sdk) : base(data, sdk.Architecture)
        {
        }
    }
}
