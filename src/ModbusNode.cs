/*
 * Wraps one Modbus channel item as a node of a tree table and formats each of its columns for
 * display. Each node adds itself to its parent's child list when it is built, and the table walks
 * nodes through ChildCount, GetChild and GetIndex. Top-level nodes have no parent here, so their
 * row number comes from the model's Sentinel. Editing is switched off: every column reports not
 * editable, and SetValue and SwapChildren do nothing.
 */
using System;
using System.Collections;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.DeviceEditor;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    internal class ModbusNode : ITreeTableNode
    {
        #region Node Members
        readonly ModbusChannelItem _item;
        public ModbusChannelItem ItemData
        {
            get { return _item; }
        }
        /// <summary>
        /// Holds only ModbusNode instances; GetChild casts each entry back to ITreeTableNode.
        /// </summary>
        private readonly ArrayList _children = new ArrayList();
        #endregion

        private readonly ModbusNodeModel _model;
        private readonly ModbusNode _parent;

        public ModbusNode(ModbusChannelItem item, ModbusNodeModel model, ModbusNode parent)
        {
            // A node built with a null parent is not added to any list here, which is why GetValue
            // falls back to the Sentinel for its index.
            if (null != parent)
                parent._children.Add(this);

            _item = item;
            _model = model;
            _parent = parent;
        }

        public virtual void RemoveChild(ModbusNode node)
        {
            // Removing a node that is not in the list leaves the list unchanged.
            _children.Remove(node);
        }

        public bool HasChildren
        {
            get { return ChildCount > 0; }
        }
        #region ITreeTableNode Members

        public int ChildCount
        {
            get { return _children.Count; }
        }
        public ITreeTableNode GetChild(int nIndex)
        {
            // An index outside 0 to ChildCount - 1 makes the ArrayList throw
            // ArgumentOutOfRangeException.
            return (ITreeTableNode)_children[nIndex];
        }
        public int GetIndex(ITreeTableNode node)
        {
            // Returns -1 when the node is not a direct child.
            return _children.IndexOf(node);
        }

        /// <summary>
        /// Column positions used by GetValue's switch, in the order they are declared.
        /// </summary>
        const int COLUMN_INDEX = 0;
        const int COLUMN_NAME = 1;
        const int COLUMN_ACCESSTYPE = 2;
        const int COLUMN_TRIGGER = 3;
        const int COLUMN_READ_ADDRESS = 4;
        const int COLUMN_READ_LENGTH = 5;
        const int COLUMN_ERROR_HANDLING = 6;
        const int COLUMN_WRITE_ADDRESS = 7;
        const int COLUMN_WRITE_LENGTH = 8;
        const int COLUMN_COMMENT = 9;

        public object GetValue(int nColumnIndex)
        {
            // The converter is fetched on every call; only the two address columns use it.
            Core.LanguageModel.IConverterToIEC converter = APEnvironment.LanguageModelMgr
                .GetConverterToIEC(true, true, Core.LanguageModel.DisplayMode.Editor);
            string intString = null;

            switch (nColumnIndex)
            {
                #region columns
                case COLUMN_INDEX:
                    // The zero-based position among siblings; for example, a third child shows 2.
                    return (null != this.Parent)
                        ? this.Parent.GetIndex(this)
                        : _model.Sentinel.GetIndex(this);
                case COLUMN_NAME:
                    if (_item.stName == null)
                        return string.Empty;
                    return _item.stName;
                case COLUMN_ACCESSTYPE:
                    intString = ModbusHelper.ConvertFunctionCodeToString(_item.usFunctionCode);
                    if (intString == null)
                        return string.Empty;
                    else
                        return intString;

                case COLUMN_TRIGGER:
                    switch (_item.triggerType)
                    {
                        case TriggerType.APPLICATION:
                            return strings.TriggerTypeApplication;
                        case TriggerType.CYCLIC:
                            // Appends the cycle time; for example, a uiCycleTime of 50 yields the
                            // cyclic text followed by ", t#50ms".
                            return strings.TriggerTypeCyclic + string.Format(", t#{0}ms", _item.uiCycleTime);
                        case TriggerType.RISING_EDGE:
                            return strings.TriggerTypeRisingEdge;
                        default:
                            return string.Empty;
                    }

                case COLUMN_READ_ADDRESS:
                    // The three read columns stay blank unless the item has read access.
                    if (_item.IsReadAccess == false)
                        return string.Empty;

                    intString = converter.GetInteger(_item.usReadOffset,
                        Core.LanguageModel.TypeClass.UINT);
                    if (intString == null)
                        return string.Empty;
                    else
                        return intString;

                case COLUMN_READ_LENGTH:
                    if (_item.IsReadAccess == false)
                        return string.Empty;

                    // Returns the number itself, not a string, so column values differ in type.
                    return _item.usReadLength;

                case COLUMN_ERROR_HANDLING:
                    if (_item.IsReadAccess == false)
                        return string.Empty;

                    if (_item.bKeepLastValue)
                        return strings.KeepLastValue;
                    else
                        return strings.SetToZero;

                case COLUMN_WRITE_ADDRESS:
                    if (_item.IsWriteAccess == false)
                        return string.Empty;

                    // Unlike the read address, a null result from the converter is passed through
                    // as it is.
                    return converter.GetInteger(_item.usWriteOffset,
                        Core.LanguageModel.TypeClass.UINT);

                case COLUMN_WRITE_LENGTH:
                    if (_item.IsWriteAccess == false)
                        return string.Empty;
            
                    return _item.usWriteLength;

                case COLUMN_COMMENT:
                    if (_item.stComment == null)
                        return string.Empty;
                    return _item.stComment;

                default:
                    // An unknown column yields a single space rather than an empty string.
                    return " ";
             #endregion
            }
        }

        /// <summary>
        /// Ignores the value; with IsEditable returning false for every column, the table never
        /// offers an edit.
        /// </summary>
        public void SetValue(int nColumnIndex, object value)
        {
        }

        public bool IsEditable(int nColumnIndex)
        {
            return false;
        }

        public ITreeTableNode Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Leaves the child order unchanged.
        /// </summary>
        public void SwapChildren(int nIndex1, int nIndex2)
        {
        }
        #endregion
    }
}
