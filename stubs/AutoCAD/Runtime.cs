// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime and Autodesk.AutoCAD.Colors (not the real product).
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// UnmanagedObject is always zero in this stub, where AutoCAD's wrapper gives the pointer of
    /// the native object it wraps.
    /// </summary>
    public class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        public IntPtr UnmanagedObject => IntPtr.Zero;
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class RXClass { internal RXClass(Type type) { Type = type; } internal Type Type; }

    public class RXObject : DisposableWrapper
    {
        /// <summary>
        /// This stub makes a new RXClass on each call, where AutoCAD returns the one runtime class
        /// registered for the type.
        /// </summary>
        public static RXClass GetClass(Type type) => new RXClass(type);
        public virtual object Clone() => MemberwiseClone();
    }

    public class Exception : System.Exception
    {
        public Exception(string message = "AutoCAD error.") : base(message) { }
    }

    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GroupName = groupName; GlobalName = globalName; Flags = flags; }
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    /// <summary>Overrules only hold their registration: the stand-in draws nothing.</summary>
    public class Overrule : RXObject
    {
        public static bool Overruling { get; set; }
        /// <summary>
        /// Adding or removing an overrule does nothing in this stub, whereas AutoCAD registers or
        /// drops it for the target class.
        /// </summary>
        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool bAddAtLast) { }
        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) { }
        public void SetCustomFilter() { }
        public virtual bool IsApplicable(RXObject overruledSubject) => true;
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public sealed class Color : Runtime.RXObject
    {
        Color() { }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color { ColorIndex = colorIndex };
        public static Color FromRgb(byte red, byte green, byte blue) => new Color { Red = red, Green = green, Blue = blue, ColorIndex = -1 };
        public short ColorIndex { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
    }
}
