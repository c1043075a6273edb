using System.Runtime.CompilerServices;
using Xunit;

// DatabaseHelper is static and keeps the current depot: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoNor.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder before
    /// DatabaseHelper is first touched, so no test reads or writes a real depot.
    /// </summary>
    internal static class DossierDeTest
    {
        [ModuleInitializer]
        internal static void Initialiser()
        {
            string racine = Path.Combine(Path.GetTempPath(), "renvonor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(racine);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", racine);
        }
    }
}
