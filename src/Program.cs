/*
 * Entry point that runs a UnityDriver built from the command-line arguments and returns its result
 * as the process exit code.
 */
using System.IO.Compression;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.Options;

namespace AlreTro
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var driver = new UnityDriver(args);
            return driver.RunDriver();
        }
    }
}
