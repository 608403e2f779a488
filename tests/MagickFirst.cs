using System;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RPAUtils.Tests
{
    /// <summary>
    /// Magick.NET's native library carries its own GLib, and under Mono it breaks a GLib that
    /// libgdiplus loaded first, so the tests load it before anything draws; its fontconfig, which
    /// libgdiplus then shares, is pointed at the system's fonts.
    /// </summary>
    static class MagickFirst
    {
        [ModuleInitializer]
        internal static void Load()
        {
            Environment.SetEnvironmentVariable("FONTCONFIG_FILE", "/etc/fonts/fonts.conf");
            ImageMagick.MagickNET.Initialize();
        }
    }
}
