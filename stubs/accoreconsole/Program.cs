// Stand-in for the host, AutoCAD's core console (not the real program). It opens a new empty
// drawing, loads an add-in with NETLOAD as AutoCAD does (the IExtensionApplication is created and
// initialized, the [CommandMethod]s of its public classes are registered) and runs a script: a line
// naming a command runs it, and the lines after it answer that command's prompts, one line each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

var script = args.Length > 1 && args[0].Equals("/s", StringComparison.OrdinalIgnoreCase) ? File.OpenText(args[1]) : Console.In;
var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
// One instance of each command class per document, made on its first command.
var instances = new Dictionary<(Document, Type), object>();
HostConsole.ReadLine = script.ReadLine;
var document = Application.DocumentManager.Add("acad.dwt");
Console.WriteLine("Core console stand-in: new drawing opened.");

void Load(string path)
{
    var assembly = Assembly.LoadFrom(Path.GetFullPath(path.Trim('"')));
    // Types that need a library this machine lacks (WPF) are skipped, as their commands cannot load.
    Type[] types; try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
    foreach (var type in types.Where(t => t.IsPublic && t.IsClass && !t.IsAbstract))
    {
        if (typeof(IExtensionApplication).IsAssignableFrom(type)) ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            foreach (var command in method.GetCustomAttributes<CommandMethodAttribute>()) commands[command.GlobalName] = method;
    }
    Console.WriteLine("Loaded " + Path.GetFileName(path) + ": " + commands.Count + " commands.");
}

void Run(string name)
{
    if (!commands.TryGetValue(name, out var method)) { Console.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\"."); return; }
    Console.WriteLine("Command: " + name.ToUpperInvariant());
    object target = null;
    if (!method.IsStatic && !instances.TryGetValue((document, method.DeclaringType), out target)) instances[(document, method.DeclaringType)] = target = Activator.CreateInstance(method.DeclaringType);
    try { document.Execute(method.GetCustomAttribute<CommandMethodAttribute>().GlobalName, () => { try { method.Invoke(target, null); } catch (TargetInvocationException e) { throw e.InnerException; } }); }
    catch (System.Exception e) { Console.WriteLine("\nCommand failed: " + e.Message); }
    Console.WriteLine();
}

while (true)
{
    var line = HostConsole.Sent.Count > 0 ? HostConsole.Sent.Dequeue() : script.ReadLine();
    if (line == null) break;
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line.StartsWith("NETLOAD", StringComparison.OrdinalIgnoreCase)) Load(line.Substring(7).Trim());
    else Run(line);
}
