using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVio.AutoCAD
{
    /// <summary>
    /// Remembers, per drawing database, the detail view and path the user selected on
    /// wizard-generated bar sets. This is session state only; the drawing is not altered.
    /// </summary>
    public static class WizardGripSelection
    {
        // Selection state is kept per database.
        private static readonly Dictionary<nint, Selection> States = new();

        /// <summary>
        /// View name and path index per bar set owner, both keyed by the owner string.
        /// </summary>
        private sealed class Selection
        {
            public readonly Dictionary<string, string> Views = new();
            public readonly Dictionary<string, int> Paths = new();
        }

        /// <summary>
        /// Creates the state for a database on first use, so reads for an unseen database return
        /// the defaults.
        /// </summary>
        private static Selection For(Database db)
        {
            if (!States.TryGetValue(db.UnmanagedObject, out var state))
            {
                state = new Selection();
                States.Add(db.UnmanagedObject, state);
            }
            return state;
        }

        /// <summary>
        /// Drops all remembered selections for the database, for example when it closes, so the
        /// native pointer key cannot carry stale state.
        /// </summary>
        public static void Forget(Database db) => States.Remove(db.UnmanagedObject);

        /// <summary>
        /// -1 means no path was remembered for this owner.
        /// </summary>
        public static int Path(Database db, string owner) => For(db).Paths.TryGetValue(owner, out var i) ? i : -1;
        public static string View(Database db, string owner) => For(db).Views.TryGetValue(owner, out var name) ? name : null;

        /// <summary>
        /// Remembers the selected view and path for each wizard bar set owner, using the first
        /// selected entity found in one of the owner's detail views.
        /// </summary>
        public static void Capture(Transaction tr, Database db, IEnumerable<ObjectId> ids)
        {
            var captured = new HashSet<string>();
            foreach (var id in ids)
            {
                var binding = Store.ResolveSelection(tr, db, id);
                if (binding == null || binding.Data.Wizard == null) continue;
                string owner = Store.AssemblyOwner(binding.Data);
                // Only the first matching entity per owner counts; later selected entities of the
                // same set are ignored.
                if (captured.Contains(owner)) continue;

                string handle = id.Handle.ToString();
                // Match the view by the selected entity's handle.
                var view = binding.Data.DetailViews.FirstOrDefault(v => v.Handles.Contains(handle));
                if (view == null) continue;
                For(db).Views[owner] = view.Name;
                int handleIndex = view.Handles.IndexOf(handle);
                // A handle's index is taken as a path index only while it falls inside the path
                // list; handles past it, such as dots or labels, record -1.
                For(db).Paths[owner] = handleIndex < view.Paths.Count ? handleIndex : -1;
                captured.Add(owner);
            }
        }
    }
}
