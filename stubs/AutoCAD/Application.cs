// Stand-in for AutoCAD's application services (Autodesk.AutoCAD.ApplicationServices), not the real
// product: the document manager with one document per drawing, system variables, and the events the
// add-in subscribes to. HostConsole is the stand-in's own link to the host program that feeds it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>Stand-in only: where prompts read their answers and messages are written.</summary>
    public static class HostConsole
    {
        public static Func<string> ReadLine { get; set; } = () => null;
        public static TextWriter Output { get; set; } = Console.Out;
        /// <summary>Command strings sent with SendStringToExecute, for the host to run next.</summary>
        public static Queue<string> Sent { get; } = new Queue<string>();
    }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public class DocumentCollectionEventArgs : EventArgs { internal DocumentCollectionEventArgs(Document d) { Document = d; } public Document Document { get; } }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public sealed class Document : Runtime.DisposableWrapper
    {
        internal Document() { Database = new Database(); Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string CommandInProgress { get; private set; } = "";
        public event EventHandler CloseWillStart;
        public event CommandEventHandler CommandWillStart, CommandEnded, CommandCancelled, CommandFailed;
        public event EventHandler ImpliedSelectionChanged;
        public DocumentLock LockDocument() => new DocumentLock();
        /// <summary>Control characters cancel; the rest is queued for the host to run as the next command.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            foreach (var part in command.Replace("\x03", "").Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries)) HostConsole.Sent.Enqueue(part);
        }
        /// <summary>Stand-in only: runs a command as AutoCAD does, with CommandInProgress set and its events raised.</summary>
        public void Execute(string globalName, Action command)
        {
            CommandInProgress = globalName; var args = new CommandEventArgs(globalName);
            HostApplicationServices.WorkingDatabase = Database;
            CommandWillStart?.Invoke(this, args);
            try { command(); CommandInProgress = ""; CommandEnded?.Invoke(this, args); }
            catch (OperationCanceledException) { CommandInProgress = ""; CommandCancelled?.Invoke(this, args); }
            catch (Exception) { CommandInProgress = ""; CommandFailed?.Invoke(this, args); throw; }
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> documents = new List<Document>();
        public event DocumentCollectionEventHandler DocumentActivated, DocumentCreated, DocumentToBeDestroyed;
        public Document MdiActiveDocument { get; set; }
        public IEnumerator GetEnumerator() => documents.GetEnumerator();
        /// <summary>Opens a new empty drawing and makes it active.</summary>
        public Document Add(string templateFileName)
        {
            var d = new Document(); documents.Add(d); HostApplicationServices.WorkingDatabase = d.Database;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
            MdiActiveDocument = d; DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(d));
            return d;
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => Core.Application.ShowModalWindow(formToShow);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public delegate void BeginDoubleClickEventHandler(object sender, EventArgs e);

    public static class Application
    {
        static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "CVPORT", (short)2 }, { "GROUPDISPLAYMODE", (short)1 }, { "PICKSTYLE", (short)1 } };
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event BeginDoubleClickEventHandler BeginDoubleClick;
        public static event EventHandler Idle, QuitAborted, QuitWillStart;
        public static object GetSystemVariable(string name) => variables.TryGetValue(name, out var v) ? v : throw new Runtime.Exception("eInvalidInput");
        public static void SetSystemVariable(string name, object value) => variables[name] = value;
        /// <summary>No window can be shown here: a modal dialog is answered as cancelled.</summary>
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => false;
        public static void ShowModelessWindow(System.Windows.Window formToShow) { }
    }
}
