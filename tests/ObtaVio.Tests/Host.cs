using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ObtaVio.AutoCAD;
using Xunit;

namespace ObtaVio.Tests;

[CollectionDefinition("Host", DisableParallelization = true)]
public class HostCollection { }

/// <summary>
/// Drives a job as the core console does, from behind the licence gate: a new drawing, the
/// command's prompts answered from script lines, and the workflow the command hands to
/// Commands.RunCommand/Run called directly.
/// </summary>
static class Host
{
    static bool loaded;
    public static StringWriter Output = new();

    /// <summary>A new empty drawing, made active, with the add-in loaded as NETLOAD loads it.</summary>
    public static Document Open()
    {
        // The add-in takes its core-console paths in a process of that name.
        File.WriteAllText("/proc/self/comm", "accoreconsole");
        if (!loaded) { new Plugin().Initialize(); loaded = true; }
        Output = new StringWriter(); HostConsole.Output = Output;
        return Application.DocumentManager.Add("");
    }

    /// <summary>Runs a command's workflow with the given prompt answers; returns what it printed.</summary>
    public static string Run(string command, params string[] answers) => RunVia(command, null, answers);

    /// <summary>A straight bar drawn with SBAR's core-console prompts.</summary>
    public static Binding Straight(string from, string to, string quantity = "1", string member = "")
    {
        Run("SBAR", member, "", "", "", quantity, "", from, to);
        return Bars().Last();
    }

    /// <summary>As Run, where the command hands its workflow on to another method of its class first.</summary>
    public static string RunVia(string command, string workflow, params string[] answers) => RunVia(command, workflow, null, answers);

    /// <summary>As RunVia, with the values of the locals the workflow's lambda captures.</summary>
    public static string RunVia(string command, string workflow, Dictionary<string, object> captured, params string[] answers)
    {
        var lines = new Queue<string>(answers);
        HostConsole.ReadLine = () => lines.Count > 0 ? lines.Dequeue() : null;
        Type[] types; try { types = typeof(Commands).Assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        var method = types.Where(t => t.IsPublic).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            .Single(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => a.GlobalName == command));
        var start = Output.ToString().Length;
        Application.DocumentManager.MdiActiveDocument.Execute(command, () => Workflow(method, workflow, captured)());
        Assert.Empty(lines);
        return Output.ToString().Substring(start);
    }

    /// <summary>Runs a workflow of the add-in as the named command would, with the given prompt answers.</summary>
    public static string Call(string command, Action workflow, params string[] answers)
    {
        var lines = new Queue<string>(answers);
        HostConsole.ReadLine = () => lines.Count > 0 ? lines.Dequeue() : null;
        var start = Output.ToString().Length;
        Application.DocumentManager.MdiActiveDocument.Execute(command, workflow);
        Assert.Empty(lines);
        return Output.ToString().Substring(start);
    }

    /// <summary>A private static method of Commands, for the core-console branch of a command.</summary>
    public static void Commands(string method, params object[] args) =>
        Invoke(typeof(ObtaVio.AutoCAD.Commands).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static), null, args);

    /// <summary>The lambda the command method hands to RunCommand, or the method itself when it has none.</summary>
    static Action Workflow(MethodInfo method, string workflow, Dictionary<string, object> captured)
    {
        var owner = method.DeclaringType; object instance = method.IsStatic ? null : Activator.CreateInstance(owner);
        var prefix = "<" + (workflow ?? method.Name) + ">b__";
        var lambda = new[] { owner }.Concat(owner.GetNestedTypes(BindingFlags.NonPublic))
            .SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Select(m => (Type: t, Method: m)))
            .Where(x => x.Method.Name.StartsWith(prefix) && x.Method.GetParameters().Length == 0 && x.Method.ReturnType == typeof(void))
            .OrderBy(x => x.Method.Name.Length).ThenBy(x => x.Method.Name).Select(x => (x.Type, x.Method)).FirstOrDefault();
        if (lambda.Method == null) return () => Invoke(method, instance);
        var target = lambda.Type == owner ? instance : lambda.Method.IsStatic ? null : lambda.Type.GetField("<>9", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
        // A lambda that captures the method's locals lives on a closure object: made here with those
        // locals at their defaults and the command instance as its owner.
        if (target == null && !lambda.Method.IsStatic) { target = Activator.CreateInstance(lambda.Type, true); lambda.Type.GetField("<>4__this")?.SetValue(target, instance); foreach (var value in captured ?? new()) lambda.Type.GetField(value.Key).SetValue(target, value.Value); }
        return () => Invoke(lambda.Method, target);
    }

    static void Invoke(MethodInfo method, object target, params object[] args)
    {
        try { method.Invoke(target, args.Length == 0 ? null : args); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    public static Document Document => Application.DocumentManager.MdiActiveDocument;

    public static List<Binding> Bars()
    {
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        using var tr = db.TransactionManager.StartTransaction();
        return Store.Bars(tr, db);
    }

    public static List<T> Entities<T>() where T : Entity
    {
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        return space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
    }
}
