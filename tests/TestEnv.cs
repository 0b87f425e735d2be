using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Peltaren.Tests
{
    /// <summary>Points the per-user folders (Mono reads XDG_*) and %TEMP% at one fresh folder before any test runs.</summary>
    internal static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "peltaren-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>The repository's root (tests run from tests/bin/Debug/net48).</summary>
        public static string RepoRoot => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }
    }
}
