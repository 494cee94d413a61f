// Stand-in for the IDE's tree-table control: a model of ITreeTableNode rows under an invisible
// sentinel, with columns, shown by a TreeTableView that hosts a WinForms ListView (Details view).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Collections;

namespace PELTELOR.ElreVia.Controls.Controls
{
    /// <summary>One row of a tree-table model.</summary>
    public interface ITreeTableNode
    {
        int ChildCount { get; }
        bool HasChildren { get; }
        ITreeTableNode Parent { get; }
        ITreeTableNode GetChild(int nIndex);
        int GetIndex(ITreeTableNode node);
        object GetValue(int nColumnIndex);
        void SetValue(int nColumnIndex, object value);
        bool IsEditable(int nColumnIndex);
        void SwapChildren(int nIndex1, int nIndex2);
    }

    /// <summary>Turns a cell value into the text and colour the view shows.</summary>
    public interface ITreeTableViewRenderer
    {
        string GetText(TreeTableViewNode node, int nColumnIndex, object value);
        Color GetForeColor(TreeTableViewNode node, int nColumnIndex);
    }

    /// <summary>Creates the in-place editing control for a cell and reads the edited value back.</summary>
    public interface ITreeTableViewEditor
    {
        Control BeginEdit(object value);
        object EndEdit(Control control);
    }

    public class LabelTreeTableViewRenderer : ITreeTableViewRenderer
    {
        private static readonly ITreeTableViewRenderer s_normalString = new LabelTreeTableViewRenderer(false);

        public LabelTreeTableViewRenderer(bool bPathEllipses)
        {
            PathEllipses = bPathEllipses;
        }

        public static ITreeTableViewRenderer NormalString { get { return s_normalString; } }

        /// <summary>Kept for the API; the ListView clips long text by itself.</summary>
        public bool PathEllipses { get; private set; }

        public virtual string GetText(TreeTableViewNode node, int nColumnIndex, object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public Color GetForeColor(TreeTableViewNode node, int nColumnIndex)
        {
            // Not disposed: an override may hand out a shared system brush.
            SolidBrush brush = GetForeColorBrush(node, nColumnIndex) as SolidBrush;
            return brush != null ? brush.Color : node.View.ForeColor;
        }

        protected virtual Brush GetForeColorBrush(TreeTableViewNode node, int nColumnIndex)
        {
            return new SolidBrush(node.View.ForeColor);
        }
    }

    public class TextBoxTreeTableViewEditor : ITreeTableViewEditor
    {
        private static readonly ITreeTableViewEditor s_textBox = new TextBoxTreeTableViewEditor();

        public static ITreeTableViewEditor TextBox { get { return s_textBox; } }

        public Control BeginEdit(object value)
        {
            return new System.Windows.Forms.TextBox { Text = value == null ? string.Empty : value.ToString() };
        }

        public object EndEdit(Control control)
        {
            return control.Text;
        }
    }

    public delegate void TreeTableModelEventHandler(object sender, TreeTableModelEventArgs e);

    public class TreeTableModelEventArgs : EventArgs
    {
        public TreeTableModelEventArgs(ITreeTableNode parentNode, int nIndex, ITreeTableNode node)
        {
            ParentNode = parentNode;
            Index = nIndex;
            Node = node;
        }

        public ITreeTableNode ParentNode { get; private set; }
        public int Index { get; private set; }
        public ITreeTableNode Node { get; private set; }
    }

    public delegate void TreeTableViewEditEventHandler(object sender, TreeTableViewEditEventArgs e);

    public class TreeTableViewEditEventArgs : EventArgs
    {
        public TreeTableViewEditEventArgs(TreeTableViewNode node, int nColumnIndex, object value)
        {
            Node = node;
            ColumnIndex = nColumnIndex;
            Value = value;
        }

        public TreeTableViewNode Node { get; private set; }
        public int ColumnIndex { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>Column description held by the model.</summary>
    internal class TreeTableColumn
    {
        internal string Caption;
        internal HorizontalAlignment Alignment;
        internal ITreeTableViewRenderer Renderer;
        internal ITreeTableViewEditor Editor;
        internal bool Editable;
    }

    /// <summary>The invisible root: its children are the top-level rows (which keep Parent == null).</summary>
    internal class SentinelNode : ITreeTableNode
    {
        internal readonly List<ITreeTableNode> Children = new List<ITreeTableNode>();

        public int ChildCount { get { return Children.Count; } }
        public bool HasChildren { get { return Children.Count > 0; } }
        public ITreeTableNode Parent { get { return null; } }
        public ITreeTableNode GetChild(int nIndex) { return Children[nIndex]; }
        public int GetIndex(ITreeTableNode node) { return Children.IndexOf(node); }
        public object GetValue(int nColumnIndex) { return null; }
        public void SetValue(int nColumnIndex, object value) { throw new InvalidOperationException("The sentinel has no values."); }
        public bool IsEditable(int nColumnIndex) { return false; }

        public void SwapChildren(int nIndex1, int nIndex2)
        {
            ITreeTableNode node = Children[nIndex1];
            Children[nIndex1] = Children[nIndex2];
            Children[nIndex2] = node;
        }
    }

    /// <summary>Columns and top-level rows of an AbstractTreeTableModel; changes are raised through it.</summary>
    public class DefaultTreeTableModel
    {
        private readonly AbstractTreeTableModel _owner;
        private readonly SentinelNode _sentinel = new SentinelNode();
        internal readonly List<TreeTableColumn> Columns = new List<TreeTableColumn>();

        internal DefaultTreeTableModel(AbstractTreeTableModel owner)
        {
            _owner = owner;
        }

        public ITreeTableNode Sentinel { get { return _sentinel; } }

        public void AddColumn(string caption, HorizontalAlignment alignment, ITreeTableViewRenderer renderer, ITreeTableViewEditor editor, bool bEditable)
        {
            Columns.Add(new TreeTableColumn { Caption = caption, Alignment = alignment, Renderer = renderer, Editor = editor, Editable = bEditable });
            _owner.RaiseStructureChanged(new TreeTableModelEventArgs(null, -1, null));
        }

        public void AddRootNode(ITreeTableNode node)
        {
            InsertRootNode(_sentinel.Children.Count, node);
        }

        public void InsertRootNode(int nIndex, ITreeTableNode node)
        {
            if (node == null) { throw new ArgumentNullException("node"); }
            _sentinel.Children.Insert(nIndex, node);
            _owner.RaiseInserted(new TreeTableModelEventArgs(null, nIndex, node));
        }

        public ITreeTableNode RemoveRootNode(int nIndex)
        {
            ITreeTableNode node = _sentinel.Children[nIndex];
            _sentinel.Children.RemoveAt(nIndex);
            _owner.RaiseRemoved(new TreeTableModelEventArgs(null, nIndex, node));
            return node;
        }
    }

    public abstract class AbstractTreeTableModel
    {
        private readonly DefaultTreeTableModel _underlyingModel;

        protected AbstractTreeTableModel()
        {
            _underlyingModel = new DefaultTreeTableModel(this);
        }

        public DefaultTreeTableModel UnderlyingModel { get { return _underlyingModel; } }
        public ITreeTableNode Sentinel { get { return _underlyingModel.Sentinel; } }

        public event TreeTableModelEventHandler NodesInserted;
        public event TreeTableModelEventHandler NodesRemoved;
        public event TreeTableModelEventHandler NodesChanged;
        public event TreeTableModelEventHandler StructureChanged;

        // Public, not protected: a row (ModbusInitNode.SetValue) reports its own change.
        public void RaiseInserted(TreeTableModelEventArgs e) { NodesInserted?.Invoke(this, e); }
        public void RaiseRemoved(TreeTableModelEventArgs e) { NodesRemoved?.Invoke(this, e); }
        public void RaiseChanged(TreeTableModelEventArgs e) { NodesChanged?.Invoke(this, e); }
        public void RaiseStructureChanged(TreeTableModelEventArgs e) { StructureChanged?.Invoke(this, e); }

        /// <summary>
        /// Stable sort of the children of node (null: the top-level rows) through SwapChildren,
        /// with bRecursive of all descendants too; then one structure change.
        /// </summary>
        public void Sort(ITreeTableNode node, bool bRecursive, IComparer comparer)
        {
            if (comparer == null) { throw new ArgumentNullException("comparer"); }
            SortChildren(node ?? Sentinel, bRecursive, comparer);
            RaiseStructureChanged(new TreeTableModelEventArgs(node, -1, null));
        }

        private static void SortChildren(ITreeTableNode parent, bool bRecursive, IComparer comparer)
        {
            for (int i = 1; i < parent.ChildCount; i++)
            {
                for (int j = i; j > 0 && comparer.Compare(parent.GetChild(j - 1), parent.GetChild(j)) > 0; j--)
                {
                    parent.SwapChildren(j - 1, j);
                }
            }
            for (int i = 0; bRecursive && i < parent.ChildCount; i++)
            {
                SortChildren(parent.GetChild(i), true, comparer);
            }
        }
    }

    /// <summary>A shown row: one model node and its ListView item.</summary>
    public class TreeTableViewNode
    {
        internal readonly List<TreeTableViewNode> Children = new List<TreeTableViewNode>();
        internal readonly ITreeTableNode ModelNode;
        internal readonly ListViewItem Item;

        internal TreeTableViewNode(TreeTableView view, ITreeTableNode modelNode, TreeTableViewNode parent, int nIndex)
        {
            View = view;
            ModelNode = modelNode;
            Parent = parent;
            Index = nIndex;
            Nodes = new TreeTableViewNodeCollection(Children);
            Item = new ListViewItem { Tag = this, UseItemStyleForSubItems = false };
        }

        public TreeTableView View { get; private set; }
        public TreeTableViewNode Parent { get; private set; }
        public TreeTableViewNodeCollection Nodes { get; private set; }

        /// <summary>Position among its siblings (for a top-level row: in TreeTableView.Nodes).</summary>
        public int Index { get; private set; }

        public bool Selected
        {
            get { return Item.Selected; }
            set { View.SetSelected(this, value); }
        }

        public void EnsureVisible(int nColumnIndex)
        {
            if (Item.ListView != null) { Item.EnsureVisible(); }
        }
    }

    /// <summary>Tree-table control: a ListView with one row per model node, children below their parent.</summary>
    public class TreeTableView : UserControl
    {
        private readonly ListView _list = new ListView();
        private readonly List<TreeTableViewNode> _roots = new List<TreeTableViewNode>();
        private readonly List<TreeTableViewNode> _rows = new List<TreeTableViewNode>();
        private readonly Dictionary<ITreeTableNode, TreeTableViewNode> _byModel = new Dictionary<ITreeTableNode, TreeTableViewNode>();
        private AbstractTreeTableModel _model;
        private int _updateCount;
        private bool _rebuildPending;
        private bool _refreshPending;
        private bool _suppressSelection;
        private Control _editControl;
        private TreeTableViewNode _editNode;
        private int _editColumn;

        public TreeTableView()
        {
            Nodes = new TreeTableViewNodeCollection(_roots);
            _list.View = System.Windows.Forms.View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = true;
            _list.HideSelection = false;
            _list.Dock = DockStyle.Fill;
            _list.SelectedIndexChanged += (s, e) => { if (!_suppressSelection) { RaiseSelectionChanged(); } };
            // The inner list has the focus and the mouse: its input events are the view's.
            _list.KeyDown += (s, e) => OnKeyDown(e);
            _list.KeyUp += (s, e) => OnKeyUp(e);
            _list.KeyPress += (s, e) => OnKeyPress(e);
            // Enter belongs to the view (it reaches KeyPress), not to the form's accept button.
            _list.PreviewKeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.IsInputKey = true; } };
            _list.DoubleClick += (s, e) => OnDoubleClick(e);
            _list.MouseDoubleClick += OnListMouseDoubleClick;
            Controls.Add(_list);
        }

        public event EventHandler SelectionChanged;
        public event TreeTableViewEditEventHandler AfterEditAccepted;

        public AbstractTreeTableModel Model
        {
            get { return _model; }
            set
            {
                if (_model == value) { return; }
                EndEdit(false);
                Listen(false);
                _model = value;
                Listen(true);
                RequestRebuild();
            }
        }

        /// <summary>The ListView's column headers, one per model column.</summary>
        public ListView.ColumnHeaderCollection Columns { get { return _list.Columns; } }

        /// <summary>The top-level rows.</summary>
        public TreeTableViewNodeCollection Nodes { get; private set; }

        /// <summary>The selected rows in display order.</summary>
        public TreeTableViewNodeCollection SelectedNodes
        {
            get { return new TreeTableViewNodeCollection(_rows.FindAll(n => n.Item.Selected)); }
        }

        public bool AllowColumnReorder { get { return _list.AllowColumnReorder; } set { _list.AllowColumnReorder = value; } }
        public bool GridLines { get { return _list.GridLines; } set { _list.GridLines = value; } }
        public ColumnHeaderStyle HeaderStyle { get { return _list.HeaderStyle; } set { _list.HeaderStyle = value; } }
        public bool HideSelection { get { return _list.HideSelection; } set { _list.HideSelection = value; } }
        public bool MultiSelect { get { return _list.MultiSelect; } set { _list.MultiSelect = value; } }
        public bool Scrollable { get { return _list.Scrollable; } set { _list.Scrollable = value; } }
        public new BorderStyle BorderStyle { get { return _list.BorderStyle; } set { _list.BorderStyle = value; } }

        /// <summary>Reselect the same model nodes after the rows are rebuilt.</summary>
        public bool AutoRestoreSelection { get; set; }
        /// <summary>AdjustColumnWidth only widens columns.</summary>
        public bool DoNotShrinkColumnsAutomatically { get; set; }
        /// <summary>Adjust all column widths after every rebuild.</summary>
        public bool KeepColumnWidthsAdjusted { get; set; }
        /// <summary>Double-click on an editable cell opens its editor.</summary>
        public bool OpenEditOnDblClk { get; set; }
        /// <summary>No in-place editing.</summary>
        public bool ReadOnly { get; set; }
        /// <summary>Indent in pixels per tree level (used when fitting column 0).</summary>
        public int Indent { get; set; }
        // Settings without visible effect in this stand-in.
        public bool ForceFocusOnClick { get; set; }
        public bool ImmediateEdit { get; set; }
        public bool NoSearchStrings { get; set; }
        public bool OnlyWhenFocused { get; set; }
        public bool ShowLines { get; set; }
        public bool ShowPlusMinus { get; set; }
        public bool ShowRootLines { get; set; }
        public bool ToggleOnDblClk { get; set; }

        public ITreeTableNode GetModelNode(TreeTableViewNode viewNode)
        {
            return viewNode == null ? null : viewNode.ModelNode;
        }

        /// <summary>The row of a model node, or null when it is not shown.</summary>
        public TreeTableViewNode GetViewNode(ITreeTableNode modelNode)
        {
            TreeTableViewNode viewNode;
            return modelNode != null && _byModel.TryGetValue(modelNode, out viewNode) ? viewNode : null;
        }

        /// <summary>Model events are collected until the matching EndUpdate.</summary>
        public void BeginUpdate()
        {
            if (_updateCount++ == 0) { _list.BeginUpdate(); }
        }

        public void EndUpdate()
        {
            if (_updateCount == 0 || --_updateCount > 0) { return; }
            _list.EndUpdate();
            if (_rebuildPending) { Rebuild(); }
            else if (_refreshPending) { RefreshCells(); }
        }

        /// <summary>Fits a column to its widest cell (and its caption with bIncludeHeader).</summary>
        public void AdjustColumnWidth(int nColumnIndex, bool bIncludeHeader)
        {
            ColumnHeader header = _list.Columns[nColumnIndex];
            int width = bIncludeHeader ? TextRenderer.MeasureText(header.Text, _list.Font).Width : 0;
            foreach (TreeTableViewNode node in _rows)
            {
                int indent = nColumnIndex == 0 ? node.Item.IndentCount * Indent : 0;
                width = Math.Max(width, TextRenderer.MeasureText(node.Item.SubItems[nColumnIndex].Text, _list.Font).Width + indent);
            }
            width += 12;
            if (!DoNotShrinkColumnsAutomatically || width > header.Width) { header.Width = width; }
        }

        internal void SetSelected(TreeTableViewNode node, bool bSelected)
        {
            if (node.Item.Selected == bSelected) { return; }
            _suppressSelection = true;
            node.Item.Selected = bSelected;
            node.Item.Focused = bSelected;
            _suppressSelection = false;
            RaiseSelectionChanged();
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            _list.ForeColor = ForeColor;
            RequestRefresh();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            _list.BackColor = BackColor;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Listen(false); }
            base.Dispose(disposing);
        }

        private void RaiseSelectionChanged()
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Listen(bool bOn)
        {
            if (_model == null) { return; }
            TreeTableModelEventHandler structure = OnModelStructure, changed = OnModelChanged;
            _model.NodesInserted -= structure;
            _model.NodesRemoved -= structure;
            _model.StructureChanged -= structure;
            _model.NodesChanged -= changed;
            if (bOn)
            {
                _model.NodesInserted += structure;
                _model.NodesRemoved += structure;
                _model.StructureChanged += structure;
                _model.NodesChanged += changed;
            }
        }

        private void OnModelStructure(object sender, TreeTableModelEventArgs e) { RequestRebuild(); }
        private void OnModelChanged(object sender, TreeTableModelEventArgs e) { RequestRefresh(); }

        private void RequestRebuild()
        {
            if (_updateCount > 0) { _rebuildPending = true; } else { Rebuild(); }
        }

        private void RequestRefresh()
        {
            if (_updateCount > 0) { _refreshPending = true; } else { RefreshCells(); }
        }

        /// <summary>Recreates columns and rows from the model; the selection is dropped unless AutoRestoreSelection.</summary>
        private void Rebuild()
        {
            _rebuildPending = _refreshPending = false;
            EndEdit(false);
            List<ITreeTableNode> selected = _rows.FindAll(n => n.Item.Selected).ConvertAll(n => n.ModelNode);
            bool bReselected = false;
            _suppressSelection = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                _roots.Clear();
                _rows.Clear();
                _byModel.Clear();
                List<TreeTableColumn> columns = _model == null ? new List<TreeTableColumn>() : _model.UnderlyingModel.Columns;
                while (_list.Columns.Count > columns.Count) { _list.Columns.RemoveAt(_list.Columns.Count - 1); }
                for (int i = 0; i < columns.Count; i++)
                {
                    ColumnHeader header = i < _list.Columns.Count ? _list.Columns[i] : _list.Columns.Add(string.Empty, 100);
                    header.Text = columns[i].Caption;
                    header.TextAlign = columns[i].Alignment;
                }
                if (_model != null) { AddRows(_model.Sentinel, null, _roots, 0); }
                foreach (TreeTableViewNode node in _rows)
                {
                    if (AutoRestoreSelection && selected.Contains(node.ModelNode)) { node.Item.Selected = bReselected = true; }
                }
            }
            finally
            {
                _list.EndUpdate();
                _suppressSelection = false;
            }
            for (int i = 0; KeepColumnWidthsAdjusted && i < _list.Columns.Count; i++) { AdjustColumnWidth(i, true); }
            if (selected.Count > 0 || bReselected) { RaiseSelectionChanged(); }
        }

        private void AddRows(ITreeTableNode parent, TreeTableViewNode viewParent, List<TreeTableViewNode> into, int nDepth)
        {
            for (int i = 0; i < parent.ChildCount; i++)
            {
                ITreeTableNode modelNode = parent.GetChild(i);
                TreeTableViewNode node = new TreeTableViewNode(this, modelNode, viewParent, i);
                node.Item.IndentCount = nDepth;
                into.Add(node);
                _rows.Add(node);
                _byModel[modelNode] = node;
                FillCells(node);
                _list.Items.Add(node.Item);
                if (modelNode.HasChildren) { AddRows(modelNode, node, node.Children, nDepth + 1); }
            }
        }

        private void RefreshCells()
        {
            _refreshPending = false;
            _list.BeginUpdate();
            foreach (TreeTableViewNode node in _rows) { FillCells(node); }
            _list.EndUpdate();
        }

        private void FillCells(TreeTableViewNode node)
        {
            List<TreeTableColumn> columns = _model.UnderlyingModel.Columns;
            while (node.Item.SubItems.Count < columns.Count) { node.Item.SubItems.Add(string.Empty); }
            for (int i = 0; i < columns.Count; i++)
            {
                ITreeTableViewRenderer renderer = columns[i].Renderer ?? LabelTreeTableViewRenderer.NormalString;
                node.Item.SubItems[i].Text = renderer.GetText(node, i, node.ModelNode.GetValue(i));
                node.Item.SubItems[i].ForeColor = renderer.GetForeColor(node, i);
            }
        }

        private void OnListMouseDoubleClick(object sender, MouseEventArgs e)
        {
            OnMouseDoubleClick(e);
            ListViewHitTestInfo hit = _list.HitTest(e.Location);
            if (OpenEditOnDblClk && !ReadOnly && _model != null && hit.Item != null && hit.SubItem != null)
            {
                BeginEdit((TreeTableViewNode)hit.Item.Tag, hit.Item.SubItems.IndexOf(hit.SubItem));
            }
        }

        /// <summary>Opens the column's editor over the cell when both column and node allow editing.</summary>
        private void BeginEdit(TreeTableViewNode node, int nColumnIndex)
        {
            TreeTableColumn column = _model.UnderlyingModel.Columns[nColumnIndex];
            if (!column.Editable || column.Editor == null || !node.ModelNode.IsEditable(nColumnIndex)) { return; }
            EndEdit(false);
            Rectangle bounds = node.Item.SubItems[nColumnIndex].Bounds;
            if (nColumnIndex == 0) { bounds.Width = _list.Columns[0].Width; }
            _editNode = node;
            _editColumn = nColumnIndex;
            _editControl = column.Editor.BeginEdit(node.ModelNode.GetValue(nColumnIndex));
            _editControl.Bounds = bounds;
            _editControl.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape) { EndEdit(e.KeyCode == Keys.Enter); } };
            _editControl.LostFocus += (s, e) => EndEdit(true);
            _list.Controls.Add(_editControl);
            _editControl.Focus();
        }

        /// <summary>Closes the editor; on accept writes the value into the node and raises AfterEditAccepted.</summary>
        private void EndEdit(bool bAccept)
        {
            Control control = _editControl;
            if (control == null) { return; }
            _editControl = null;
            object value = _model.UnderlyingModel.Columns[_editColumn].Editor.EndEdit(control);
            _list.Controls.Remove(control);
            // Disposed later: this may run inside the editor's own KeyDown.
            if (IsHandleCreated) { BeginInvoke(new Action(control.Dispose)); } else { control.Dispose(); }
            if (!bAccept) { return; }
            try
            {
                _editNode.ModelNode.SetValue(_editColumn, value);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidOperationException)
            {
                return; // rejected: the node keeps its value
            }
            RefreshCells();
            AfterEditAccepted?.Invoke(this, new TreeTableViewEditEventArgs(_editNode, _editColumn, value));
        }
    }
}

namespace PELTELOR.ElreVia.Controls.Collections
{
    using PELTELOR.ElreVia.Controls.Controls;

    /// <summary>Read-only list of tree-table rows.</summary>
    public class TreeTableViewNodeCollection : ReadOnlyCollection<TreeTableViewNode>
    {
        public TreeTableViewNodeCollection(IList<TreeTableViewNode> list)
            : base(list)
        {
        }
    }
}
