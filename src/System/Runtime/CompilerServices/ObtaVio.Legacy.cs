/*
 * Loads dependency assemblies that are embedded as manifest resources when the runtime cannot find
 * them. A module initializer hooks AssemblyResolve, and Resolve maps each request to a resource
 * name, loads it from bytes once and caches it.
 */
using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring the attribute under this exact name lets the C# compiler treat Initialize as a
    /// module initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ObtaVio.Legacy
{
    static class Dependencies
    {
        static readonly System.Collections.Generic.Dictionary<string, System.Reflection.Assembly> loaded =
            new System.Collections.Generic.Dictionary<string, System.Reflection.Assembly>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        static System.Reflection.Assembly Resolve(object sender, ResolveEventArgs args)
        {
            System.Reflection.AssemblyName name = new System.Reflection.AssemblyName(args.Name);
            // For example, a request for "Foo" looks for "ObtaVio.Legacy.Dependencies.Foo.dll".
            string resource = "ObtaVio.Legacy.Dependencies." + name.Name + ".dll";
            // The lock stops concurrent resolves from loading the same bytes twice. A missing
            // resource returns null, so the request stays unresolved.
            lock (loaded)
            {
                if (!loaded.TryGetValue(resource, out var assembly))
                {
                    using var stream = typeof(Dependencies).Assembly.GetManifestResourceStream(resource);
                    if (stream == null)
                        return null;
                    using var buffer = new System.IO.MemoryStream();
                    stream.CopyTo(buffer);
                    assembly = System.Reflection.Assembly.Load(buffer.ToArray());
                    loaded[resource] = assembly;
                }
                // The cached assembly is returned only if it satisfies the requested name.
                return System.Reflection.AssemblyName.ReferenceMatchesDefinition(name, assembly.GetName()) ? assembly : null;
            }
        }
    }
}
