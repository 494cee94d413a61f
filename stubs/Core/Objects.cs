// Stand-in for the IDE's API: the object manager (project objects with read and modify copies), the
// project structure with its Changed event, and the undo manager with compound actions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELTELOR.ElreVia.Core.Objects
{
    /// <summary>The content of a project object (a device, a library manager, an application ...).</summary>
    public interface IObject
    {
        IObject CloneObject();
    }

    public interface IMetaObjectStub
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        Guid ParentObjectGuid { get; }
        string Name { get; }
        Type ObjectType { get; }
        Guid[] SubObjectGuids { get; }
    }

    public interface IMetaObject : IMetaObjectStub
    {
        IObject Object { get; }
        bool IsToModify { get; }
    }

    public class MetaObject : IMetaObject
    {
        public MetaObject(int projectHandle, Guid objectGuid, Guid parentGuid, string name, IObject obj)
        {
            this.ProjectHandle = projectHandle;
            this.ObjectGuid = objectGuid;
            this.ParentObjectGuid = parentGuid;
            this.Name = name;
            this.SetContent(obj);
        }

        public int ProjectHandle { get; private set; }
        public Guid ObjectGuid { get; private set; }
        public Guid ParentObjectGuid { get; internal set; }
        public string Name { get; internal set; }
        public IObject Object { get; private set; }
        public bool IsToModify { get; internal set; }
        internal ObjectManager Manager { get; set; }

        public Type ObjectType
        {
            get { return this.Object.GetType(); }
        }

        public Guid[] SubObjectGuids
        {
            get { return this.Manager == null ? new Guid[0] : this.Manager.GetChildren(this.ProjectHandle, this.ObjectGuid); }
        }

        internal void SetContent(IObject obj)
        {
            this.Object = obj;
            DeviceObject.DeviceObject device = obj as DeviceObject.DeviceObject;
            if (device != null)
                device.Meta = this;
        }

        internal MetaObject Copy(bool toModify)
        {
            MetaObject c = new MetaObject(this.ProjectHandle, this.ObjectGuid, this.ParentObjectGuid, this.Name, this.Object.CloneObject());
            c.Manager = this.Manager;
            c.IsToModify = toModify;
            return c;
        }
    }

    public class ObjectModifiedEventArgs : EventArgs
    {
        public ObjectModifiedEventArgs(int projectHandle, Guid objectGuid)
        {
            this.ProjectHandle = projectHandle;
            this.ObjectGuid = objectGuid;
        }

        public int ProjectHandle { get; private set; }
        public Guid ObjectGuid { get; private set; }
    }

    public enum PSChangeAction
    {
        Insert,
        Delete,
        Modify,
        Undo,
        Redo
    }

    public enum TransactionContext
    {
        None,
        Undo,
        Redo
    }

    public interface IPSNode
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        Type ObjectType { get; }
        IPSNode ParentNode { get; }
    }

    public interface IPSChange
    {
        PSChangeAction Action { get; }
        IPSNode AffectedNode { get; }
    }

    public class PSChangedEventArgs : EventArgs
    {
        public PSChangedEventArgs(IPSChange[] changes)
        {
            this.Changes = changes;
        }

        public IPSChange[] Changes { get; private set; }
    }

    public class PSChangedEventArgs3 : PSChangedEventArgs
    {
        public PSChangedEventArgs3(IPSChange[] changes, TransactionContext context)
            : base(changes)
        {
            this.TransactionContext = context;
        }

        public TransactionContext TransactionContext { get; private set; }
    }

    public delegate void PSChangedEventHandler(object sender, PSChangedEventArgs e);

    public interface IProjectStructure
    {
        event PSChangedEventHandler Changed;
    }

    public interface IUndoManager
    {
        void BeginCompoundAction(string name);
        void EndCompoundAction();
    }

    public interface IObjectManager8
    {
        bool ExistsObject(int projectHandle, Guid objectGuid);
        IMetaObjectStub GetMetaObjectStub(int projectHandle, Guid objectGuid);
        IMetaObject GetObjectToRead(int projectHandle, Guid objectGuid);
        IMetaObject GetObjectToModify(int projectHandle, Guid objectGuid);
        void SetObject(IMetaObject metaObject, bool bModified, object context = null);
        IProjectStructure GetProjectStructure(int projectHandle);
        IUndoManager GetUndoManager(int projectHandle);
    }

    /// <summary>Holds the objects of each project. Reads give the stored object, modifications a copy that SetObject stores back.</summary>
    public class ObjectManager : IObjectManager8
    {
        private readonly Dictionary<int, Dictionary<Guid, MetaObject>> _projects = new Dictionary<int, Dictionary<Guid, MetaObject>>();
        private readonly Dictionary<int, ProjectStructure> _structures = new Dictionary<int, ProjectStructure>();
        private readonly Dictionary<int, UndoManager> _undo = new Dictionary<int, UndoManager>();

        private Dictionary<Guid, MetaObject> Objects(int projectHandle)
        {
            Dictionary<Guid, MetaObject> objects;
            if (!_projects.TryGetValue(projectHandle, out objects))
                _projects[projectHandle] = objects = new Dictionary<Guid, MetaObject>();
            return objects;
        }

        public IEnumerable<MetaObject> AllObjects(int projectHandle)
        {
            return this.Objects(projectHandle).Values;
        }

        public bool ExistsObject(int projectHandle, Guid objectGuid)
        {
            return this.Objects(projectHandle).ContainsKey(objectGuid);
        }

        public IMetaObjectStub GetMetaObjectStub(int projectHandle, Guid objectGuid)
        {
            return this.Get(projectHandle, objectGuid);
        }

        public IMetaObject GetObjectToRead(int projectHandle, Guid objectGuid)
        {
            return this.Get(projectHandle, objectGuid);
        }

        public IMetaObject GetObjectToModify(int projectHandle, Guid objectGuid)
        {
            return this.Get(projectHandle, objectGuid).Copy(true);
        }

        /// <summary>Stores a modified copy back (one undo action); an unmodified one is only released.</summary>
        public void SetObject(IMetaObject metaObject, bool bModified, object context = null)
        {
            MetaObject copy = (MetaObject)metaObject;
            if (!copy.IsToModify)
                throw new InvalidOperationException("The object was not taken for modification");
            copy.IsToModify = false;
            if (!bModified)
                return;
            MetaObject stored = this.Get(copy.ProjectHandle, copy.ObjectGuid);
            IObject before = stored.Object;
            IObject after = copy.Object;
            stored.SetContent(after);
            this.GetUndo(copy.ProjectHandle).Record(stored, () => stored.SetContent(before), () => stored.SetContent(after));
        }

        /// <summary>Reads the content of an object, or null.</summary>
        public IObject Read(int projectHandle, Guid objectGuid)
        {
            MetaObject m;
            return this.Objects(projectHandle).TryGetValue(objectGuid, out m) ? m.Object : null;
        }

        public MetaObject Get(int projectHandle, Guid objectGuid)
        {
            MetaObject m;
            if (!this.Objects(projectHandle).TryGetValue(objectGuid, out m))
                throw new ArgumentException("No object " + objectGuid + " in project " + projectHandle);
            return m;
        }

        public Guid[] GetChildren(int projectHandle, Guid parentGuid)
        {
            return this.Objects(projectHandle).Values.Where(m => m.ParentObjectGuid == parentGuid).Select(m => m.ObjectGuid).ToArray();
        }

        /// <summary>Adds an object while a project is loaded: no event, no undo.</summary>
        public MetaObject Load(int projectHandle, Guid parentGuid, string name, IObject obj, Guid objectGuid)
        {
            MetaObject m = new MetaObject(projectHandle, objectGuid, parentGuid, name, obj);
            m.Manager = this;
            this.Objects(projectHandle)[objectGuid] = m;
            return m;
        }

        /// <summary>Inserts an object as the IDE does: one undo step, in which the structure's Changed event runs.</summary>
        public MetaObject AddObject(int projectHandle, Guid parentGuid, string name, IObject obj)
        {
            UndoManager undo = this.GetUndo(projectHandle);
            MetaObject m = this.Load(projectHandle, parentGuid, name, obj, Guid.NewGuid());
            undo.BeginCompoundAction("Insert " + name);
            try
            {
                undo.Record(m, () => this.Objects(projectHandle).Remove(m.ObjectGuid), () => this.Objects(projectHandle)[m.ObjectGuid] = m);
                this.Structure(projectHandle).Raise(this, PSChangeAction.Insert, m, TransactionContext.None);
            }
            finally
            {
                undo.EndCompoundAction();
            }
            return m;
        }

        public IProjectStructure GetProjectStructure(int projectHandle)
        {
            return this.Structure(projectHandle);
        }

        internal ProjectStructure Structure(int projectHandle)
        {
            ProjectStructure ps;
            if (!_structures.TryGetValue(projectHandle, out ps))
                _structures[projectHandle] = ps = new ProjectStructure();
            return ps;
        }

        public IUndoManager GetUndoManager(int projectHandle)
        {
            return this.GetUndo(projectHandle);
        }

        internal UndoManager GetUndo(int projectHandle)
        {
            UndoManager u;
            if (!_undo.TryGetValue(projectHandle, out u))
                _undo[projectHandle] = u = new UndoManager(this, projectHandle);
            return u;
        }

        internal IPSNode Node(int projectHandle, Guid objectGuid)
        {
            MetaObject m;
            return this.Objects(projectHandle).TryGetValue(objectGuid, out m) ? new PSNode(this, m) : null;
        }

        private class PSNode : IPSNode
        {
            private readonly ObjectManager _mgr;
            private readonly MetaObject _meta;

            public PSNode(ObjectManager mgr, MetaObject meta)
            {
                _mgr = mgr;
                _meta = meta;
            }

            public int ProjectHandle
            {
                get { return _meta.ProjectHandle; }
            }

            public Guid ObjectGuid
            {
                get { return _meta.ObjectGuid; }
            }

            public Type ObjectType
            {
                get { return _meta.ObjectType; }
            }

            public IPSNode ParentNode
            {
                get { return _meta.ParentObjectGuid == Guid.Empty ? null : _mgr.Node(_meta.ProjectHandle, _meta.ParentObjectGuid); }
            }
        }

        internal class Change : IPSChange
        {
            public PSChangeAction Action { get; set; }
            public IPSNode AffectedNode { get; set; }
        }

        internal class ProjectStructure : IProjectStructure
        {
            public event PSChangedEventHandler Changed;

            internal void Raise(ObjectManager mgr, PSChangeAction action, MetaObject m, TransactionContext context)
            {
                if (this.Changed != null)
                {
                    IPSChange[] changes = { new Change { Action = action, AffectedNode = new PSNode(mgr, m) } };
                    this.Changed(this, new PSChangedEventArgs3(changes, context));
                }
            }
        }
    }

    /// <summary>Undo steps of one project; actions between BeginCompoundAction and the matching End form one step.</summary>
    public class UndoManager : IUndoManager
    {
        private class Step
        {
            public string Name;
            public readonly List<Tuple<MetaObject, Action, Action>> Actions = new List<Tuple<MetaObject, Action, Action>>();
        }

        private readonly ObjectManager _mgr;
        private readonly int _projectHandle;
        private readonly Stack<Step> _undo = new Stack<Step>();
        private readonly Stack<Step> _redo = new Stack<Step>();
        private Step _open;
        private int _depth;
        private bool _replaying;

        internal UndoManager(ObjectManager mgr, int projectHandle)
        {
            _mgr = mgr;
            _projectHandle = projectHandle;
        }

        /// <summary>Names of the undo steps, newest first.</summary>
        public IEnumerable<string> UndoSteps
        {
            get { return _undo.Select(s => s.Name); }
        }

        public void BeginCompoundAction(string name)
        {
            if (_depth++ == 0)
                _open = new Step { Name = name };
            else if (_open.Name != name)
                _open.Name += " + " + name;
        }

        public void EndCompoundAction()
        {
            if (_depth == 0)
                throw new InvalidOperationException("No compound action is open");
            if (--_depth == 0)
            {
                if (_open.Actions.Count > 0)
                    this.Push(_open);
                _open = null;
            }
        }

        internal void Record(MetaObject affected, Action undo, Action redo)
        {
            if (_replaying)
                return;
            Step step = _open ?? new Step { Name = "Change" };
            step.Actions.Add(Tuple.Create(affected, undo, redo));
            if (_open == null)
                this.Push(step);
        }

        private void Push(Step step)
        {
            _undo.Push(step);
            _redo.Clear();
        }

        /// <summary>Undoes the last step and raises the structure's Changed event in the Undo context.</summary>
        public void Undo()
        {
            Step step = _undo.Pop();
            this.Replay(step, true);
            _redo.Push(step);
        }

        public void Redo()
        {
            Step step = _redo.Pop();
            this.Replay(step, false);
            _undo.Push(step);
        }

        private void Replay(Step step, bool undo)
        {
            _replaying = true;
            try
            {
                IEnumerable<Tuple<MetaObject, Action, Action>> actions = undo ? Enumerable.Reverse(step.Actions) : step.Actions;
                foreach (Tuple<MetaObject, Action, Action> a in actions)
                    (undo ? a.Item2 : a.Item3)();
                ObjectManager.ProjectStructure ps = _mgr.Structure(_projectHandle);
                foreach (MetaObject m in actions.Select(a => a.Item1).Distinct())
                    ps.Raise(_mgr, undo ? PSChangeAction.Undo : PSChangeAction.Redo, m, undo ? TransactionContext.Undo : TransactionContext.Redo);
            }
            finally
            {
                _replaying = false;
            }
        }
    }
}
