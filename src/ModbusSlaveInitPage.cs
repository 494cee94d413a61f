/*
 * Editor page for listing, adding, editing, deleting and reordering the Modbus slave
 * initialization entries of one connector. Reload fetches the connector, attaches a fresh
 * ModbusInitConfigModel to the tree and loads the entries plus the helpers the edit dialog needs;
 * the button and key handlers then change rows while keeping each item's uiLine equal to its
 * one-based row position. User changes set a flag that Save checks before writing entries back
 * through the channel data object. While online, the tree is read-only and all buttons are
 * disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.Controls.Collections;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.OnlineUI;
using PELTELOR.ElreVia.DeviceEditorModbus.New;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	/// <summary>
	/// Editor page for the configuration of modbus slave initialization.
	/// </summary>
	[AssociatedOnlineHelpTopic("core_modbus_configuration_editor.chm::/_mod_edt_slave_com_init.htm")]
	[AssociatedOnlineHelpTopic("core.deviceeditormodbus.editor.chm::/modbus_configurationslave.htm")]
	public class ModbusSlaveInitPage : System.Windows.Forms.UserControl, IEditorPage, IEditorPageAppearance3, IEditorPageAppearance2, IEditorPageAppearance
	{
		public ModbusHelper _modbushelper = new ModbusHelper(true);
		public IConnector _conn = null;
		private bool _IsOnline = false;
		private IConnectorEditorFrame _ParentFrame = null;
		private int _ConnectorId = 0;
		private System.ComponentModel.IContainer components;
		private Button _btDelete;
		private Button _btNew;
		private Button _btMoveDown;
		private Button _btMoveUp;
		private List<ModbusInitItem> _initList = new List<ModbusInitItem>();
		private TreeTableView _parametersTree;
		/// <summary>
		/// True for the whole of Reload so SetProjectChange ignores events raised while rows load.
		/// </summary>
		private bool _bReloadActive = false;
		/// <summary>
		/// Set by user changes and cleared by Save, which writes nothing while it is false.
		/// </summary>
		private bool _bChanged = false;
		private ModbusInitConfigModel _model = null;
		private Button _btEdit;
		private bool _bUseExtendedFunctionSet = false;
		private bool _bLegacyConfig = true;
		private PresetFactory presetFactory;
		private IChannelData channelData;

		#region Construction
		public ModbusSlaveInitPage()
		{
			this.InitializeComponent();
		}
		#endregion
		#region IEditorPage Members

		public string PageName
		{
			get
			{
				return strings.ModbusSlaveInitPageName;
			}
		}

		public System.Drawing.Icon Icon
		{
			get
			{
				return null;
			}
		}

		public System.Windows.Forms.Control Control
		{
			get
			{
				return this;
			}
		}

		public string PageIdentifier
		{
			get
			{
				return "ModbusSlaveInitPage";
			}
		}
		#endregion
		#region IEditorPageAppearance3 Members

		public bool HasOnlineMode
		{
			get
			{
				return false;
			}
		}

		public IList<System.Windows.Forms.Control> OnlineModeExcludeList
		{
			get
			{
				return new List<System.Windows.Forms.Control>(new System.Windows.Forms.Control[] {
					 _parametersTree,
					 _btNew,
					 _btDelete,
					 _btEdit,
					 _btMoveDown,
					 _btMoveUp
				});
			}
		}

		/// <summary>
		/// Setting it also makes the tree read-only and refreshes the buttons.
		/// </summary>
		public bool IsOnline
		{
			get
			{
				return _IsOnline;
			}
			set
			{
				_IsOnline = value;
				_parametersTree.ReadOnly = _IsOnline;
				EnableButtons();
			}
		}
		#endregion
		#region IEditorPageAppearance2 Members

		public IConnectorEditorFrame ConnectorEditorFrame
		{
			get
			{
				return _ParentFrame;
			}
			set
			{
				_ParentFrame = value;
			}
		}

		public int ConnectorId
		{
			get
			{
				return _ConnectorId;
			}
			set
			{
				_ConnectorId = value;
			}
		}
		#endregion
		#region Reload Modbus-Eintraege

		/// <summary>
		/// The connector must be fetched first because the function-code check, legacy check,
		/// channel data, entries and preset factory are all read from it, and the model must be
		/// attached before ShowList adds rows. A new model replaces the old one on every reload.
		/// </summary>
		public void Reload()
		{
			_bReloadActive = true;
			_conn = ConnectorEditorFrame.GetConnector(this.ConnectorId, false);
			_model = new ModbusInitConfigModel(this._parametersTree);
			_parametersTree.Model = _model;
			_bUseExtendedFunctionSet = _modbushelper.LoadSlaveFunctionCodes(_conn);
			_bLegacyConfig = ConfigController.CheckLegacyConfig(_conn);
			channelData = ChannelDataBase.Create(_conn);
			_initList = channelData.LoadSlaveInitValues(_conn);
			presetFactory = PresetFactory.Create(_conn, _bUseExtendedFunctionSet);
			ShowList();
			AdjustColumnWidths();
			EnableButtons();
			_bReloadActive = false;
		}
		#endregion

		#region Save ModbusEintraege

		public void Save(bool bCommit)
		{
			if (bCommit && _bChanged)
			{
				List<ModbusInitItem> initValues = new List<ModbusInitItem>();
				for (int i = 0; i < _model.Sentinel.ChildCount; i++)
				{
					ModbusInitItem myItem = ((ModbusInitNode)_model.Sentinel.GetChild(i)).ItemData;

					myItem.uiLine = (uint)(i + 1);
					initValues.Add(myItem);
				}
				channelData.SaveSlaveInitValues(ConnectorEditorFrame, _conn, initValues);
				_bChanged = false;
			}
		}
		#endregion

		#region Liste anzeigen
		private void ShowList()
		{
			for (int i = 0; i < _initList.Count; i++)
			{
				_model.AddModbusNode(_initList[i]);
			}
		}
		#endregion

		#region AdjustColumnWidth in die Columns hinein

		private void AdjustColumnWidths()
		{
			for (int i = 0; i < this._parametersTree.Columns.Count; i++)
			{
				_parametersTree.AdjustColumnWidth(i, true);
			}
		}
		#endregion

		#region Change-Events setzen
		/// <summary>
		/// Asks the frame for the connector with true as the second argument, where Reload passes
		/// false.
		/// </summary>
		private void SetProjectChange(object sender, EventArgs e)
		{
			if (!_bReloadActive)
			{
				_bChanged = true;
				ConnectorEditorFrame.GetConnector(this.ConnectorId, true);
			}
		}
		#endregion

		#region OnlineState, Fenster enabled, Buttons enabled
		private OnlineState OnlineState
		{
			get
			{
				IHasOnlineMode onlineFrame = ConnectorEditorFrame as IHasOnlineMode;
				if (onlineFrame == null)
					return new OnlineState();
				return onlineFrame.OnlineState;
			}
		}

		internal void OnOnlineStateChanged(object sender, EventArgs e)
		{
			EnableButtons();
		}

		/// <summary>
		/// New stays enabled only while fewer than MAX_INITS rows exist; the other buttons need at
		/// least one selected row.
		/// </summary>
		private void EnableButtons()
		{
			if (IsOnline)
			{
				_btNew.Enabled = false;
				_btDelete.Enabled = false;
				_btEdit.Enabled = false;
				_btMoveDown.Enabled = false;
				_btMoveUp.Enabled = false;
			}
			else
			{
				_btNew.Enabled = GetNodeCount() < ModbusConstants.MAX_INITS;

				bool bHasSelection = _parametersTree.SelectedNodes.Count > 0;
				_btDelete.Enabled = bHasSelection;
				_btEdit.Enabled = bHasSelection;
				_btMoveDown.Enabled = bHasSelection;
				_btMoveUp.Enabled = bHasSelection;
			}
		}
		#endregion

		#region Handle TreeView-Access

		/// <summary>
		/// Null when nothing is selected, when the first selected node's own ReadOnly flag is set,
		/// or when the lookup throws, as when the row is not a ModbusInitNode and reading ReadOnly
		/// fails. The item's bReadOnly is not checked here.
		/// </summary>
		private ModbusInitNode GetSelectedNode()
		{
			ModbusInitNode node = null;
			if (_parametersTree.SelectedNodes.Count == 0)
			{
				return null;
			}
			try
			{
				TreeTableViewNode viewNode = _parametersTree.SelectedNodes[0];
				node = _parametersTree.GetModelNode(viewNode) as ModbusInitNode;
				if (node.ReadOnly)
				{
					return null;
				}
			}
			catch
			{
				return null;
			}
			return node;
		}

		private ModbusInitNode[] GetSelectedNodes()
		{
			if (_parametersTree.SelectedNodes.Count == 0)
			{
				return null;
			}
			ModbusInitNode[] nodes = new ModbusInitNode[_parametersTree.SelectedNodes.Count];
			for (int i = 0; i < _parametersTree.SelectedNodes.Count; i++)
			{
				nodes[i] = _parametersTree.GetModelNode(_parametersTree.SelectedNodes[i]) as ModbusInitNode;
			}
			return nodes;
		}

		/// <summary>
		/// Zero-based, whereas uiLine is one-based: line n is GetNode(n - 1), and GetNode(n) is the
		/// row after line n.
		/// </summary>
		private ModbusInitNode GetNode(int iIndex)
		{
			TreeTableViewNode viewNode = _parametersTree.Nodes[iIndex];
			return _parametersTree.GetModelNode(viewNode) as ModbusInitNode;
		}

		private int GetNodeCount()
		{
			return _parametersTree.Nodes.Count;
		}

		/// <summary>
		/// An index past the end, or one that makes selection throw, selects nothing and only
		/// refreshes the buttons.
		/// </summary>
		private void SelectNode(int iIndex)
		{
			try
			{
				if (_parametersTree.Nodes.Count > iIndex)
				{
					_parametersTree.Nodes[iIndex].Selected = true;
					_parametersTree.Nodes[iIndex].EnsureVisible(0);
				}
				else
				{
					EnableButtons();
				}
			}
			catch
			{
				EnableButtons();
			}
		}
		#endregion

		#region Handle Changes in the entry-List

		/// <summary>
		/// Restores uiLine = row position + 1 after inserts or removals.
		/// </summary>
		private void ChangeLineNumbers()
		{
			for (int i = 0; i < GetNodeCount(); i++)
			{
				GetNode(i).ItemData.uiLine = (uint)(i + 1);
			}
			_model.Invalidate();
		}
		#endregion
		#region Button create pressed

		private void _btNew_Click(object sender, EventArgs e)
		{
			// model.GetData copies the dialog result into item only when the dialog returns OK.
			ModbusInitItem item = new ModbusInitItem();
			item.usFunctionCode = (ushort)MBFunctionCode.WriteMultipleRegisters;

			ModbusInitChannelModel model = CreateModbusInitChannelModel(item);
			ModbusInitForm dlg = new ModbusInitForm(model);

			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				model.GetData(item);

				ModbusInitNode node = this.GetSelectedNode();

				if (node == null)
				{
					item.uiLine = (uint)(GetNodeCount() + 1);
					_model.AddModbusNode(item);
				}
				else
				{
					uint uiLine = node.ItemData.uiLine;
					while (node != null && node.ItemData.bReadOnly)
					{
						if (node.ItemData.uiLine < _parametersTree.Nodes.Count)
						{
							node = GetNode((int)node.ItemData.uiLine);
						}
						else
						{
							node = null;
						}
						uiLine++;
					}
					item.uiLine = uiLine;
					_model.InsertModbusNode((int)item.uiLine - 1, item);
				}

				if (GetNodeCount() == ModbusConstants.MAX_INITS)
				{
					_btNew.Enabled = false;
				}
				ChangeLineNumbers();
				SelectNode((int)item.uiLine - 1);
				SetProjectChange(sender, e);
			}
			dlg.Dispose();
		}

		private ModbusInitChannelModel CreateModbusInitChannelModel(ModbusInitItem item)
		{
			ModbusInitChannelModel model = new ModbusInitChannelModel();
			model.UpdateSupportedFunctionCodes(_bUseExtendedFunctionSet, _bLegacyConfig);
			model.InitPresetFactory(presetFactory);
			model.InitData(item);
			return model;
		}
		#endregion
		#region Button moveUp pressed

		private void _btMoveUp_Click(object sender, EventArgs e)
		{
			ModbusInitNode[] nodes = this.GetSelectedNodes();
			if (nodes == null)
			{
				return;
			}

			ModbusInitItem currentItem = null;
			for (int j = 0; j < nodes.Length; j++)
			{
				currentItem = nodes[j].ItemData;
				if (currentItem.uiLine > 1)
				{
					ModbusInitNode nodeAbove = GetNode((int)currentItem.uiLine - 2);
					if (nodeAbove == null)
					{
						return;
					}

					nodeAbove.ItemData.uiLine++;
					currentItem.uiLine--;
				}
				_model.Sort(null, true, new ComparerNode());
			}

			this.SetProjectChange(sender, e);
			for (int i = 0; i < nodes.Length; i++)
			{
				currentItem = nodes[i].ItemData;
				if (currentItem != null)
				{
					SelectNode((int)currentItem.uiLine - 1);
				}
			}
		}

		#endregion
		#region Button moveDown pressed

		/// <summary>
		/// Walks the selection backwards, swapping each node not on the last line with the row
		/// below and re-sorting only after a swap.
		/// </summary>
		private void _btMoveDown_Click(object sender, EventArgs e)
		{
			ModbusInitNode[] nodes = this.GetSelectedNodes();
			if (nodes == null)
			{
				return;
			}

			ModbusInitItem currentItem = null;
			for (int j = nodes.Length - 1; j >= 0; j--)
            {
				currentItem = nodes[j].ItemData;
				if (currentItem.uiLine < GetNodeCount())
				{
					ModbusInitNode nodeBelow = GetNode((int)currentItem.uiLine);
					if (nodeBelow == null)
					{
						return;
					}
					nodeBelow.ItemData.uiLine--;
					currentItem.uiLine++;
					_model.Sort(null, true, new ComparerNode());
				}
			}

			this.SetProjectChange(sender, e);
			for (int i = 0; i < nodes.Length; i++)
			{
				currentItem = nodes[i].ItemData;
				if (currentItem != null)
				{
					SelectNode((int)currentItem.uiLine - 1);
				}
			}
		}

		#endregion
		#region Button Delete

		private void _btDelete_Click(object sender, EventArgs e)
		{
			ModbusInitNode[] nodes = this.GetSelectedNodes();
			if (nodes == null)
			{
				return;
			}
			for (int j = 0; j < nodes.Length; j++)
			{
				if (nodes[j].ItemData.bReadOnly)
				{
					return;
				}
			}
			PromptResult ret = APEnvironment.MessageService.Prompt(strings.DeleteLines, PromptChoice.YesNo, PromptResult.Yes, "PromptDeleteInitChannel");
			if (ret == PromptResult.Yes)
			{
				for (int i = 0; i < nodes.Length; i++)
				{
					if (!nodes[i].ItemData.bReadOnly)
					{
						_model.RemoveNode(nodes[i]);
					}
				}
				_btNew.Enabled = true;
				ChangeLineNumbers();
				SelectNode((int)nodes[0].ItemData.uiLine - 1);

				this.SetProjectChange(sender, e);
			}
		}
		#endregion
		#region Button Edit

		/// <summary>
		/// On OK the dialog's data is copied into the existing item and a change event is raised
		/// for the same node inside BeginUpdate/EndUpdate.
		/// </summary>
		private void _btEdit_Click(object sender, EventArgs e)
		{
			ModbusInitNode node = GetSelectedNode();
			if (node != null)
			{
				ModbusInitItem item = node.ItemData;
				if (item.bReadOnly)
				{
					return;
				}

				ModbusInitChannelModel model = CreateModbusInitChannelModel(item);
				ModbusInitForm dlg = new ModbusInitForm(model);
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					this.SetProjectChange(sender, e);
					model.GetData(item);

					try
					{
						_parametersTree.BeginUpdate();
						_model.RaiseChanged(node);
						this.SetProjectChange(sender, e);
					}
					finally
					{
						_parametersTree.EndUpdate();
					}
				}
				dlg.Dispose();
			}
		}
		#endregion
		#region TreeView handling

		/// <summary>
		/// Clears the edit flag so a skip armed by an earlier edit does not swallow a key on the
		/// new selection.
		/// </summary>
		private void _parametersTree_SelectionChanged(object sender, EventArgs e)
		{
			GetSelectedNode();
			EnableButtons();
			_bEditAccepted = false;
		}

		private void _parametersTree_DoubleClick(object sender, EventArgs e)
		{
			if (GetSelectedNode() != null)
				if (IsOnline == false)
					_btEdit_Click(sender, e);
		}

		/// <summary>
		/// Marks the page changed and arms a one-time skip of the next KeyUp, so the key release
		/// after an accepted cell edit cannot trigger Delete handling.
		/// </summary>
		private void _parametersTree_AfterEditAccepted(object sender, TreeTableViewEditEventArgs e)
		{
			this.SetProjectChange(sender, e);
			_bEditAccepted = true;
		}

		private bool _bEditAccepted = false;

		private void _parametersTree_KeyUp(object sender, KeyEventArgs e)
		{
			if (_bEditAccepted)
			{
				_bEditAccepted = false;
				return;
			}
			if ((e.KeyCode == System.Windows.Forms.Keys.Delete) && (IsOnline == false))
			{
				_btDelete_Click(sender, new System.EventArgs());
			}
		}

		/// <summary>
		/// Enter opens the edit dialog while offline and is marked handled.
		/// </summary>
		private void _parametersTree_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r')
			{
				if (IsOnline == false)
				{
					_btEdit_Click(sender, new EventArgs());
					e.Handled = true;
				}
			}
		}
		#endregion

		/// <summary>
		/// Orders nodes by ascending uiLine; if a cast fails the pair compares as equal instead of
		/// throwing.
		/// </summary>
		class ComparerNode : System.Collections.IComparer
		{
			public int Compare(Object x, Object y)
			{
				try
				{
					ModbusInitNode node1 = (ModbusInitNode)x;
					ModbusInitNode node2 = (ModbusInitNode)y;
					if (node1.ItemData.uiLine == node2.ItemData.uiLine) return 0;
					else if (node1.ItemData.uiLine < node2.ItemData.uiLine) return -1;
					return 1;
				}
				catch
				{
					return 0;
				}
			}
		}

		#region Dispose, AutoScale, InitializeComponent
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The tree allows multiple selection, so the move and delete handlers can receive several
		/// nodes; its selection, double-click, edit and key events are wired to the handlers above.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModbusSlaveInitPage));
			this._btDelete = new System.Windows.Forms.Button();
			this._btNew = new System.Windows.Forms.Button();
			this._btMoveDown = new System.Windows.Forms.Button();
			this._btMoveUp = new System.Windows.Forms.Button();
			this._parametersTree = new PELTELOR.ElreVia.Controls.Controls.TreeTableView();
			this._btEdit = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _btDelete
			// 
			resources.ApplyResources(this._btDelete, "_btDelete");
			this._btDelete.Name = "_btDelete";
			this._btDelete.Click += new System.EventHandler(this._btDelete_Click);
			// 
			// _btNew
			// 
			resources.ApplyResources(this._btNew, "_btNew");
			this._btNew.Name = "_btNew";
			this._btNew.Click += new System.EventHandler(this._btNew_Click);
			// 
			// _btMoveDown
			// 
			resources.ApplyResources(this._btMoveDown, "_btMoveDown");
			this._btMoveDown.Name = "_btMoveDown";
			this._btMoveDown.Click += new System.EventHandler(this._btMoveDown_Click);
			// 
			// _btMoveUp
			// 
			resources.ApplyResources(this._btMoveUp, "_btMoveUp");
			this._btMoveUp.Name = "_btMoveUp";
			this._btMoveUp.Click += new System.EventHandler(this._btMoveUp_Click);
			// 
			// _parametersTree
			// 
			this._parametersTree.AllowColumnReorder = false;
			resources.ApplyResources(this._parametersTree, "_parametersTree");
			this._parametersTree.AutoRestoreSelection = false;
			this._parametersTree.BackColor = System.Drawing.SystemColors.Window;
			this._parametersTree.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this._parametersTree.DoNotShrinkColumnsAutomatically = false;
			this._parametersTree.ForceFocusOnClick = false;
			this._parametersTree.GridLines = true;
			this._parametersTree.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this._parametersTree.HideSelection = false;
			this._parametersTree.ImmediateEdit = true;
			this._parametersTree.Indent = 20;
			this._parametersTree.KeepColumnWidthsAdjusted = false;
			this._parametersTree.Model = null;
			this._parametersTree.MultiSelect = true;
			this._parametersTree.Name = "_parametersTree";
			this._parametersTree.NoSearchStrings = false;
			this._parametersTree.OnlyWhenFocused = false;
			this._parametersTree.OpenEditOnDblClk = true;
			this._parametersTree.ReadOnly = false;
			this._parametersTree.Scrollable = true;
			this._parametersTree.ShowLines = true;
			this._parametersTree.ShowPlusMinus = true;
			this._parametersTree.ShowRootLines = false;
			this._parametersTree.ToggleOnDblClk = false;
			this._parametersTree.SelectionChanged += new System.EventHandler(this._parametersTree_SelectionChanged);
			this._parametersTree.DoubleClick += new System.EventHandler(this._parametersTree_DoubleClick);
			this._parametersTree.AfterEditAccepted += new TreeTableViewEditEventHandler(this._parametersTree_AfterEditAccepted);
			this._parametersTree.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this._parametersTree_KeyPress);
			this._parametersTree.KeyUp += new System.Windows.Forms.KeyEventHandler(this._parametersTree_KeyUp);
			// 
			// _btEdit
			// 
			resources.ApplyResources(this._btEdit, "_btEdit");
			this._btEdit.Name = "_btEdit";
			this._btEdit.Click += new System.EventHandler(this._btEdit_Click);
			// 
			// ModbusSlaveInitPage
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this._btEdit);
			this.Controls.Add(this._btDelete);
			this.Controls.Add(this._btNew);
			this.Controls.Add(this._btMoveDown);
			this.Controls.Add(this._btMoveUp);
			this.Controls.Add(this._parametersTree);
			this.MinimumSize = new System.Drawing.Size(615, 0);
			this.Name = "ModbusSlaveInitPage";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
