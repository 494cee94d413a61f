/*
 * Shows a list of Modbus initialization items as a flat six-column tree table.
 * ModbusInitConfigModel defines the columns and adds, inserts, removes and refreshes root nodes.
 * Each ModbusInitNode wraps one ModbusInitItem, has no children or parent, formats the item's
 * fields per column, and writes back only the default value and comment before asking its model to
 * raise a change event. MyLabelTreeTableViewRenderer draws a row's text lighter when the node or
 * its item is flagged read-only.
 */
using System;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
   class MyLabelTreeTableViewRenderer : LabelTreeTableViewRenderer
   {
      public MyLabelTreeTableViewRenderer(bool bPathEllipses)
         : base(bPathEllipses)
      {
      }


      /// <summary>
      /// Returns a new lightened brush when the row's model node is a ModbusInitNode and either its
      /// ReadOnly flag or its item's bReadOnly flag is set; every other row, including nodes of
      /// other types, gets the base brush.
      /// </summary>
      protected override System.Drawing.Brush GetForeColorBrush(TreeTableViewNode node, int nColumnIndex)
      {
         ModbusInitNode modbusNode = node.View.GetModelNode(node) as ModbusInitNode;
         if (modbusNode != null)
         {
            if (modbusNode.ReadOnly || modbusNode.ItemData.bReadOnly)
            {
               return new System.Drawing.SolidBrush(ControlPaint.LightLight(node.View.ForeColor));
            }
         }

         return base.GetForeColorBrush(node, nColumnIndex);
      }


      /// <summary>
      /// One shared instance, created with bPathEllipses false, used by every column of
      /// ModbusInitConfigModel.
      /// </summary>
      private static ITreeTableViewRenderer s_normalString = new MyLabelTreeTableViewRenderer(false);

      public static ITreeTableViewRenderer NormalString
      {
         get { return s_normalString; }
      }
   }

   class ModbusInitConfigModel : AbstractTreeTableModel
   {
      private readonly TreeTableView _view;


      public ModbusInitConfigModel(TreeTableView view)
      {
         this._view = view;

         // Column order must match the COLUMN_ constants in ModbusInitNode, because GetValue and
         // SetValue address cells by these positions. Only the default value and comment columns
         // pass true as the last argument, the same two columns SetValue accepts.
         UnderlyingModel.AddColumn(strings.TreetableColumnLine, HorizontalAlignment.Left, MyLabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
         UnderlyingModel.AddColumn(strings.TreetableColumnAccessType, HorizontalAlignment.Left, MyLabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
         UnderlyingModel.AddColumn(strings.TreetableColumnWriteOffset, HorizontalAlignment.Left, MyLabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
         UnderlyingModel.AddColumn(strings.TreetableColumnDefaultValue, HorizontalAlignment.Left, MyLabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, true);
         UnderlyingModel.AddColumn(strings.TreetableColumnLength, HorizontalAlignment.Left, MyLabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
         UnderlyingModel.AddColumn(strings.TreetableColumnComment, HorizontalAlignment.Left, MyLabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, true);
      }


      /// <summary>
      /// ModbusInitNode.Parent is always null, so the index comes from the sentinel that holds the
      /// root nodes.
      /// </summary>
      public void RaiseChanged(ModbusInitNode node)
      {
         if (node == null) { throw new ArgumentNullException("node"); }

         int iIndex = node.Parent != null ? node.Parent.GetIndex(node) : UnderlyingModel.Sentinel.GetIndex(node);
         RaiseChanged(new TreeTableModelEventArgs(node, iIndex, node));
      }

      /// <summary>
      /// For a ModbusInitNode the parent is null, so the else branch runs and the row is removed
      /// through RemoveRootNode at its sentinel index.
      /// </summary>
      public void RemoveNode(ModbusInitNode node)
      {
         if (node == null) { throw new ArgumentNullException("node"); }

         int iIndex = node.Parent != null ? node.Parent.GetIndex(node) : UnderlyingModel.Sentinel.GetIndex(node);
         if (node.Parent != null)
         {
            ModbusInitNode parent = (ModbusInitNode)node.Parent;
            parent.RemoveChild(node);
            RaiseRemoved(new TreeTableModelEventArgs(parent, iIndex, node));
         }
         else
         {
            UnderlyingModel.RemoveRootNode(iIndex);
         }
      }

      /// <summary>
      /// Reports a structure change on the first root node; ChangeLineNumbers calls this after
      /// rewriting line numbers. With no rows nothing is raised.
      /// </summary>
      public void Invalidate()
      {
         if (UnderlyingModel.Sentinel.ChildCount > 0)
         {
            ITreeTableNode node = UnderlyingModel.Sentinel.GetChild(0);
            int iIndex = node.Parent != null ? node.Parent.GetIndex(node) : UnderlyingModel.Sentinel.GetIndex(node);
            RaiseStructureChanged(new TreeTableModelEventArgs(null, iIndex, node));
         }
      }

      /// <summary>
      /// BeginUpdate and EndUpdate are paired in try/finally so the view leaves update mode even if
      /// adding throws.
      /// </summary>
      public ModbusInitNode AddModbusNode(ModbusInitItem item)
      {
         ModbusInitNode node = null;
         try
         {
            _view.BeginUpdate();
            node = new ModbusInitNode(item, this);
            UnderlyingModel.AddRootNode(node);
         }
         finally
         {
            _view.EndUpdate();
         }
         return node;
      }

      /// <summary>
      /// iIndex is a zero-based position among the root nodes.
      /// </summary>
      public void InsertModbusNode(int iIndex, ModbusInitItem item)
      {
         try
         {
            _view.BeginUpdate();
            ModbusInitNode node = new ModbusInitNode(item, this);
            UnderlyingModel.InsertRootNode(iIndex, node);
         }
         finally
         {
            _view.EndUpdate();
         }
      }

      public TreeTableView View
      {
         get { return _view; }
      }
   }

   class ModbusInitNode : ITreeTableNode
   {
      private readonly ModbusInitItem _item;
      private readonly ModbusInitConfigModel _model;

      /// <summary>
      /// Cell positions in the order the model's constructor adds columns; the third column returns
      /// stName.
      /// </summary>
      private const int COLUMN_LINE = 0;
      private const int COLUMN_ACCESS = 1;
      private const int COLUMN_NAME = 2;
      private const int COLUMN_VALUE = 3;
      private const int COLUMN_LENGTH = 4;
      private const int COLUMN_COMMENT = 5;

      public ModbusInitNode(ModbusInitItem item, ModbusInitConfigModel model)
      {
         this._item = item;
         this._model = model;
      }
      #region ITreeTableNode Members

      public ModbusInitItem ItemData
      {
         get
         {
            return _item;
         }
      }

      /// <summary>
      /// Node-level flag, separate from the item's bReadOnly; the renderer lightens a row when
      /// either is set, and the page's GetSelectedNode refuses a node with this flag.
      /// </summary>
      private bool _bReadOnly = false;

      public bool ReadOnly
      {
         get
         {
            return _bReadOnly;
         }

         set
         {
            _bReadOnly = value;
         }
      }

      /// <summary>
      /// The line is returned as text and the function code as its display string; the other fields
      /// are returned as stored. Any index outside 0 to 5 throws.
      /// </summary>
      public object GetValue(int nColumnIndex)
      {
         ILanguageModelManager lmMgr = (ILanguageModelManager)APEnvironment.LanguageModelMgr;
         IIecLanguageConverter converter = lmMgr.GetConverterToIEC(true, true,DisplayMode.DisplayText);
         switch (nColumnIndex)
         {
            case COLUMN_LINE:
               return _item.uiLine.ToString();
            case COLUMN_ACCESS:
               return ModbusHelper.ConvertFunctionCodeToString(_item.usFunctionCode);
            case COLUMN_NAME:
               return _item.stName;
            case COLUMN_VALUE:
               return _item.usDefaultValue;
            case COLUMN_LENGTH:
               return _item.usLength;
            case COLUMN_COMMENT:
               return _item.stComment;
            default:
               throw new ArgumentOutOfRangeException("nColumnIndex");
         }
      }

      public bool HasChildren
      {
         get { return false; }
      }

      public int ChildCount
      {
         get { return 0; }
      }

      public virtual void RemoveChild(ModbusInitNode node)
      {
      }

      /// <summary>
      /// Any column other than default value or comment throws InvalidOperationException. The
      /// default value is parsed with Convert.ToUInt16, so "42" stores 42 while "70000" throws
      /// OverflowException, leaving the item unchanged.
      /// </summary>
      public void SetValue(int nColumnIndex, object value)
      {
         bool bChanged = false;

         if (COLUMN_VALUE == nColumnIndex)
         {
            _item.usDefaultValue = Convert.ToUInt16(value.ToString());
            bChanged = true;
         }
         if (COLUMN_COMMENT == nColumnIndex)
         {
            _item.stComment = value.ToString();
            bChanged = true;
         }
         if (bChanged)
         {
            _model.RaiseChanged(this);
         }
         else
         {
            throw new InvalidOperationException("This cell is read-only.");
         }
      }

      public int GetIndex(ITreeTableNode node)
      {
         return -1;
      }

      public void SwapChildren(int nIndex1, int nIndex2)
      {
      }

      public ITreeTableNode GetChild(int nIndex)
      {
         throw new ArgumentOutOfRangeException("nIndex");
      }

      public bool IsEditable(int nColumnIndex)
      {
         return false;
      }

      /// <summary>
      /// Always null, so the model treats every node as a root when computing its index or removing
      /// it.
      /// </summary>
      public ITreeTableNode Parent
      {
         get { return null; }
      }

      #endregion
   }


}
