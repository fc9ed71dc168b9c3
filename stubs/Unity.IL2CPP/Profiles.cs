// Stand-in for Unity's Unity.IL2CPP.Common library (.NET profiles): written from its callers in src/,
// with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    public class RuntimeProfile
    {
        public RuntimeProfile(string name, string directoryName, bool isProfileForNewMono)
        {
            Name = name;
            DirectoryName = directoryName;
            IsProfileForNewMono = isProfileForNewMono;
        }

        public string Name { get; }

        public string DirectoryName { get; }

        public bool IsProfileForNewMono { get; }

        // The running corlib sits in <mono lib dir>/<its profile dir>, e.g. /usr/lib/mono/4.5/mscorlib.dll.
        public static NPath MonoLibDirectory => typeof(object).Assembly.Location.ToNPath().Parent.Parent;

        public IEnumerable<NPath> SearchDirectories
        {
            get { yield return MonoLibDirectory.Combine(DirectoryName); }
        }

        public override string ToString() => Name;
    }

    public class UnityAotProfile : RuntimeProfile
    {
        public UnityAotProfile() : base("unityaot", "unityaot", true)
        {
        }
    }

    public static class Profile
    {
        static readonly RuntimeProfile[] Known =
        {
            new RuntimeProfile("net20", "2.0", false),
            new RuntimeProfile("net45", "4.5", true),
            new RuntimeProfile("unityjit", "unityjit", true),
            new UnityAotProfile(),
        };

        public static RuntimeProfile GetRuntimeProfile(string name)
        {
            var profile = Known.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
                throw new ArgumentException($"Unknown profile '{name}'. Known profiles: {string.Join(", ", Known.Select(p => p.Name))}");
            return profile;
        }
    }
}
