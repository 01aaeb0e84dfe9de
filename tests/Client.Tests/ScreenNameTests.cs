/*
 * Tests that screen and window names given as strings resolve to real types. The first test
 * compares the Screens table with the WindowName enum. The second collects matching string
 * literals from the callers' compiled code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using NavigatorInterface;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The navigator and GetWindow load screens by type and assembly name from the client's folder:
    /// each name the code gives must be a type of the assembly it names. Read from the built
    /// assemblies' metadata, so no WPF type is loaded.
    /// </summary>
    public class ScreenNameTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static HashSet<string> TypesOf(string assemblyName)
        {
            // A name already ending in .exe or .dll is used as given. Any other name gets .dll
            // appended, so "Foo" opens Foo.dll in the test's folder.
            string file = Path.Combine(Folder, assemblyName.EndsWith(".exe") || assemblyName.EndsWith(".dll") ? assemblyName : assemblyName + ".dll");
            using (PEReader pe = new PEReader(File.OpenRead(file)))
            {
                MetadataReader md = pe.GetMetadataReader();
                // Each name is the namespace, a dot, then the type name. A type with an empty
                // namespace, such as a nested type, gives ".Name".
                return new HashSet<string>(md.TypeDefinitions.Select(h => md.GetTypeDefinition(h))
                    .Select(t => md.GetString(t.Namespace) + "." + md.GetString(t.Name)));
            }
        }

        private static IEnumerable<string> StringsOf(string assemblyName)
        {
            using (PEReader pe = new PEReader(File.OpenRead(Path.Combine(Folder, assemblyName + ".dll"))))
            {
                MetadataReader md = pe.GetMetadataReader();
                // Walks the user string heap, which holds the program's string literals. It starts
                // at offset 1 because offset 0 holds no string, and stops when GetNextHandle
                // returns a nil handle at the heap's end.
                for (UserStringHandle h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = md.GetNextHandle(h))
                {
                    yield return md.GetUserString(h);
                }
            }
        }

        [Fact]
        public void EveryNavigatorScreenIsATypeOfItsAssembly()
        {
            // Both sides are sorted, so every WindowName member must have exactly one Screens key
            // and no key may lack a member.
            Assert.Equal(Enum.GetNames(typeof(WindowName)).OrderBy(n => n), ONIXUIViewModel.Constants.Screens.Keys.OrderBy(n => n));
            foreach (ScreenDetails screen in ONIXUIViewModel.Constants.Screens.Values)
            {
                Assert.Contains(screen.ScreenType, TypesOf(screen.AssemblyName));
            }
        }

        [Fact]
        public void EveryWindowAskedForByNameIsATypeOfItsAssembly()
        {
            string[] callers = { "ONIXUIViewModel", "InstrumentConfigurationViewModel", "ProtocolControlsViewModel" };
            string[] windowAssemblies = { "PlatesConfigurationView", "InstrumentConfigurationView" };
            // Keeps literals that start with one of the window assembly names and a dot and
            // contain no space, so messages are dropped. Distinct keeps a name asked for twice
            // from being counted twice.
            List<string> asked = callers.SelectMany(StringsOf)
                .Where(s => windowAssemblies.Any(a => s.StartsWith(a + ".") && !s.Contains(" "))).Distinct().ToList();

            // Pins the number of distinct names found. Adding or removing a window asked for by
            // name means changing 9.
            Assert.Equal(9, asked.Count);
            foreach (string type in asked)
            {
                // The assembly name is the text before the first dot. For example,
                // "PlatesConfigurationView.X" is looked up in PlatesConfigurationView.dll.
                Assert.Contains(type, TypesOf(type.Substring(0, type.IndexOf('.'))));
            }
        }
    }
}
