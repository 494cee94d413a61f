/*
 * A Modbus-specific message that carries the master guid along with the text, severity, object
 * guid and position it reports through IMessage.
 */
using System;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	public class ModbusMessage : IMessage
	{
		private readonly long _lPosition;
		private readonly string _stMessage = string.Empty;
		private readonly Severity _severity = Severity.Info;

		//member variables
		private Guid _masterGuid = Guid.Empty;
		/// <summary>
		/// The only member that can change after construction; all IMessage data is fixed by the
		/// constructor.
		/// </summary>
		public Guid MasterGuid
		{
			get{return this._masterGuid;}
			set{this._masterGuid = value;}
		}


		#region IMessage Members
		private readonly Guid _objectGuid = Guid.Empty;

		public ModbusMessage(Guid masterGuid, string message, Severity severity, Guid objectGuid, long position)
		{
			this._masterGuid = masterGuid;
			this._stMessage = message;
			this._severity = severity;
			this._objectGuid = objectGuid;
			this._lPosition = position;
		}

		/// <summary>
		/// Position defaults to zero.
		/// </summary>
		public ModbusMessage(Guid masterGuid, string message, Severity severity, Guid objectGuid)
			: this(masterGuid, message, severity, objectGuid, 0L)
		{
		}

		/// <summary>
		/// Fixed at -1 regardless of the object, so the message carries no project handle.
		/// </summary>
		public int ProjectHandle
		{
			get
			{
				return (-1);
			}
		}

		public Guid ObjectGuid
		{
			get
			{
				return this._objectGuid;
			}
		}

		public long Position
		{
			get
			{
				return this._lPosition;
			}
		}

		/// <summary>
		/// Offset and length are always zero, so no text span within the position is marked.
		/// </summary>
		public short PositionOffset
		{
			get
			{
				return 0;
			}
		}

		public short Length
		{
			get
			{
				return 0;
			}
		}

		public string Text
		{
			get
			{
				return this._stMessage;
			}
		}

		public Severity Severity
		{
			get
			{
				return this._severity;
			}
		}
		#endregion//Interface IMessage Members		
	}
}
