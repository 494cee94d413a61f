/*
 * Edits the Modbus slave channels of one connector as rows in a tree table, where users add, edit,
 * delete and reorder them. Reload gets the connector from the hosting frame and builds the channel
 * data and preset factory. It then refreshes the channel limit, and ReloadChannels reads the
 * channel list, updates the buttons and rebuilds the tree through ModbusNodeModel. Each change
 * handler asks the frame for the connector with a true flag, passes the change to channelData and
 * then reloads from the device, so _channels and the tree are rebuilt rather than patched. Handler
 * errors are kept in _ex until the next committing Save rethrows them.
 */
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Controls.Collections;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.Core.Settings;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditorModbus.New;
using PELTELOR.ElreVia.DeviceIdentification;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Engine;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.OnlineUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	[AssociatedOnlineHelpTopicAttribute("core_modbus_configuration_editor.chm::/_mod_edt_slave_com_channel.htm")]
	[AssociatedOnlineHelpTopicAttribute("core.deviceeditormodbus.editor.chm::/modbus_configurationslave.htm")]
	public class ModbusSlaveChannelPage : UserControl, IEditorPage, IEditorPageAppearance3, IEditorPageAppearance2, IEditorPageAppearance
	{
		#region data members
		public static readonly uint _itemid = ModbusConstants.PARAM_ID_FIRST_ITEM_ID;
		#endregion

		#region Constructor
		public ModbusSlaveChannelPage()
		{
			InitializeComponent();
		}
		#endregion

		#region IEditor Members
		public string PageName
		{
			get
			{
				return strings.ModbusSlaveChannelPageName;
			}
		}
		public Icon Icon
		{
			get
			{
				return null;
			}
		}
		public Control Control
		{
			get
			{
				return this;
			}
		}
		string IEditorPageAppearance.PageIdentifier
		{
			get
			{
				return "ModbusSlaveChannelPage";
			}
		}
		public bool HasOnlineMode
		{
			get
			{
				return false;
			}
		}
		public IList<Control> OnlineModeExcludeList
		{
			get
			{
				// A new list is built on every call. The move up and move down buttons are not in
				// it.
				return new List<Control> 
				{ 
					_parametersTree, 
					_btNewChannel,
					_btDelete, 
					_btEdit 
				};
			}
		}
		public bool IsOnline
		{
			get
			{
				return _IsOnline;
			}
			set
			{
				// _IsOnline must be set before EnableButtons runs, because EnableButtons reads
				// IsOnline to decide whether to disable everything.
				_IsOnline = value;
				_parametersTree.ReadOnly = _IsOnline;
				EnableButtons();
			}
		}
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

		#region Methods
		private void ShowConfig()
		{
			// The try/finally makes sure EndUpdate runs even if adding a node throws, so the view
			// does not stay frozen.
			_parametersTree.BeginUpdate();
			try
			{
				// Clear the NodeCollection and add all nodes of the treetable.
				_model = new ModbusNodeModel(_parametersTree);
				// A fresh model replaces the old one on every call, so the previous rows and their
				// selection are gone. The move handlers therefore reselect rows by index after
				// reloading.
				_parametersTree.Model = _model;

				foreach (ModbusChannelItem channelItem in _channels)
				{
					_model.AddModbusRootNode(channelItem);
				}
			}
			finally
			{
				_parametersTree.EndUpdate();
			}
		}
	

		// called on tab selected.
		public void Reload()
		{
			// This call passes false, while every handler that changes channels fetches the
			// connector again with true.
			_conn = this.ConnectorEditorFrame.GetConnector(this.ConnectorId, false);
			// Create picks the channel data implementation for this connector. UpdateMaxChannels
			// only does anything when the result is a ChannelData.
			channelData = ChannelDataBase.Create(_conn);
			try
			{
				// if the modbus slave device does not implement the number of required channels
				// the devicewizard shows an error message
				this.UpdateMaxChannels();
			}
			catch(Exception ex)
			{
				APEnvironment.MessageService.Error( strings.ErrorLoadingParameters, ex.ToString() );
			}
			// The order matters: the preset factory is built from the function code flag read
			// here, and ReloadChannels needs both channelData and the factory.
			_bUseExtendedFunctionSet = _modbushelper.LoadSlaveFunctionCodes(_conn);
			_bLegacyConfig = ConfigController.CheckLegacyConfig(_conn);
			this.presetFactory = PresetFactory.Create(_conn, _bUseExtendedFunctionSet);
			this.ReloadChannels(_conn);		
		}

		// (re)load all channels from device configuration
		private void ReloadChannels( IConnector con)
		{			
			// update the channel list first
			_channels = this.channelData.LoadSlaveChannels( con);

			// This runs after _channels is replaced, because EnableButtons compares the new count
			// with MaxChannels.
			this.EnableButtons();

			// update the channels in the treetable
			this.ShowConfig();

			// change widths for better look
			this.AdjustColumnWidths();
		}

		// called when our project is opened
		internal void ProjectLazyLoadFinished(object sender, EventArgs e)
		{
			try
			{
				// at times we see the size exception reported to the user, here we make sure that it does not happen
				this.UpdateMaxChannels();
			}
			catch(Exception ex)
			{
				APEnvironment.MessageService.Error( strings.ErrorLoadingParameters, ex.ToString() );
			}
			this.EnableButtons();
		}

		// tries to find the required number of channel and stores it in the modbus channel model
		// with this knowledge we can prevent the user from including too many channels in the TreeTable
		private void UpdateMaxChannels()
		{
			// Other IChannelData implementations keep whatever MaxChannels they already hold.
			if (this.channelData is ChannelData)
			{
				LibCheck libCheck    = APEnvironment.ConfigController.LibCheck;
				IDeviceObject devObj = this._conn.GetDeviceObject();
				IConnector master    = libCheck.GetModbusMasterConnector(this._conn);
				int projectHandle    = devObj.MetaObject.ProjectHandle;
				Guid devGuid         = devObj.MetaObject.ObjectGuid;
				// The lookup walks from device to PLC to application. An empty application GUID
				// skips the library search.
				Guid plcGuid         = LibCheck.GetPLCGuid(projectHandle, devGuid);
				Guid appGuid         = LibCheck.GetAppGuid(projectHandle, plcGuid);

				// check if the library manager and the application exist, we might return earlier
				// if the plc has not been added to a library manager yet and fall back to the hard maximum
				if (appGuid != Guid.Empty && APEnvironment.ObjectMgr.ExistsObject(projectHandle, appGuid))
				{
					// Every required library that reports a maximum overwrites MaxChannels, so the
					// last one wins. For example, if libraries report 8 and then 16, the limit
					// becomes 16.
					foreach (KeyValuePair<ILibManItem4, int> resolvedLib in libCheck.GetRequiredLibs(projectHandle, appGuid, master as IConnector2))
					{
						ILibManItem4 libManItem = resolvedLib.Key;
						uint maxChannels;
						if (libCheck.TryGetMaxChannels(libManItem, out maxChannels))
						{
							this.channelData.MaxChannels = maxChannels;
						}
					}
				}
			}
		}

		public void Save(bool bCommit)
		{
			// Errors are rethrown only on a committing save. _ex is cleared before the throw, so
			// the same error is not raised twice. A non-commit save leaves it stored.
			if (bCommit && this._ex != null)
			{
				// throw any accumulated errors on Ctrl+S or double-click or 'Update and Download'
				Exception ex = this._ex;
				this._ex = null;
				throw ex;
			}
		}
		/// <summary>
		/// The column widths of the channels tree should be adjusted to their longest entry.
		/// </summary>
		private void AdjustColumnWidths()
		{
			// Each column is sized in turn, using the tree's AdjustColumnWidth with true for every
			// index.
			for (int i = 0; i < _parametersTree.Columns.Count; i++)
			{
				_parametersTree.AdjustColumnWidth(i, true );
			}
		}

		private int GetNodeCount()
		{
			return _parametersTree.Nodes.Count;
		}
		private void ClearTree()
		{
			for (int i = 0; i < _model.Sentinel.ChildCount; i++)
			{
				ModbusNode node = (ModbusNode)_model.Sentinel.GetChild(i);
				_channels.Remove(node.ItemData);
				_model.RemoveNode(node);
			}
		}
		private OnlineState OnlineState
		{
			get
			{
				// If the frame has no online mode, the default OnlineState is returned.
				IHasOnlineMode onlineModeContainer = this.ConnectorEditorFrame as IHasOnlineMode;
				if (onlineModeContainer == null)
				{
					return default(OnlineState);
				}
				else
				{
					return onlineModeContainer.OnlineState;
				}
			}
		}
		internal void OnOnlineStateChanged(object sender, EventArgs e)
		{
			this.EnableButtons();
		}
		private void EnableButtons()
		{
			if (this.IsOnline)
			{
				_btNewChannel.Enabled = false;
				_btDelete.Enabled = false;
				_btEdit.Enabled = false;
				return;
			}
			// New stays enabled only while the count is below the limit. For example, with 4
			// channels and a maximum of 4, it is disabled. Delete and Edit are only switched on
			// here, never off.
			_btNewChannel.Enabled = this._channels.Count < this.channelData.MaxChannels;
			if (this._parametersTree.SelectedNodes.Count > 0)
			{
				_btDelete.Enabled = true;
				_btEdit.Enabled = true;
			}
		}
		private void _btNewChannel_Click(object sender, EventArgs e)
		{
			// if the plc lib is lazy loaded we can only tell the maximum at this time, so we check it again
			try
			{
				// if the modbus slave device does not implement the number of required channels
				// the devicewizard shows an error message
				this.UpdateMaxChannels();
			}
			catch(Exception ex)
			{
				// The error is shown, but the method carries on with whatever MaxChannels already
				// held.
				APEnvironment.MessageService.Error( strings.ErrorLoadingParameters, ex.ToString() );
			}

			// enough channels defined?
			if (this._channels.Count >= this.channelData.MaxChannels) //lint !e413
			{
				// The button is disabled here too, so the user cannot keep retrying while the
				// limit is reached.
				APEnvironment.Engine.Frame.MessageService.Information(strings.ErrorMaxChannelsReached);
				
				this._btNewChannel.Enabled = false;
				return;
			}
			ModbusChannelItem item = new ModbusChannelItem();
			Forms.ModbusChannelModel model = this.InitModbusChannelModel(item, this._bUseExtendedFunctionSet, this._bLegacyConfig);
			// new channel, so start from scratch
			model.EditStyle = EditStyle.NEW;
			// new channel - propose a possible name
			int id = this._channels.Count;			
			string possibleName = "Channel " + id++;
			while (model.ExistingChannelNames.Contains(possibleName))
			{
				// failsafe - in case channel name already exists
				possibleName = "Channel " + id++;
			}
			model.ChannelName = possibleName;
			ModbusChannelForm2 myModbusChannelForm = new ModbusChannelForm2(model);
			// If the dialog is cancelled, nothing is written to the device.
			if (myModbusChannelForm.ShowDialog(this) != DialogResult.OK) 
			{
				return;
			}
			try
			{				
				// An invalid model ends the method without any message, even after OK.
				if (!model.IsValid) 
				{
					return;
				}
				model.GetData(item);
				// The parameter ID is worked out against the current channel list. The assert only
				// fires in debug builds.
				item.uiParamID = this.channelData.GetNextAvailableParamID(this._channels);
				System.Diagnostics.Debug.Assert(item.uiParamID != 0, "Failed to get a new Parameter ID while adding a new Channel");

				// Writes go through the connector fetched with true, looked up by the ID of the
				// connector that was loaded.
				IConnector con = this.ConnectorEditorFrame.GetConnector(this._conn.ConnectorId, true);
				this.channelData.CreateSlaveChannel(con, item, this.presetFactory);

				this.ReloadChannels(con);	
			}
			catch(Exception ex)
			{
				// The exception is kept so the next committing Save can rethrow it. The user only
				// gets an information message now.
				this._ex = ex;
				APEnvironment.MessageService.Information(strings.ErrorInvalidParameter, "InvalidParameter");
			}
		}
		private void _btDelete_Click(object sender, EventArgs e)
		{
			try
			{
				ModbusNode[] selectedNodes = GetSelectedNodes();
					
				// GetSelectedNodes returns null, not an empty array, when nothing is selected.
				if (selectedNodes == null)
				{
					return;
				}

				// The prompt defaults to Yes. Any other answer cancels the whole delete.
				if (APEnvironment.MessageService.Prompt(strings.DeleteChannel, PromptChoice.YesNo, PromptResult.Yes,"PromptDeleteChannel") != PromptResult.Yes)
				{
					return;
				}

				// The selected nodes were captured before the loop, so each iteration still holds
				// its channel item after the tree is rebuilt. Each channel is removed and the tree
				// reloaded one at a time, from the last selected node to the first.
				for (int i = selectedNodes.Length -1; i >=0; i--)
				{
					ModbusNode selectedNode = selectedNodes[i];
					IConnector con = this.ConnectorEditorFrame.GetConnector(this._conn.ConnectorId, true);
					this.channelData.RemoveSingleChannel(con, selectedNode.ItemData);
						
					this.ReloadChannels(con);
				}
			}
			catch(Exception ex)
			{
				this._ex = ex;
				APEnvironment.MessageService.Error(ex.Message, "Exception");
			}
		}

		private void _btEdit_Click(object sender, EventArgs e)
		{
			try
			{
				// this could have more than one selected nodes
				ModbusNode[] selectedNodes = GetSelectedNodes();
								
				if (selectedNodes == null)
				{
					return;
				}

				// Only the first selected channel is edited, even when several are selected.
				ModbusNode selectedNode = selectedNodes[0];
					
				this.EditModbusNode(selectedNode);
			}
			catch(Exception ex)
			{
				this._ex = ex;
				APEnvironment.MessageService.Error(ex.Message, "Exception");
			}
		}
		private void _btMoveUp_Click(object sender, EventArgs e)
		{
			try
			{
				// this could have more than one selected nodes
				ModbusNode[] selectedNodes = GetSelectedNodes();
				
				if (selectedNodes == null)
				{
					return;
				}
				
				IConnector con = this.ConnectorEditorFrame.GetConnector(this._conn.ConnectorId, true);
				List<int> selectList = new List<int>();
				for (int i=0; i<selectedNodes.Length;i++)
				{
					ModbusNode selectedNode = selectedNodes[i];
					// The index is the row's position in the view, taken before any move in this
					// pass.
					int idx = _parametersTree.GetViewNode(selectedNode).Index;
					// A row above the top one does not exist, so the top row keeps its place and
					// is simply selected again.
					if (idx>0)
					{
						ModbusChannelItem item1 = selectedNode.ItemData;
						ModbusNode node = _parametersTree.GetModelNode(_parametersTree.Nodes[idx-1]) as ModbusNode;
						if (node == null)
						{
							// If no channel node is found, the method returns without reloading or
							// selecting.
							return;
						}
						ModbusChannelItem item2 = node.ItemData;
					
						this.channelData.MoveChannel(item1, item2, con, this.presetFactory);
				
						// The index of the row above is remembered, so the moved channel is
						// selected there after the reload. For example, moving row 2 selects row
						// 1.
						selectList.Add(_parametersTree.Nodes[idx-1].Index);
					}
					else
					{
						selectList.Add(idx);
					}
				}
				// The selection is restored by index after the reload, because the rebuilt model
				// has new node objects.
				this.ReloadChannels(con);
				foreach (int idx in selectList)
				{
					if (idx>=0 && idx < _parametersTree.Nodes.Count) _parametersTree.Nodes[idx].Selected = true;
                }
			}
			catch(Exception ex)
			{
				this._ex = ex;
				APEnvironment.MessageService.Error(ex.Message, "Exception");
			}
		}
		private void _btMoveDown_Click(object sender, EventArgs e)
		{
			try
			{
				// this could have more than one selected nodes
				ModbusNode[] selectedNodes = GetSelectedNodes();
			
				if (selectedNodes == null)
				{
					return;
				}

				IConnector con = this.ConnectorEditorFrame.GetConnector(this._conn.ConnectorId, true);
				List<int> selectList = new List<int>();
				// The loop runs from the last selected node to the first.
				for (int i=selectedNodes.Length - 1; i >= 0; i--)
				{
					ModbusNode selectedNode = selectedNodes[i];
					int idx = _parametersTree.GetViewNode(selectedNode).Index;
					// The limit is the number of root rows. For example, with 5 rows, row 4 is the
					// last one and stays where it is.
					if (idx+1 < _model.Sentinel.ChildCount)
					{
						ModbusChannelItem item1 = selectedNode.ItemData;
						ModbusNode node = _parametersTree.GetModelNode(_parametersTree.Nodes[idx+1]) as ModbusNode;
						if (node == null)
						{
							return;
						}
						ModbusChannelItem item2 = node.ItemData;
					
                        this.channelData.MoveChannel(item1, item2, con, this.presetFactory);
						selectList.Add(idx+1);
					}
					else
					{
						selectList.Add(idx);
					}
				}

				this.ReloadChannels(con);
				foreach (int idx in selectList)
				{
					// The range check skips indexes that no longer exist after the reload.
					if (idx>=0 && idx < _parametersTree.Nodes.Count) _parametersTree.Nodes[idx].Selected = true;
				}
			}
			catch(Exception ex)
			{
				this._ex = ex;
				APEnvironment.MessageService.Error(ex.Message, "Exception");
			}
		}

		/// <summary>
		/// This does not catch its own exceptions. When called from _btEdit_Click, that handler's
		/// catch stores them.
		/// </summary>
		private void EditModbusNode(ModbusNode node)
		{
			ModbusChannelItem item = node.ItemData;
			Forms.ModbusChannelModel model = this.InitModbusChannelModel(item, this._bUseExtendedFunctionSet, this._bLegacyConfig);
			// Editing uses COMPATIBLE, while new channels use NEW.
			model.EditStyle = EditStyle.COMPATIBLE;
			ModbusChannelForm2 myModbusChannelForm = new ModbusChannelForm2(model);
			if (myModbusChannelForm.ShowDialog(this) == DialogResult.OK)
			{
				if (model.IsValid) 
				{
					model.GetData(item);

					IConnector con = this.ConnectorEditorFrame.GetConnector(this._conn.ConnectorId, true);
					this.channelData.UpdateSlaveChannel(con, item, this.presetFactory);

					this.ReloadChannels(con);
				}
			}
		}

		private Forms.ModbusChannelModel InitModbusChannelModel(ModbusChannelItem item, bool useExtendedFunctionSet, bool legacyConfig)
		{
			var model = new Forms.ModbusChannelModel();
			// The model is filled in this order: preset factory, then supported function codes,
			// then the item's data.
			model.InitPresetFactory(this.presetFactory);
			model.UpdateSupportedFunctionCodes(useExtendedFunctionSet, legacyConfig);
			model.InitData(item);
			model.ExistingChannelNames = this.GetChannelNameList();
			// The item's own name is removed, so an edited channel can keep its current name
			// without counting as a duplicate.
			model.ExistingChannelNames.Remove(item.stName); 
			return model;
		}

		private void OnTreeTableViewSelectionChanged(object sender, EventArgs e)
		{
			ModbusNode selectedNode = GetSelectedNode();

			// Unlike EnableButtons, this handler also turns Delete and Edit off when nothing is
			// selected. While offline, it only ever turns New on.
			if (this.IsOnline)
			{
				_btNewChannel.Enabled = false;
				_btDelete.Enabled = false;
				_btEdit.Enabled = false;
			}
			else
			{
				//Enable delete and edit when at least one item is selected
				if (selectedNode != null)
				{
					_btDelete.Enabled = true;
					_btEdit.Enabled = true;

					if (_channels.Count < this.channelData.MaxChannels)
					{
						_btNewChannel.Enabled = true;
					}
				}
				else
				{
					//no node selected - this could be from an error
					if (_channels.Count < this.channelData.MaxChannels)
					{
						_btNewChannel.Enabled = true;
					}
					_btDelete.Enabled = false;
					_btEdit.Enabled = false;
				}
			}
		}

		private void _parametersTree_DoubleClick(object sender, EventArgs e)
		{
			ModbusNode selectedNode = GetSelectedNode();
			// Double-click opens the editor only offline and only when a row is selected.
			if ((selectedNode != null) && (!this.IsOnline))
			{
				_btEdit_Click(sender, e);
			}
		}

		private void _parametersTree_KeyUp(object sender, KeyEventArgs e)
		{
			// The Delete key reuses the Delete button's path, including its prompt.
			if (e.KeyCode == Keys.Delete && !this.IsOnline)
			{
				_btDelete_Click(sender, new EventArgs());
			}
		}

		private void _parametersTree_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r' && !this.IsOnline)
			{
				_btEdit_Click(sender, new EventArgs());
				// Enter is marked handled so the tree does not process it as well.
				e.Handled = true;
			}
		}

		private ModbusNode GetSelectedNode()
		{
			if (_parametersTree.SelectedNodes.Count == 0)
			{
				return null;
			}
			
			TreeTableViewNode viewNode = _parametersTree.SelectedNodes[0];
			
			// The first selected row is returned, or null when it is not a ModbusNode.
			return _parametersTree.GetModelNode(viewNode) as ModbusNode;
		}

		private ModbusNode[] GetSelectedNodes()
		{
			if (_parametersTree.SelectedNodes.Count == 0)
			{
				return null;
			}
			
			ModbusNode[] nodes = new ModbusNode[_parametersTree.SelectedNodes.Count];
				
			for (int i = 0; i < _parametersTree.SelectedNodes.Count; i++)
			{
				// This is a hard cast, so a selected row that is not a ModbusNode throws here.
				nodes[i] = (ModbusNode)_parametersTree.GetModelNode(_parametersTree.SelectedNodes[i]);
			}
			
			return nodes;
		}

		private List<string> GetChannelNameList()
		{
			// The names come from the current _channels list, which was built by the last reload.
			List<string> list = new List<string>();
			foreach ( var item in this._channels)
			{
				list.Add(item.stName);
			}
			return list;
		}

		#endregion

		#region Implementation
		/// <summary>
		/// This is set by Reload. Handlers use its ConnectorId to fetch the connector again with
		/// true.
		/// </summary>
		private IConnector _conn;
		private bool _IsOnline;
		private IConnectorEditorFrame _ParentFrame;
		private int _ConnectorId;
		private ModbusNodeModel _model;
		private ModbusHelper _modbushelper = new ModbusHelper(true);
		private List<ModbusChannelItem> _channels = new List<ModbusChannelItem>();
		private bool _bUseExtendedFunctionSet;
		/// <summary>
		/// This stays true until Reload reads the real value from the connector.
		/// </summary>
		private bool _bLegacyConfig = true;

		private PresetFactory presetFactory;

		private IChannelData channelData;

		#region ReThrow
		// remember errors to throw in Save
		private Exception _ex;
		#endregion

		#endregion

		#region Windows Form Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only a disposing call releases the designer components, and the base class is
			// disposed either way.
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private IContainer components;
		private Button _btEdit;
		private Button _btDelete;
		private Button _btNewChannel;
		private Button _btMoveUp;
		private Button _btMoveDown;
		private TreeTableView _parametersTree;

		/// <summary>
		/// Designer setup. MultiSelect is on, so the delete and move handlers can receive several
		/// selected rows.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(ModbusSlaveChannelPage));
			this._btEdit = new Button();
			this._btDelete = new Button();
			this._btNewChannel = new Button();
			this._parametersTree = new PELTELOR.ElreVia.Controls.Controls.TreeTableView();
			this._btMoveUp = new Button();
			this._btMoveDown = new Button();
			this.SuspendLayout();
            // 
            // _btEdit
            // 
            resources.ApplyResources(_btEdit, "_btEdit");
            this._btEdit.Name = "_btEdit";
            this._btEdit.Click += new EventHandler(_btEdit_Click);
            // 
            // _btDelete
            // 
            resources.ApplyResources(_btDelete, "_btDelete");
            this._btDelete.Name = "_btDelete";
            this._btDelete.Click += new EventHandler(_btDelete_Click);
            // 
            // _btNewChannel
            // 
            resources.ApplyResources(_btNewChannel, "_btNewChannel");
            this._btNewChannel.Name = "_btNewChannel";
            this._btNewChannel.Click += new EventHandler(_btNewChannel_Click);
            // 
            // _parametersTree
            // 
            this._parametersTree.AllowColumnReorder = false;
            resources.ApplyResources(_parametersTree, "_parametersTree");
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
            this._parametersTree.SelectionChanged += new System.EventHandler(this.OnTreeTableViewSelectionChanged);
            this._parametersTree.DoubleClick += new System.EventHandler(this._parametersTree_DoubleClick);
            this._parametersTree.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this._parametersTree_KeyPress);
            this._parametersTree.KeyUp += new System.Windows.Forms.KeyEventHandler(this._parametersTree_KeyUp);
            // 
            // _btMoveUp
            // 
            resources.ApplyResources(_btMoveUp, "_btMoveUp");
            this._btMoveUp.Name = "_btMoveUp";
            this._btMoveUp.Click += new EventHandler(this._btMoveUp_Click);
            // 
            // _btMoveDown
            // 
            resources.ApplyResources(_btMoveDown, "_btMoveDown");
            this._btMoveDown.Name = "_btMoveDown";
            this._btMoveDown.Click += new EventHandler(this._btMoveDown_Click);
            // 
            // ModbusSlaveChannelPage
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this._btMoveDown);
            this.Controls.Add(this._btMoveUp);
            this.Controls.Add(this._parametersTree);
            this.Controls.Add(this._btEdit);
            this.Controls.Add(this._btDelete);
            this.Controls.Add(this._btNewChannel);
            this.Name = "ModbusSlaveChannelPage";
            this.ResumeLayout(false);

		}
		#endregion
	}

	#region "helper class(es)"

	// TreeTable Model for the Modbus channel configuration
	internal class ModbusNodeModel : AbstractTreeTableModel
	{
		// constructor
		public ModbusNodeModel(TreeTableView view)
		{
			// Ten columns are added. The length title appears twice, once after the read offset
			// and once after the write offset. Only the comment column passes true as its last
			// argument.
			_view = view;
            this.UnderlyingModel.AddColumn(strings.TreetableColumnIndex, HorizontalAlignment.Right, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnName, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnAccessType, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnTrigger, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnReadOffset, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnLength, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnErrorHandling, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnWriteOffset, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnLength, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
			this.UnderlyingModel.AddColumn(strings.TreetableColumnComment, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, true);
		}

		public ModbusNode AddModbusRootNode(ModbusChannelItem item)
		{
			// Channels are added as root nodes with no parent.
			ModbusNode node = new ModbusNode(item, this, null);
			this.UnderlyingModel.AddRootNode(node);
			return node;
		}
		public void AddModbusChild(ModbusChannelItem item, ModbusNode parent)
		{		
			try
			{
				// The insertion is reported at the index the parent gives for the new node,
				// between BeginUpdate and EndUpdate on the view.
				this._view.BeginUpdate();
				ModbusNode node = new ModbusNode(item, this, parent);
				this.RaiseInserted(new TreeTableModelEventArgs((ITreeTableNode)parent, parent.GetIndex(node), node));
			}
			finally
			{
				this._view.EndUpdate();
			}
		}

		public void RaiseChanged(ModbusNode node)
		{
			if(node == null) 
			{
				throw new ArgumentNullException("node");
			}
			
			// The index is counted among the parent's children, or among the root nodes through
			// the sentinel when there is no parent.
			int index = node.Parent != null ? node.Parent.GetIndex(node) : this.UnderlyingModel.Sentinel.GetIndex(node);
			base.RaiseChanged(new TreeTableModelEventArgs(node, index, node));
		}
		public void RemoveNode(ModbusNode node)
		{
			if(node == null) 
			{
				throw new ArgumentNullException("node");
			}
			int index = node.Parent != null ? node.Parent.GetIndex(node) : this.UnderlyingModel.Sentinel.GetIndex(node);
			// A child is detached from its parent and then reported removed. A root is removed by
			// index from the underlying model.
			if (node.Parent != null)
			{
				ModbusNode parent = (ModbusNode)node.Parent;
				parent.RemoveChild(node);
				this.RaiseRemoved(new TreeTableModelEventArgs(parent, index, node));
			}
			else
			{
				this.UnderlyingModel.RemoveRootNode(index);
			}
		}
		public void Invalidate()
		{
			// With no root nodes, nothing is raised. Otherwise a structure change is raised for
			// the first root, with a null parent.
			if (this.UnderlyingModel.Sentinel.ChildCount > 0)
			{
				ITreeTableNode sibling = this.UnderlyingModel.Sentinel.GetChild(0);
				int index = sibling.Parent != null ? sibling.Parent.GetIndex(sibling) : this.UnderlyingModel.Sentinel.GetIndex(sibling);
				this.RaiseStructureChanged(new TreeTableModelEventArgs(null, index, sibling));
			}
		}
		public TreeTableView View
		{
			get
			{
				return _view;
			}
		}
		private readonly TreeTableView _view;
	}
	#endregion
}
