using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Runtime.CompilerServices
{
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RPAUtils.Tests
{
    /// <summary>
    /// What the program's host would set up under Mono before any test. Mono's CodeDom has no JScript,
    /// so the stand-in provider is registered. Mono loads every native library into the global scope:
    /// WinForms starts GTK+ 2 for its colours, which breaks once OpenCV has brought in GTK+ 3, so WinForms
    /// starts first. Magick.NET's native library carries its own GLib, cairo and fontconfig, where either
    /// copy breaks the other, so libgdiplus and Tesseract's natives load before it, and it is bound to
    /// its own copies (RTLD_DEEPBIND).
    /// </summary>
    static class MonoSetup
    {
        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file, int mode);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load()
        {
            JScriptProvider.JScriptCodeProvider.Register();
            _ = System.Windows.Forms.SystemInformation.VirtualScreen;
            new Bitmap(1, 1).Dispose();
            const int RTLD_NOW = 2, RTLD_DEEPBIND = 8, RTLD_GLOBAL = 0x100;
            foreach (string library in new[] { "x64/libleptonica-1.82.0.so", "x64/libtesseract50.so" })
                dlopen(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, library), RTLD_NOW | RTLD_GLOBAL);
            dlopen(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libMagick.Native-Q8-x64.dll.so"), RTLD_NOW | RTLD_DEEPBIND);
        }
    }
}
