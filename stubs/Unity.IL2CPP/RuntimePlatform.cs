// Stand-in for Unity's Unity.IL2CPP.Common library (runtime platforms): written from its callers in src/,
// with only the members they use. The concrete classes are found by reflection (OptionsHelpers.CreateInstanceWithName),
// so their Name is what a user passes to --platform.
using System;
using System.Diagnostics;

namespace Unity.IL2CPP.Common
{
    public abstract class RuntimePlatform
    {
        public abstract string Name { get; }

        public virtual bool SupportsCom => false;

        public static RuntimePlatform Current
        {
            get
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32NT:
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.WinCE:
                        return new WindowsDesktopRuntimePlatform();
                    case PlatformID.MacOSX:
                        return new MacOSXRuntimePlatform();
                }

                return KernelName() == "Darwin" ? new MacOSXRuntimePlatform() : (RuntimePlatform)new LinuxRuntimePlatform();
            }
        }

        public override string ToString() => Name;

        static string KernelName()
        {
            try
            {
                var startInfo = new ProcessStartInfo("uname", "-s") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    return output;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    public class WindowsDesktopRuntimePlatform : RuntimePlatform
    {
        public override string Name => "Windows";

        public override bool SupportsCom => true;
    }

    public class WinRTRuntimePlatform : RuntimePlatform
    {
        public override string Name => "WinRT";

        public override bool SupportsCom => true;
    }

    public class LinuxRuntimePlatform : RuntimePlatform
    {
        public override string Name => "Linux";
    }

    public class MacOSXRuntimePlatform : RuntimePlatform
    {
        public override string Name => "Mac";
    }

    public class AndroidRuntimePlatform : RuntimePlatform
    {
        public override string Name => "Android";
    }

    public class iOSRuntimePlatform : RuntimePlatform
    {
        public override string Name => "iOS";
    }

    public class WebGLRuntimePlatform : RuntimePlatform
    {
        public override string Name => "WebGL";
    }
}
