/*
 * Provides the update panel for the dBadge2 family. It finds the instrument on the first USB CDC
 * port matching the VID/PID pair, reads its serial number, model and Bluetooth, audio and battery
 * settings, and writes model upgrades, serial numbers and settings back. Most exchanges are short
 * text commands of the form <number(args)>, and ExtractDataText cuts the reply payload out of the
 * parentheses. Battery settings instead use 22- or 134-byte binary blocks, built by
 * MakeCommandBlock and checked by CheckReplyBlock. Button handlers only set communicationMode, the
 * overridden methods such as DetectInstrument, UpgradeInstrument and BluetoothUpdate carry out the
 * exchange, and CommunicationProgressChanged reports the outcome. Each update override first
 * re-reads the serial number and writes only if it still equals lastSerialNumberDetected.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace MelreRen.InstrumentUpdateModel.dBadge2UpdateModel
{
	public class dBadge2UpdateControl : MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel.BaseInstrumentUpdateControl
	{
		#region Private definitions
		/// <summary>
		/// Order matters: DetermineNewModel passes indexes into this array to GeneratePassword and
		/// returns the entry at the matching index, so indexes 0..3 line up with the model IDs
		/// "0".."3" and the level numbers 0..3 below.
		/// </summary>
		private static String[] MODELS = { "dBadge2","dBadge2 Plus","dBadge2 Pro","dBadge2 Lite" };
		#endregion

		#region Constants
		/// <summary>
		/// Number of characters the authorisation code must have before password_EditValueChanged
		/// tries to derive a new model; DetermineNewModel parses it as a decimal number.
		/// </summary>
		public const int PASSWORD_LENGTH = 6;
		#endregion

		#region Private constants
		/// <summary>
		/// USB vendor and product IDs that DetectInstrument passes to GetCDCPortNames to find the
		/// instrument's virtual COM port.
		/// </summary>
		private const string VID = "1781";
		private const string PID = "0F19";

		// Commands
		private const String GET_SERIAL_NUMBER_CMD = "<3()>";
		/// <summary>
		/// The set forms take their value through string.Format, e.g. SET_SERIAL_NUMBER_CMD with
		/// "1A2B3C4" gives "&lt;3(1A2B3C4)&gt;".
		/// </summary>
		private const String SET_SERIAL_NUMBER_CMD = "<3({0})>";
		private const String GET_MODEL_CMD = "<4()>";
		private const String SET_MODEL_CMD = "<4({0})>";
		private const String SET_PASSWORD_CMD = "<20({0})>";
		/// <summary>
		/// Sent inside SET_PASSWORD_CMD by WritePassword during detection; the caller does not
		/// check the reply.
		/// </summary>
		private const String PASSWORD = "84428682";
		private const string GET_BLUETOOTH_CMD = "<148()>";
		private const string SET_BLUETOOTH_CMD = "<148({0})>";
		private const string GET_AUDIO_CMD = "<152()>";
		private const string SET_AUDIO_CMD = "<152({0})>";

		// Replies
		private const string RESULT_OK="OK";
		/// <summary>
		/// The read methods reject a payload that contains this text; the write methods instead
		/// require the payload to be exactly RESULT_OK.
		/// </summary>
		private const string RESULT_ERR="ERR,";

        /// <summary>
        /// Port name and USB auto-detect flag joined by a comma, the layout CommunicationSettings
        /// expects and WriteIniFile stores.
        /// </summary>
        public const String DEFAULT_SETTINGS = "COM1,Y";

		/// <summary>
		/// Model names as reported by ReadModel and sent by WriteModel; GetModelText and
		/// DetermineNewModel compare against these strings.
		/// </summary>
		private const string MODEL_DBADGE2_STD = "dBadge2";
		private const string MODEL_DBADGE2_PLUS = "dBadge2 Plus";
		private const string MODEL_DBADGE2_PRO = "dBadge2 Pro";
		private const string MODEL_DBADGE2_LITE = "dBadge2 Lite";

		/// <summary>
		/// IDs and level numbers used only to build the manual selection items in
		/// PopulateManualSelection.
		/// </summary>
		private const string MODEL_ID_DBADGE2_STD = "0";
		private const string MODEL_ID_DBADGE2_PLUS = "1";
		private const string MODEL_ID_DBADGE2_PRO = "2";
		private const string MODEL_ID_DBADGE2_LITE = "3";

		private const int LEVEL_NUMBER_DBADGE2_STD = 0;
		private const int LEVEL_NUMBER_DBADGE2_PLUS = 1;
		private const int LEVEL_NUMBER_DBADGE2_PRO = 2;
		private const int LEVEL_NUMBER_DBADGE2_LITE = 3;

		private const byte IS_UNKNOWN = 0;		// We don't know the answer
		private const byte IS_NO = 1;			// Answer is "no"
		private const byte IS_YES = 2;			// Some kind of Yes!!!
		#endregion

		#region Designer members
		private IContainer components;
		private ComboBoxEdit manualUpgradeSelection;
		private GroupControl setSerialNumberGroup;
		private SimpleButton performSetSerialNumber;
		private TextEdit setSerialNumber;
		private GroupControl bluetoothGroup;
		private SimpleButton performSetBluetoothSelection;
		private ComboBoxEdit bluetoothSelection;
		private GroupControl audioGroup;
		private ComboBoxEdit audioSelection;
		private SimpleButton performSetAudioSelection;
		#endregion

		#region Public enumerations
		public enum EAudio
		{
			AUDIO_DISABLED,
			AUDIO_ENABLED
		}

		public enum EBattery
		{
			CAPACITY_250,
			CAPACITY_330
		}

		public enum EBluetooth
		{
			BLUETOOTH_DISABLED,
			BLUETOOTH_ENABLED
		}

		/// <summary>
		/// Sync bytes that open every binary block: commands start E8 C6, and CheckReplyBlock
		/// accepts a reply only if it starts D7 B5.
		/// </summary>
		public enum ECommsChar
		{
			COMMAND_SYNC_1 = 0xe8,
			COMMAND_SYNC_2 = 0xc6,
			REPLY_SYNC_1 = 0xd7,
			REPLY_SYNC_2 = 0xb5
		}

		public enum ECommsCommand
		{
			DOWNLOAD_HEADER = 0x01,
			DOWNLOAD_RUN = 0x02,
			DELETE_ALL = 0x40,
			RESET_RTC = 0x24,
			SET_LCD_CONTRAST = 0x20,
			SET_CAL_TARGET = 0x21,
			SET_DISPLAY_MODE = 0x22,
			SET_LANGUAGE = 0x23,
			SET_LINE_1 = 0x25,
			SET_LINE_2 = 0x26,
			SET_ALARM_ENABLE = 0x27,
			SET_ALARM_LEVELS = 0x28,
			SET_LCD = 0x65,
			SET_IS = 0x66,
			SET_BATTERY = 0x67,
			SET_SERIAL_NUMBER = 0x7A,
			SET_MODEL = 0x7E
		}

		/// <summary>
		/// Holds the same four values as ECommsChar; the block code in this class uses ECommsChar.
		/// </summary>
		public enum ECommsID
		{
			COMMAND_ID_1 = 0xe8,
			COMMAND_ID_2 = 0xc6,
			REPLY_ID_1 = 0xd7,
			REPLY_ID_2 = 0xb5
		}

		/// <summary>
		/// Byte positions in the binary blocks. A 22-byte block carries 16 data bytes at 4..19 and
		/// its checksum at 20..21. A 134-byte reply carries a 128-byte header at 4..131 and its
		/// checksum at 132..133. Checksums are stored low byte first.
		/// </summary>
		public enum ECommsOffset
		{
			COMMAND_SYNC_1 = 0,
			COMMAND_SYNC_2 = 1,
			COMMAND_SIZE = 2,
			COMMAND_COMMAND = 3,
			COMMAND_DATA = 4,
			COMMAND_CS_1 = 20,
			COMMAND_CS_2 = 21,
			REPLY_SYNC_1 = 0,
			REPLY_SYNC_2 = 1,
			REPLY_DATA = 4,
			REPLY_SHORT_CS_1 = 20,
			REPLY_SHORT_CS_2 = 21,
			REPLY_LONG_CS_1 = 132,
			REPLY_LONG_CS_2 = 133
		}

		/// <summary>
		/// Block sizes in bytes; the COMMAND_SIZE byte of a command holds COMMAND_BLOCK / 2, the
		/// length in 16-bit words (11).
		/// </summary>
		public enum ECommsSize 
		{
			COMMAND_BLOCK = 22,
			COMMAND_DATA = 16,
			REPLY_BLOCK_SHORT = 22,
			REPLY_BLOCK_LONG = 134,
			HEADER_BLOCK = 128,
			REPLY_TRIM = 6,
			DATE_TIME = 6
		}

		/// <summary>
		/// Milliseconds; REPLY_RX is the timeout that ReadBattery and WriteBattery give ReadBlock.
		/// </summary>
		public enum ECommsTimeOut
		{
			REPLY_RX = 1000,
			SEARCH_INTERVAL = 1000
		}

		/// <summary>
		/// Result of CheckReplyBlock, listed in the order its checks run; the first failing check
		/// decides the value.
		/// </summary>
		public enum ReceiveError
		{
			NONE = 0,
			NULL_BLOCK,
			BLOCK_LENGTH,
			FIRST_SYNC,
			SECOND_SYNC,
			CHECKSUM,
			ERROR_BYTE
		}
		#endregion

		#region Protected members
		/// <summary>
		/// Settings that DetectInstrument reads from the instrument; a failed read keeps the
		/// previous value. OnIdle uses lastBluetooth and lastAudio to preset the combo boxes.
		/// </summary>
		protected EBluetooth lastBluetooth;
		protected EAudio lastAudio;
		protected EBattery lastBattery;
		/// <summary>
		/// Single port shared by every exchange; each helper opens it and closes it again before
		/// returning, so helpers can be called one after another.
		/// </summary>
		protected MelreRen.SerialPortModel.SerialPort port = new MelreRen.SerialPortModel.SerialPort();
		#endregion

		#region Public members
		/// <summary>
		/// Exact length a serial number reply must have in ReadSerialNumber, and the length the
		/// set-serial box must reach before OnIdle enables its button.
		/// </summary>
		public int SERIAL_NUMBER_LENGTH = 7;
		#endregion

		#region Constructors
		/// <summary>
		/// Sets the layout height, instrument identity and image, and hides the engineering groups
		/// outside engineering and distributor modes. When security is ignored it swaps the upgrade
		/// path box for the manual model combo. It then loads the port settings from the ini file.
		/// </summary>
		public dBadge2UpdateControl()
		{
			InitializeComponent();

			// The taller height is used exactly when the serial number, Bluetooth and audio
			// groups, placed at y = 262, stay visible.
			if(MainForm.Engineering_Mode_Active)
				defaultHeight = 433;
			else if (MainForm.Distributor_Mode_Active)
				defaultHeight = 433;
			else
				defaultHeight = 345;

			instrumentType = EInstrument.DBADGE2;

			instrumentTitle.Text = Strings.SRdBadge2.InstrumentTitle;
			instrumentSubTitle.Text = Strings.SRdBadge2.InstrumentSubTitle;

			System.Drawing.Bitmap bitmap = ResourceModel.Resource.GetBitmap("Bitmaps.dBadge2_64x64.png");
			if( bitmap != null )
				instrumentImage.Image = bitmap;

			// Set engineering mode related controls visibility
			if(!MainForm.Engineering_Mode_Active && !MainForm.Distributor_Mode_Active)
			{
				setSerialNumberGroup.Visible = false;
				bluetoothGroup.Visible = false;
				audioGroup.Visible = false;
			}

			if(MainForm.Ignore_Security_Mode_Active)
			{
				upgradePath.Visible = false;
				manualUpgradeSelection.Visible = true;

				// Move the manual selection to the same place as the upgrade path text box
				manualUpgradeSelection.Location = upgradePath.Location;
				manualUpgradeSelection.Size = upgradePath.Size;

				// The combo is filled only in this mode; otherwise it stays empty and hidden.
				PopulateManualSelection();
			}

			serialNumber.Text = string.Empty;
			// Runs OnIdle once with an empty serial number, so the groups that depend on a
			// detected instrument start disabled.
			OnIdle();

			// Read from the "dBadge2" section as "port,autodetect"; the split array goes through
			// the CommunicationSettings setter, which needs at least two elements.
			CommunicationSettings = IniFileModel.IniFile.ReadString(MODEL_DBADGE2_STD, "communicationSettings", DEFAULT_SETTINGS).Split(',');
			port.infraRed = false;
		}
		#endregion

		#region Public overrides
		public override bool IsSerial
		{
			get { return false; }
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string[] CommunicationSettings 
		{
			// Returns a new two-element array with the port name first, so editing the array does
			// not change the port.
			get { return new string[]{port.PortName, port.AutoDetectUsb}; }
			set 
			{
                // PortName is assigned only when it differs, while AutoDetectUsb is always
                // written.
                if (value[0] != port.PortName) port.PortName = value[0];
                port.AutoDetectUsb = value[1];
			}
		}
		#endregion

		#region Public I/O stuff
		/// <summary>
		/// Sends the whole array; a null array gives false rather than an exception.
		/// </summary>
		public bool SendBlock(byte[] data)
		{
			if( data == null )
				return false;
			return SendBlock(data, data.Length, 0);
		}

		/// <summary>
		/// Writes size bytes starting at offset. It returns false without writing when the port is
		/// closed, data is null, size &lt; 1, offset &lt; 0 or the slice runs past the end; e.g. a
		/// 22-byte array with size 22 and offset 1 is refused because 23 &gt; 22.
		/// </summary>
		public bool SendBlock(byte[] data, int size, int offset)
		{
			bool retVal = true;
			if( !port.IsOpen )
				return false;
			if( data == null )
				return false;
			if( size < 1 )
				return false;
			if( offset < 0 )
				return false;
			if( data.Length < size + offset )
				return false;

			// The slice is copied into its own array so WriteBinary receives exactly size bytes
			// starting at index 0.
			byte[] block = new byte[size];
			Array.Copy(data, offset, block, 0, size);
			// Write to Port
			try
			{
				port.WriteBinary(block, size);
			}
			catch(Exception)
			{
				// A write exception becomes a false result; the line status values read here are
				// not used further.
				bool cts, dsr, rlsd;
				port.GetErrorStatus(out cts, out dsr, out rlsd);
                retVal = false;
			}
			return retVal;
		}

		/// <summary>
		/// Blocking read of size bytes within timeout milliseconds. It returns null for a closed
		/// port, negative arguments, a pending thread abort, a read exception, or a positive size
		/// that comes back with a different length. With size 0, whatever ReadBinary returns is
		/// passed through unchecked.
		/// </summary>
		public byte[] ReadBlock(int size, int timeout)
		{
			byte[] data = null;

			if( !port.IsOpen )
				return null;

			if( size < 0 )
				return null;

			if( timeout < 0)
				return null;

			// Checks for a pending abort so a cancelled worker thread does not start another
			// blocking read.
			if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == ThreadState.AbortRequested)
				return null;

			// Blocking read, returns exact number of bytes if successful
			try
			{
				data = port.ReadBinary(size, timeout);
			}
			catch(Exception)
			{
				bool cts, dsr, rlsd;
				port.GetErrorStatus(out cts, out dsr, out rlsd);
				data = null;
			}

			if( ((size > 0) && (data != null)) && (data.Length != size) )
				data = null;

			return data;
		}

		public bool SendCommand(string command, bool waitForReply, out string reply, out bool ackReply)
		{
			reply = null;
			ackReply = false;
			return true;
		}

		/// <summary>
		/// Returns the text between the first '(' and the last ')', e.g. "&lt;3(1234567)&gt;" gives
		/// "1234567" (start 2, end 10, Substring(3, 7)). A null reply, a missing bracket or ')'
		/// before '(' gives null, and "()" gives an empty string.
		/// </summary>
		public string ExtractDataText(string reply)
		{
			string text = null;

			if( reply != null )
			{
				int indexStart = reply.IndexOf('(');
				int indexEnd = reply.LastIndexOf(')');
				if( (indexStart >= 0) && (indexEnd >= 0) && ( indexStart < indexEnd ) )
				{
					text = reply.Substring(indexStart + 1, indexEnd - indexStart - 1);
				}
			}
			return text;
		}

		/// <summary>
		/// Sends the get-serial command and accepts the payload only if it is non-null, contains no
		/// "ERR," and has exactly SERIAL_NUMBER_LENGTH characters; anything else gives null.
		/// </summary>
		public string ReadSerialNumber()
		{
			string serial = null;

			if( !port.Open() )
				return null;

			port.WriteString(GET_SERIAL_NUMBER_CMD);
			// Gives the instrument 100 ms to answer before the reply is read; the other text
			// exchanges use the same pause.
			Thread.Sleep(100);
			String reply = port.ReadString();

			reply = ExtractDataText(reply);
			if( (reply != null) && (reply.Contains(RESULT_ERR) == false ) && (reply.Length == SERIAL_NUMBER_LENGTH) )
				serial = reply;

			port.Close();

			return serial;
		}

		/// <summary>
		/// Sends whatever the set-serial box holds; OnIdle enables its button only at exactly
		/// SERIAL_NUMBER_LENGTH characters. Success needs the payload to equal "OK" exactly, with
		/// case counting.
		/// </summary>
		public bool WriteSerialNumber()
		{
			bool success = false;

			if( !port.Open() )
				return false;

			string command = string.Format(SET_SERIAL_NUMBER_CMD, setSerialNumber.Text);
			port.WriteString(command);
			Thread.Sleep(100);
			string reply = port.ReadString();
			reply = ExtractDataText(reply);

			if( (reply != null) && ( reply.Equals(RESULT_OK) ) )
				success = true;

			port.Close();

			return success;
		}


		/// <summary>
		/// Disables the button until CommunicationProgressChanged reports a Bluetooth result;
		/// BluetoothUpdate does the exchange.
		/// </summary>
		private void performSetBluetoothSelection_Click(object sender, EventArgs e)
		{
			performSetBluetoothSelection.Enabled = false;
			communicationMode = ECommunicationMode.BLUETOOTH_UPDATE;
		}

		/// <summary>
		/// Writes the combo choice only if the instrument still reports the serial number seen at
		/// detection, so a swapped instrument is left unchanged. Index 0 means disabled and any
		/// other index enabled. A missing or different instrument, or a write without "OK", gives
		/// FAILURE.
		/// </summary>
		protected override EUpgrade BluetoothUpdate()
		{
			EDetection detection = EDetection.FOUND_NO;
			EUpgrade upgrade = EUpgrade.FAILURE;

			if(port.Open())
			{
				String serialNumber = ReadSerialNumber();
				if(serialNumber != null)
				{
					if(serialNumber != lastSerialNumberDetected)
					{
						detection = EDetection.FOUND_DIFFERENT;
					}
					else
					{
						detection = EDetection.FOUND_SAME;
					}
				}
				else
				{
					detection = EDetection.FOUND_NO;
				}

				if(detection == EDetection.FOUND_SAME)
				{
					EBluetooth bluetoothWrite;

					if(bluetoothSelection.SelectedIndex == 0)
						bluetoothWrite = EBluetooth.BLUETOOTH_DISABLED;
					else
						bluetoothWrite = EBluetooth.BLUETOOTH_ENABLED;

					if(WriteBluetooth(bluetoothWrite))
					{
						upgrade = EUpgrade.SUCCESS;
					}
				}

				port.Close();
			}

			return upgrade;
		}

		/// <summary>
		/// Only the first payload character counts: '0' means disabled and '1' enabled. Any other
		/// character leaves the out value at disabled and returns false.
		/// </summary>
		public bool ReadBluetooth(out EBluetooth newBluetooth)
		{
			bool success = false;
			newBluetooth = EBluetooth.BLUETOOTH_DISABLED;

			if(!port.Open())
			{
				return success;
			}

			port.WriteString(GET_BLUETOOTH_CMD);
			Thread.Sleep(100);
			String reply = port.ReadString();

			reply = ExtractDataText(reply);
			if((reply != null) && (reply.Contains(RESULT_ERR) == false))
			{
				switch(reply[0])
				{
					case '0':
						newBluetooth = EBluetooth.BLUETOOTH_DISABLED;
						success = true;
						break;
					case '1':
						newBluetooth = EBluetooth.BLUETOOTH_ENABLED;
						success = true;
						break;
				}
			}

			port.Close();

			return success;
		}

		public bool WriteBluetooth(EBluetooth newBluetooth)
		{
			bool success = false;

			if(!port.Open())
			{
				return success;
			}

			// The enum's integer value is the argument, so disabled sends "<148(0)>" and enabled
			// sends "<148(1)>".
			port.WriteString(string.Format(SET_BLUETOOTH_CMD, (int)newBluetooth));
			Thread.Sleep(100);
			String reply = port.ReadString();

			reply = ExtractDataText(reply);
			if((reply != null) && (reply.Equals(RESULT_OK)))
				success = true;

			port.Close();

			return success;
		}

		/// <summary>
		/// Disables the button until CommunicationProgressChanged reports an audio result;
		/// AudioUpdate does the exchange.
		/// </summary>
		private void performSetAudioSelection_Click(object sender, EventArgs e)
		{
			performSetAudioSelection.Enabled = false;
			communicationMode = ECommunicationMode.AUDIO_UPDATE;
		}

		/// <summary>
		/// Same serial check as BluetoothUpdate; audioSelection index 0 writes AUDIO_DISABLED and
		/// any other index AUDIO_ENABLED.
		/// </summary>
		protected override EUpgrade AudioUpdate()
		{
			EDetection detection = EDetection.FOUND_NO;
			EUpgrade upgrade = EUpgrade.FAILURE;

			if(port.Open())
			{
				String serialNumber = ReadSerialNumber();
				if(serialNumber != null)
				{
					if(serialNumber != lastSerialNumberDetected)
					{
						detection = EDetection.FOUND_DIFFERENT;
					}
					else
					{
						detection = EDetection.FOUND_SAME;
					}
				}
				else
				{
					detection = EDetection.FOUND_NO;
				}

				if(detection == EDetection.FOUND_SAME)
				{
					EAudio audioWrite;

					if(audioSelection.SelectedIndex == 0)
						audioWrite = EAudio.AUDIO_DISABLED;
					else
						audioWrite = EAudio.AUDIO_ENABLED;

					if(WriteAudio(audioWrite))
					{
						upgrade = EUpgrade.SUCCESS;
					}
				}

				port.Close();
			}

			return upgrade;
		}

		public bool ReadAudio(out EAudio newAudio)
		{
			bool success = false;
			newAudio = EAudio.AUDIO_DISABLED;

			if(!port.Open())
			{
				return success;
			}

			port.WriteString(GET_AUDIO_CMD);
			Thread.Sleep(100);
			String reply = port.ReadString();

			reply = ExtractDataText(reply);
			if((reply != null) && (reply.Contains(RESULT_ERR) == false))
			{
				// The instrument's audio digit runs opposite to EAudio's order: '0' means enabled
				// and '1' disabled, matching what WriteAudio sends.
				switch(reply[0])
				{
					case '0':
						newAudio = EAudio.AUDIO_ENABLED;
						success = true;
						break;
					case '1':
						newAudio = EAudio.AUDIO_DISABLED;
						success = true;
						break;
				}
			}

			port.Close();

			return success;
		}

		public bool WriteAudio(EAudio newAudio)
		{
			bool success = false;

			if(!port.Open())
			{
				return success;
			}

			// Disabled sends "<152(1)>" and enabled sends "<152(0)>"; unlike WriteBluetooth, the
			// enum value is not sent directly.
			switch(newAudio)
			{
				case EAudio.AUDIO_DISABLED:
					port.WriteString(string.Format(SET_AUDIO_CMD, 1));
					break;
				case EAudio.AUDIO_ENABLED:
					port.WriteString(string.Format(SET_AUDIO_CMD, 0));
					break;
			}
			
			Thread.Sleep(100);
			String reply = port.ReadString();

			reply = ExtractDataText(reply);
			if((reply != null) && (reply.Equals(RESULT_OK)))
				success = true;

			port.Close();

			return success;
		}

		private void performSetBatterySelection_Click(object sender, EventArgs e)
		{
			performSetAudioSelection.Enabled = false;
			communicationMode = ECommunicationMode.BATTERY_UPDATE;
		}

		/// <summary>
		/// Same serial check as the other updates, then writes the capacity through a binary
		/// SET_BATTERY block; index 0 gives CAPACITY_250 and any other index CAPACITY_330.
		/// </summary>
		protected override EUpgrade BatteryUpdate()
		{
			EDetection detection = EDetection.FOUND_NO;
			EUpgrade upgrade = EUpgrade.FAILURE;

			if(port.Open())
			{
				String serialNumber = ReadSerialNumber();
				if(serialNumber != null)
				{
					if(serialNumber != lastSerialNumberDetected)
					{
						detection = EDetection.FOUND_DIFFERENT;
					}
					else
					{
						detection = EDetection.FOUND_SAME;
					}
				}
				else
				{
					detection = EDetection.FOUND_NO;
				}

				if(detection == EDetection.FOUND_SAME)
				{
					EBattery batteryWrite;

					if(audioSelection.SelectedIndex == 0)
						batteryWrite = EBattery.CAPACITY_250;
					else
						batteryWrite = EBattery.CAPACITY_330;

					if(WriteBattery(batteryWrite))
					{
						upgrade = EUpgrade.SUCCESS;
					}
				}

				port.Close();
			}

			return upgrade;
		}


		/// <summary>
		/// Requests the header with a DOWNLOAD_HEADER block and needs a 134-byte reply that passes
		/// CheckReplyBlock. The 128 header bytes start at offset 4, so they end just before the
		/// checksum at 132. A failure leaves CAPACITY_250 and returns false.
		/// </summary>
		public bool ReadBattery(out EBattery newBattery)
		{
			newBattery = EBattery.CAPACITY_250;
			bool success = false;

			if(!port.Open())
			{
				return false;
			}

			byte[] block = MakeCommandBlock(ECommsCommand.DOWNLOAD_HEADER, null);
			SendBlock(block);

			block = ReadBlock((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);

			if( (block != null) && ((block.Length == (int)ECommsSize.REPLY_BLOCK_LONG) && (CheckReplyBlock(block) == ReceiveError.NONE)) )
			{
				// Create buffer to save header info
				byte[] buffer = new byte[(int)ECommsSize.HEADER_BLOCK];
				// Copy block starting at offset 4
				Array.Copy(block, (int)ECommsOffset.REPLY_DATA, buffer, 0, (int)ECommsSize.HEADER_BLOCK);
				// Battery capacity is stored in byte 119 in header
				if(buffer[119] == 0x1c)
					newBattery = EBattery.CAPACITY_250;
				else
					newBattery = EBattery.CAPACITY_330;
				success = true;
			}

			port.Close();

			return success;
		}

		/// <summary>
		/// Sends one of two fixed six-byte payloads, which land at offsets 4..9 of the command
		/// block. Success needs a 22-byte reply that passes CheckReplyBlock, which includes a zero
		/// error byte.
		/// </summary>
		public bool WriteBattery(EBattery newBattery)
		{
			bool success = false;

			if(!port.Open())
			{
				return false;
			}

			byte[] data;

			// Create data to be sent to unit
			if(newBattery == EBattery.CAPACITY_250)
			{
				data = new byte[] 
					{
						0x3b, 0x4e, 0x1c, 0x69, 0x00, 0x0a
					};
			}
			else
			{
				data = new byte[] 
					{
						0x3b, 0x4e, 0x20, 0x78, 0x00, 0x0c
					};
			}

			byte[] block = MakeCommandBlock(ECommsCommand.SET_BATTERY, data);
			SendBlock(block);

			block = ReadBlock((int)ECommsSize.REPLY_BLOCK_SHORT, (int)ECommsTimeOut.REPLY_RX);
			if( (block != null) && ((block.Length == (int)ECommsSize.REPLY_BLOCK_SHORT) && (CheckReplyBlock(block) == ReceiveError.NONE)) )
			{
				success = true;
			}

			port.Close();

			return success;
		}
		#endregion

		#region Protected overrides
		/// <summary>
		/// Matches model name strings such as "dBadge2 Plus", not the IDs "0".."3". Null gives an
		/// empty string and an unrecognised name gives the general Unknown text.
		/// </summary>
		protected override string GetModelText(String modelID)
		{
			if(modelID == null)
				return string.Empty;

			String modelText = string.Empty;

			switch(modelID)
			{
				case MODEL_DBADGE2_STD:
					modelText = Strings.SRdBadge2.Model_dBadge2_standard;
					break;
				case MODEL_DBADGE2_PLUS:
					modelText = Strings.SRdBadge2.Model_dBadge2_plus;
					break;
				case MODEL_DBADGE2_PRO:
					modelText = Strings.SRdBadge2.Model_dBadge2_pro;
					break;
				case MODEL_DBADGE2_LITE:
					modelText = Strings.SRdBadge2.Model_dBadge2_lite;
					break;
				default:
					modelText = Strings.SRGeneral.Unknown;
					break;
			}

			return modelText;
		}

		/// <summary>
		/// Sends the fixed password command and returns the reply payload, or null if the port will
		/// not open.
		/// </summary>
		public String WritePassword()
		{
			String command = string.Format(SET_PASSWORD_CMD, PASSWORD);

			if(!port.Open())
			{
				return null;
			}

			port.WriteString(command);
			Thread.Sleep(100);
			String reply = port.ReadString();
			reply = ExtractDataText(reply);

			port.Close();

			return reply;
		}

		/// <summary>
		/// Returns the raw payload of the get-model command with no ERR or length check; a payload
		/// that is not a known name shows as unknown in GetModelText.
		/// </summary>
		public String ReadModel()
		{
			if(!port.Open())
			{
				return null;
			}

			port.WriteString(GET_MODEL_CMD);
			Thread.Sleep(100);
			String reply = port.ReadString();

			reply = ExtractDataText(reply);

			port.Close();

			return reply;
		}

		public byte[] MakeModelBlock(string model)
		{
			return new byte[] 
						{
							0x3c, 0x5e, 0x00
						};
		}

		/// <summary>
		/// Sends newModelAllowed as the argument, e.g. "&lt;4(dBadge2 Pro)&gt;", so it must already
		/// hold a model name from DetermineNewModel or the manual selection. This OK check ignores
		/// case, unlike the other writes.
		/// </summary>
		public bool WriteModel()
		{
			bool success = false;

			if(!port.Open())
			{
				return false;
			}

			string command = string.Format(SET_MODEL_CMD, newModelAllowed);

			port.WriteString(command);
			Thread.Sleep(100);
			String reply = port.ReadString();
			reply = ExtractDataText(reply);

			if( (reply != null) && ( reply.Equals(RESULT_OK, StringComparison.OrdinalIgnoreCase) ) )
				success = true;

			port.Close();

			return success;
		}

		public byte[] MakeIsBlock(string model)
		{
			return new byte[] 
						{
							0x2d, 0x4e, 0x00
						};
		}
		#endregion

		#region Private I/O stuff
		/// <summary>
		/// Builds a 22-byte command: sync bytes at 0 and 1, word count 11 at 2, command at 3,
		/// optional data from 4, and the checksum low byte first at 20 and 21. The data must fit in
		/// the 16 bytes at 4..19. Example for DOWNLOAD_HEADER with no data: words 0xC6E8 and 0x010B
		/// sum to 0xC7F3, so the checksum is 0x380D, stored as 0D 38.
		/// </summary>
		byte[] MakeCommandBlock(ECommsCommand command, byte[] data)
		{
			byte[] buffer = new byte[(int)ECommsSize.COMMAND_BLOCK];

			Array.Clear(buffer, 0, buffer.Length);

			buffer[(int)ECommsOffset.COMMAND_SYNC_1] = (byte)ECommsChar.COMMAND_SYNC_1;
			buffer[(int)ECommsOffset.COMMAND_SYNC_2] = (byte)ECommsChar.COMMAND_SYNC_2;
			buffer[(int)ECommsOffset.COMMAND_SIZE] = (byte)((int)ECommsSize.COMMAND_BLOCK / 2);
			buffer[(int)ECommsOffset.COMMAND_COMMAND] = (byte)command;

			if(data != null)
			{
				// Copy data to offset 4
				Array.Copy(data, 0, buffer, (int)ECommsOffset.COMMAND_DATA, data.Length);
			}

			// Calculate Checksum from first block up to second last byte
			uint uiCS = CalcCheckSum(buffer, (int)ECommsOffset.COMMAND_CS_1);
			buffer[(int)ECommsOffset.COMMAND_CS_1] = (byte)(uiCS & 0xff);
			buffer[(int)ECommsOffset.COMMAND_CS_2] = (byte)(uiCS >> 8);

			return buffer;
		}

		/// <summary>
		/// Adds the first size bytes as little-endian 16-bit words, wrapping at 16 bits, and
		/// returns the two's complement of the sum. Summing every word of a block, stored checksum
		/// included, therefore gives 0. Bytes are read in pairs, so size should be even; a size
		/// above data.Length or below 1 returns 0.
		/// </summary>
		public static ushort CalcCheckSum(byte[] data, int size)
		{
			ushort cs = 0;

			if( size > data.Length || size < 1 )
				return cs;

			int index = 0;
			while( index < size )
			{
				ushort word = data[index++];
				word += (ushort)(data[index++] << 8);
				cs += word;
			}
			// A sum of 0 gives 0x10000, which the cast cuts to 0.
			cs = (ushort)(0x10000 - cs);
			return cs;
		}

		/// <summary>
		/// Checks in order: null, a length of 22 or 134, the two sync bytes, the checksum against
		/// the stored little-endian value, and finally the error byte at index 3, which must be
		/// zero.
		/// </summary>
		public ReceiveError CheckReplyBlock(byte[] data)
		{
			if(data == null)
				return ReceiveError.NULL_BLOCK;

			if((data.Length != (int)ECommsSize.REPLY_BLOCK_SHORT) && (data.Length != (int)ECommsSize.REPLY_BLOCK_LONG))
				return ReceiveError.BLOCK_LENGTH;

			if(data[(int)ECommsOffset.REPLY_SYNC_1] != (int)ECommsChar.REPLY_SYNC_1)
				return ReceiveError.FIRST_SYNC;

			if(data[(int)ECommsOffset.REPLY_SYNC_2] != (int)ECommsChar.REPLY_SYNC_2)
				return ReceiveError.SECOND_SYNC;

			// Calculate Checksum from first block up to second last byte
			int calculatedCS = CalcCheckSum(data, data.Length-2);

			// Extract packet Checksum from last 2 bytes
			int packetCS;
			// Both lengths are even, so CalcCheckSum reads whole words: 20 bytes for a short reply
			// and 132 for a long one.
			if(data.Length == (int)ECommsSize.REPLY_BLOCK_SHORT)
			{
				packetCS = data[(int)ECommsOffset.REPLY_SHORT_CS_1] + data[(int)ECommsOffset.REPLY_SHORT_CS_2] * 0x100;
			}
			else
			{
				packetCS = data[(int)ECommsOffset.REPLY_LONG_CS_1] + data[(int)ECommsOffset.REPLY_LONG_CS_2] * 0x100;
			}

			if(packetCS != calculatedCS)
				return ReceiveError.CHECKSUM;

			// Byte 3 in the packet is an error code
			if(data[3] != 0)
				return ReceiveError.ERROR_BYTE;

			return ReceiveError.NONE;
		}

		/// <summary>
		/// Writes the buffer, then polls the transmit queue with Thread.Sleep(0) until it is empty
		/// or 5 seconds pass (5E7 ticks of 100 ns). It returns true in both cases.
		/// </summary>
		private bool SendBuffer(byte[] buffer)
		{
			port.WriteBinary(buffer);

			// Hang around but yield while transmit buffer empties
			long tStart = DateTime.Now.Ticks;
			long tMax = tStart + (long)5E7;		// 5 second max time out
			while( DateTime.Now.Ticks < tMax )
			{
				if( port.BytesUsedTQ <= 0 )
					break;

				// Give up our time slice
				Thread.Sleep(0);
			}

			return true;
		}

		private string GetStringFromBuffer(ref byte[] buffer)
		{
			return null;
		}

		private byte[] ReadReply()
		{
			return null;
		}
		#endregion

		#region Private overrides

		/// <summary>
		/// Text of the form "&lt;current model&gt; &lt;delimiter&gt; &lt;new model&gt;" built from
		/// localized names; empty while either model is null.
		/// </summary>
		protected override String UpgradePath
		{
			get
			{
				if(lastModelDetected == null | newModelAllowed == null)
					return string.Empty;

				return (GetModelText(lastModelDetected) + " " + Strings.SRGeneral.UpgradeDelimiter + " " + GetModelText(newModelAllowed));
			}
		}

		/// <summary>
		/// Parses the detected serial number as hex and the entered code as decimal, then tries
		/// every ordered pair of different model indexes, 12 pairs for four models. The first pair
		/// whose generated password equals the code and whose source model is the detected model
		/// gives the new model name. A failed parse or no match gives null.
		/// </summary>
		protected override String DetermineNewModel()
		{
			uint serialNumber;
			if(!uint.TryParse(lastSerialNumberDetected, NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out serialNumber))
				return null;

			uint passCode;
			if(!uint.TryParse(password.Text, out passCode))
				return null;

			for(int newModelIndex = 0; newModelIndex < MODELS.Length; newModelIndex++)
			{
				for(int thisModelIndex = 0; thisModelIndex < MODELS.Length; thisModelIndex++)
				{
					if(newModelIndex != thisModelIndex)
					{
						if(SecurityModel.Tpseudll.Cel35x.GeneratePassword(serialNumber, newModelIndex, thisModelIndex) == passCode)
						{
							if(lastModelDetected == MODELS[thisModelIndex])
							{
								return (MODELS[newModelIndex]);
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Emptying the serial number box also clears the password, which makes
		/// password_EditValueChanged drop newModelAllowed.
		/// </summary>
		private void serialNumber_EditValueChanged(object sender, EventArgs e)
		{
			if(serialNumber.Text.Length == 0)
			{
				instrumentSubTitle.Text = Strings.SRdBadge2.InstrumentSubTitle;
				password.Text = string.Empty;
			}
			else
			{
				instrumentSubTitle.Text = Strings.SRGeneral.EnterAuthorisationCode;
				password.Focus();
			}
		}

		/// <summary>
		/// Only a code of exactly PASSWORD_LENGTH characters is checked; any other length clears
		/// newModelAllowed and the shown upgrade path.
		/// </summary>
		private void password_EditValueChanged(object sender, EventArgs e)
		{
			if(password.Text.Length == PASSWORD_LENGTH)
			{
				newModelAllowed = DetermineNewModel();
			}
			else
			{
				newModelAllowed = null;
			}

			if(newModelAllowed != null)
			{
				upgradePath.Text = UpgradePath;
				instrumentSubTitle.Text = Strings.SRGeneral.ClickUpgradeButton;
			}
			else
			{
				upgradePath.Text = string.Empty;
				instrumentSubTitle.Text = Strings.SRGeneral.EnterAuthorisationCode;
			}
		}

		/// <summary>
		/// A new serial number is stored, and then the model, password and three settings are read
		/// or sent. A repeated serial number returns FOUND_SAME without further reads. No port, a
		/// port that will not open, or no valid serial number clears both last values, so the next
		/// good read counts as different.
		/// </summary>
		protected override EDetection DetectInstrument()
		{
			EDetection detection;
			List<string> CDCPortNames = SerialPortModel.SerialPort.GetCDCPortNames(VID, PID);
			if(CDCPortNames.Count < 1)
			{
				lastSerialNumberDetected = null;
				lastModelDetected = null;

				return EDetection.FOUND_NO;
			}

			// Only the first matching port is used when several are present.
			port.PortName = CDCPortNames[0];
			if(port.Open())
			{
				String serialNumber = ReadSerialNumber();
				if(serialNumber != null)
				{
					if(serialNumber != lastSerialNumberDetected)
					{
						lastSerialNumberDetected = serialNumber;
						lastModelDetected = ReadModel();

						detection = EDetection.FOUND_DIFFERENT;

						// As we have detected an instrument then
						// have a look what settings it currently has
						WritePassword();

						EBluetooth readBluetooth;
						if(ReadBluetooth(out readBluetooth))
						{
							lastBluetooth = readBluetooth;
						}

						EAudio readAudio;
						if(ReadAudio(out readAudio))
						{
							lastAudio = readAudio;
						}

						EBattery readBattery;
						if(ReadBattery(out readBattery))
						{
							lastBattery = readBattery;
						}
					}
					else
					{
						detection = EDetection.FOUND_SAME;
					}
				}
				else
				{
					lastSerialNumberDetected = null;
					lastModelDetected = null;
					detection = EDetection.FOUND_NO;
				}

				port.Close();
			}
			else
			{
				lastSerialNumberDetected = null;
				lastModelDetected = null;
				detection = EDetection.FOUND_NO;
			}

			return detection;
		}

		/// <summary>
		/// Calls WriteModel only if the instrument still reports the detected serial number; a
		/// missing or different instrument gets no write.
		/// </summary>
		protected override EUpgrade UpgradeInstrument()
		{
			EDetection detection = EDetection.FOUND_NO;
			EUpgrade upgrade = EUpgrade.FAILURE;

			if(port.Open())
			{
				String serialNumber = ReadSerialNumber();
				if(serialNumber != null)
				{
					if(serialNumber != lastSerialNumberDetected)
					{
						detection = EDetection.FOUND_DIFFERENT;
					}
					else
					{
						detection = EDetection.FOUND_SAME;
					}
				}
				else
				{
					detection = EDetection.FOUND_NO;
				}

				if((detection == EDetection.FOUND_SAME) && WriteModel())
				{
					upgrade = EUpgrade.SUCCESS;
				}

				port.Close();
			}

			return upgrade;
		}

		/// <summary>
		/// Same serial check as UpgradeInstrument, then writes the serial number typed into the
		/// set-serial box.
		/// </summary>
		protected override EUpgrade SerialNumberUpdate()
		{
			EDetection detection = EDetection.FOUND_NO;
			EUpgrade upgrade = EUpgrade.FAILURE;

			if(port.Open())
			{
				String serialNumber = ReadSerialNumber();
				if(serialNumber != null)
				{
					if(serialNumber != lastSerialNumberDetected)
					{
						detection = EDetection.FOUND_DIFFERENT;
					}
					else
					{
						detection = EDetection.FOUND_SAME;
					}
				}
				else
				{
					detection = EDetection.FOUND_NO;
				}

				if((detection == EDetection.FOUND_SAME) && WriteSerialNumber())
				{
					upgrade = EUpgrade.SUCCESS;
				}

				port.Close();
			}

			return upgrade;
		}

		/// <summary>
		/// Stores the current port name and auto-detect flag under the same section and key the
		/// constructor reads.
		/// </summary>
		public override void WriteIniFile()
		{
			IniFileModel.IniFile.WriteString(MODEL_DBADGE2_STD, "communicationSettings", String.Join(",", CommunicationSettings));
		}

		/// <summary>
		/// e.UserState must box an ECommunicationProgress, or the cast throws. Bluetooth and audio
		/// results re-enable the buttons their click handlers disabled, and each success sets
		/// upgradePerformed. FOUND_NO clears the shown serial number and model, which also resets
		/// the password through serialNumber_EditValueChanged.
		/// </summary>
		protected override void CommunicationProgressChanged(ProgressChangedEventArgs e)
		{
			switch((ECommunicationProgress)e.UserState)
			{
				case ECommunicationProgress.FOUND_NO:
					serialNumber.Text = string.Empty;
					model.Text = string.Empty;
					upgradePerformed = false;
					break;
				case ECommunicationProgress.FOUND_DIFFERENT:
					serialNumber.Text = lastSerialNumberDetected;
					model.Text = GetModelText(lastModelDetected);
					break;
				case ECommunicationProgress.UPGRADE_FAILED:
					XtraMessageBox.Show(String.Format(Strings.SRdBadge2.UpgradeFailed, UpgradePath),
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error,
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					break;
				case ECommunicationProgress.UPGRADE_SUCCEEDED:
					XtraMessageBox.Show(String.Format(Strings.SRdBadge2.UpgradeSuccess, UpgradePath),
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information,
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					upgradePerformed = true;
					break;
				case ECommunicationProgress.BLUETOOTH_FAILED:
					XtraMessageBox.Show(this, Strings.SRdBadge2.Bluetooth_upgrade_failure,
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error,
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					performSetBluetoothSelection.Enabled = true;
					break;
				case ECommunicationProgress.BLUETOOTH_SUCCEEDED:
					XtraMessageBox.Show(this, Strings.SRdBadge2.Bluetooth_upgrade_success,
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information,
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					upgradePerformed = true;
					performSetBluetoothSelection.Enabled = true;
					break;
				case ECommunicationProgress.AUDIO_FAILED:
					XtraMessageBox.Show(this, Strings.SRdBadge2.Audio_upgrade_failure,
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error,
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					performSetAudioSelection.Enabled = true;
					break;
				case ECommunicationProgress.AUDIO_SUCCEEDED:
					XtraMessageBox.Show(this, Strings.SRdBadge2.Audio_upgrade_success,
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information,
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					upgradePerformed = true;
					performSetAudioSelection.Enabled = true;
					break;
				case ECommunicationProgress.SERIAL_NUMBER_FAILED:
					XtraMessageBox.Show(this, Strings.SRdBadge2.SerialNumberFailed,
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error,
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					performSetSerialNumber.Enabled = true;
					break;
				case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
					XtraMessageBox.Show(this, Strings.SRdBadge2.SerialNumberSuccess,
						Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information,
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					upgradePerformed = true;
					performSetSerialNumber.Enabled = true;
					break;
			}
		}
		#endregion

		#region Private event handlers
		/// <summary>
		/// With security ignored, the manual combo choice replaces newModelAllowed; in that mode
		/// OnIdle enables this button only once an entry past the placeholder at index 0 is
		/// selected.
		/// </summary>
		private void performUpgrade_Click(object sender, EventArgs e)
		{

			communicationMode = ECommunicationMode.UPGRADE;

			if(MainForm.Ignore_Security_Mode_Active)
			{
				Model m = (Model)manualUpgradeSelection.SelectedItem;
				newModelAllowed = m.ModelText;
			}
        }

		private void performSetSerialNumber_Click(object sender, EventArgs e)
		{
			communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
		}
		#endregion

		#region Private members
		/// <summary>
		/// Fills the combo with a placeholder at index 0, then the four models in MODELS order. An
		/// exception while adding is swallowed, EndUpdate always runs, and the drop-down gets one
		/// row per item (five), so none needs scrolling.
		/// </summary>
		private void PopulateManualSelection()
		{
			ComboBoxItemCollection comboItems = manualUpgradeSelection.Properties.Items;

			comboItems.Clear();

			try
			{
				comboItems.BeginUpdate();

				// First an informational item
				comboItems.Add(new ComboBoxItem(new Model(Strings.SRGeneral.SelectRequiredModel, string.Empty, "", -1)));
				// Then the models depending on level

				comboItems.Add(new ComboBoxItem(new Model(Strings.SRdBadge2.Model_dBadge2_standard, MODEL_DBADGE2_STD, MODEL_ID_DBADGE2_STD, LEVEL_NUMBER_DBADGE2_STD)));

				comboItems.Add(new ComboBoxItem(new Model(Strings.SRdBadge2.Model_dBadge2_plus, MODEL_DBADGE2_PLUS, MODEL_ID_DBADGE2_PLUS, LEVEL_NUMBER_DBADGE2_PLUS)));

				comboItems.Add(new ComboBoxItem(new Model(Strings.SRdBadge2.Model_dBadge2_pro, MODEL_DBADGE2_PRO, MODEL_ID_DBADGE2_PRO, LEVEL_NUMBER_DBADGE2_PRO)));

				comboItems.Add(new ComboBoxItem(new Model(Strings.SRdBadge2.Model_dBadge2_lite, MODEL_DBADGE2_LITE, MODEL_ID_DBADGE2_LITE, LEVEL_NUMBER_DBADGE2_LITE)));
			}
			catch(Exception){}
			finally
			{
				comboItems.EndUpdate();
			}

			if(comboItems.Count > 0)
			{
				manualUpgradeSelection.SelectedIndex = 0;

				// Set the height of combo
				manualUpgradeSelection.Properties.DropDownRows = comboItems.Count;
			}
		}

		/// <summary>
		/// Index 0 is the placeholder and -1 means nothing is selected; both leave newModelAllowed
		/// unchanged.
		/// </summary>
		private void manualUpgradeSelection_SelectedIndexChanged(object sender, EventArgs e)
		{
			if(manualUpgradeSelection.SelectedIndex < 1)
				return;

			Model m = (manualUpgradeSelection.SelectedItem as Model);
			if(m != null)
			{
				newModelAllowed = m.ModelText;
			}
		}


		/// <summary>
		/// Recomputes enabled states from the shown serial number, the security mode,
		/// newModelAllowed and communicationMode; the upgrade and set-serial buttons are enabled
		/// only in DETECT mode.
		/// </summary>
		public override void OnIdle()
		{
			// Enable or disable controls based on connection and password status
			int serialNumberSize = serialNumber.Text.Length;
			int setSerialNumberSize = setSerialNumber.Text.Length;

			modelGroup.Enabled = (serialNumberSize != 0) ? true : false;
			passwordGroup.Enabled = (serialNumberSize != 0) ? true : false;

			if(MainForm.Ignore_Security_Mode_Active)
			{
				manualUpgradeSelection.Enabled = (serialNumberSize != 0) ? true : false;
				upgradeGroup.Enabled = (serialNumberSize != 0) ? true : false;
				performUpgrade.Enabled = ((manualUpgradeSelection.SelectedIndex > 0 ) & (communicationMode == ECommunicationMode.DETECT)) ? true : false;
			}
			else
			{
				upgradeGroup.Enabled = (newModelAllowed != null) ? true : false;
				performUpgrade.Enabled = (communicationMode == ECommunicationMode.DETECT) ? true : false;
			}

			// Controls available only in Engineering or Distributor mode
			setSerialNumberGroup.Enabled = (serialNumberSize != 0 && (MainForm.Engineering_Mode_Active || MainForm.Distributor_Mode_Active)) ? true : false;
			performSetSerialNumber.Enabled = ((setSerialNumberSize == SERIAL_NUMBER_LENGTH) && (communicationMode == ECommunicationMode.DETECT)) ? true : false;

			// Bluetooth
			if(!bluetoothGroup.Enabled)
			{
				// The combo is preset from lastBluetooth only while the group is still disabled,
				// before the enable line below runs. Once the group is enabled, the user's choice
				// is left alone.
				if( lastBluetooth == EBluetooth.BLUETOOTH_DISABLED)
					bluetoothSelection.SelectedIndex = 0;
				else
					bluetoothSelection.SelectedIndex = 1;
			}
			bluetoothGroup.Enabled = (serialNumberSize != 0 && (MainForm.Engineering_Mode_Active || MainForm.Distributor_Mode_Active)) ? true : false;

			// Now Audio
			if(!audioGroup.Enabled)
			{
				// Same preset rule as for Bluetooth, using lastAudio.
				if( lastAudio == EAudio.AUDIO_DISABLED)
					audioSelection.SelectedIndex = 0;
				else
					audioSelection.SelectedIndex = 1;
			}
			audioGroup.Enabled = (serialNumberSize != 0 && (MainForm.Engineering_Mode_Active || MainForm.Distributor_Mode_Active)) ? true : false;
		}
		#endregion

		#region Protected members
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Creates the serial number, Bluetooth and audio groups and hooks the change and click
		/// handlers onto controls from the base class. Both selection combos list Disabled at index
		/// 0 and Enabled at index 1, the order that BluetoothUpdate, AudioUpdate and OnIdle rely
		/// on.
		/// </summary>
		private void InitializeComponent()
		{
			manualUpgradeSelection = new ComboBoxEdit();
			setSerialNumberGroup = new GroupControl();
			performSetSerialNumber = new SimpleButton();
			setSerialNumber = new TextEdit();
			bluetoothGroup = new GroupControl();
			bluetoothSelection = new ComboBoxEdit();
			performSetBluetoothSelection = new SimpleButton();
			audioGroup = new GroupControl();
			audioSelection = new ComboBoxEdit();
			performSetAudioSelection = new SimpleButton();
			((ISupportInitialize)(serialNumberGroup)).BeginInit();
			serialNumberGroup.SuspendLayout();
			((ISupportInitialize)(serialNumber.Properties)).BeginInit();
			((ISupportInitialize)(passwordGroup)).BeginInit();
			passwordGroup.SuspendLayout();
			((ISupportInitialize)(password.Properties)).BeginInit();
			((ISupportInitialize)(upgradeGroup)).BeginInit();
			upgradeGroup.SuspendLayout();
			((ISupportInitialize)(upgradePath.Properties)).BeginInit();
			((ISupportInitialize)(modelGroup)).BeginInit();
			modelGroup.SuspendLayout();
			((ISupportInitialize)(model.Properties)).BeginInit();
			((ISupportInitialize)(instrumentImage)).BeginInit();
			((ISupportInitialize)(manualUpgradeSelection.Properties)).BeginInit();
			((ISupportInitialize)(setSerialNumberGroup)).BeginInit();
			setSerialNumberGroup.SuspendLayout();
			((ISupportInitialize)(setSerialNumber.Properties)).BeginInit();
			((ISupportInitialize)(bluetoothGroup)).BeginInit();
			bluetoothGroup.SuspendLayout();
			((ISupportInitialize)(bluetoothSelection.Properties)).BeginInit();
			((ISupportInitialize)(audioGroup)).BeginInit();
			audioGroup.SuspendLayout();
			((ISupportInitialize)(audioSelection.Properties)).BeginInit();
			SuspendLayout();
			// 
			// serialNumber
			// 
			serialNumber.EditValueChanged += new EventHandler(serialNumber_EditValueChanged);
			// 
			// password
			// 
			password.EditValueChanged += new EventHandler(password_EditValueChanged);
			// 
			// upgradeGroup
			// 
			upgradeGroup.Controls.Add(manualUpgradeSelection);
			upgradeGroup.Controls.SetChildIndex(performUpgrade, 0);
			upgradeGroup.Controls.SetChildIndex(upgradePath, 0);
			upgradeGroup.Controls.SetChildIndex(manualUpgradeSelection, 0);
			// 
			// performUpgrade
			// 
			performUpgrade.Click += new EventHandler(performUpgrade_Click);
			// 
			// manualUpgradeSelection
			// 
			manualUpgradeSelection.Location = new System.Drawing.Point(389, 30);
			manualUpgradeSelection.Name = "manualUpgradeSelection";
			manualUpgradeSelection.Properties.Buttons.AddRange(new EditorButton[] {
				new EditorButton(ButtonPredefines.Combo)});
			manualUpgradeSelection.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
			manualUpgradeSelection.Size = new System.Drawing.Size(118, 20);
			manualUpgradeSelection.TabIndex = 3;
			manualUpgradeSelection.Visible = false;
			// 
			// setSerialNumberGroup
			// 
			setSerialNumberGroup.Controls.Add(performSetSerialNumber);
			setSerialNumberGroup.Controls.Add(setSerialNumber);
			setSerialNumberGroup.Location = new System.Drawing.Point(3, 262);
			setSerialNumberGroup.Name = "setSerialNumberGroup";
			setSerialNumberGroup.Size = new System.Drawing.Size(138, 77);
			setSerialNumberGroup.TabIndex = 13;
			setSerialNumberGroup.Text = "Serial number";
			// 
			// performSetSerialNumber
			// 
			performSetSerialNumber.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			performSetSerialNumber.Location = new System.Drawing.Point(58, 49);
			performSetSerialNumber.Name = "performSetSerialNumber";
			performSetSerialNumber.Size = new System.Drawing.Size(75, 23);
			performSetSerialNumber.TabIndex = 11;
			performSetSerialNumber.Text = "Set";
			performSetSerialNumber.Click += new EventHandler(performSetSerialNumber_Click);
			// 
			// setSerialNumber
			// 
			setSerialNumber.Location = new System.Drawing.Point(5, 23);
			setSerialNumber.Name = "setSerialNumber";
			setSerialNumber.Size = new System.Drawing.Size(128, 20);
			setSerialNumber.TabIndex = 1;
			// 
			// bluetoothGroup
			// 
			bluetoothGroup.Controls.Add(bluetoothSelection);
			bluetoothGroup.Controls.Add(performSetBluetoothSelection);
			bluetoothGroup.Location = new System.Drawing.Point(147, 262);
			bluetoothGroup.Name = "bluetoothGroup";
			bluetoothGroup.Size = new System.Drawing.Size(158, 77);
			bluetoothGroup.TabIndex = 14;
			bluetoothGroup.Text = "Bluetooth";
			// 
			// bluetoothSelection
			// 
			bluetoothSelection.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			bluetoothSelection.Location = new System.Drawing.Point(5, 23);
			bluetoothSelection.Name = "bluetoothSelection";
			bluetoothSelection.Properties.Buttons.AddRange(new EditorButton[] {
				new EditorButton(ButtonPredefines.Combo)});
			bluetoothSelection.Properties.Items.AddRange(new object[] {
				"Disabled",
				"Enabled"});
			bluetoothSelection.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
			bluetoothSelection.Size = new System.Drawing.Size(148, 20);
			bluetoothSelection.TabIndex = 15;
			// 
			// performSetBluetoothSelection
			// 
			performSetBluetoothSelection.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			performSetBluetoothSelection.Location = new System.Drawing.Point(78, 48);
			performSetBluetoothSelection.Name = "performSetBluetoothSelection";
			performSetBluetoothSelection.Size = new System.Drawing.Size(75, 23);
			performSetBluetoothSelection.TabIndex = 1;
			performSetBluetoothSelection.Text = "Set";
			performSetBluetoothSelection.Click += new EventHandler(performSetBluetoothSelection_Click);
			// 
			// audioGroup
			// 
			audioGroup.Controls.Add(audioSelection);
			audioGroup.Controls.Add(performSetAudioSelection);
			audioGroup.Location = new System.Drawing.Point(311, 262);
			audioGroup.Name = "audioGroup";
			audioGroup.Size = new System.Drawing.Size(158, 77);
			audioGroup.TabIndex = 15;
			audioGroup.Text = "Audio";
			// 
			// audioSelection
			// 
			audioSelection.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			audioSelection.Location = new System.Drawing.Point(5, 23);
			audioSelection.Name = "audioSelection";
			audioSelection.Properties.Buttons.AddRange(new EditorButton[] {
				new EditorButton(ButtonPredefines.Combo)});
			audioSelection.Properties.Items.AddRange(new object[] {
				"Disabled",
				"Enabled"});
			audioSelection.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
			audioSelection.Size = new System.Drawing.Size(148, 20);
			audioSelection.TabIndex = 15;
			// 
			// performSetAudioSelection
			// 
			performSetAudioSelection.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			performSetAudioSelection.Location = new System.Drawing.Point(78, 48);
			performSetAudioSelection.Name = "performSetAudioSelection";
			performSetAudioSelection.Size = new System.Drawing.Size(75, 23);
			performSetAudioSelection.TabIndex = 1;
			performSetAudioSelection.Text = "Set";
			performSetAudioSelection.Click += new EventHandler(performSetAudioSelection_Click);
			// 
			// dBadge2UpdateControl
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(audioGroup);
			Controls.Add(bluetoothGroup);
			Controls.Add(setSerialNumberGroup);
			Name = "dBadge2UpdateControl";
			Size = new System.Drawing.Size(518, 343);
			Controls.SetChildIndex(upgradeGroup, 0);
			Controls.SetChildIndex(passwordGroup, 0);
			Controls.SetChildIndex(instrumentSubTitle, 0);
			Controls.SetChildIndex(serialNumberGroup, 0);
			Controls.SetChildIndex(modelGroup, 0);
			Controls.SetChildIndex(instrumentImage, 0);
			Controls.SetChildIndex(instrumentTitle, 0);
			Controls.SetChildIndex(setSerialNumberGroup, 0);
			Controls.SetChildIndex(bluetoothGroup, 0);
			Controls.SetChildIndex(audioGroup, 0);
			((ISupportInitialize)(serialNumberGroup)).EndInit();
			serialNumberGroup.ResumeLayout(false);
			((ISupportInitialize)(serialNumber.Properties)).EndInit();
			((ISupportInitialize)(passwordGroup)).EndInit();
			passwordGroup.ResumeLayout(false);
			((ISupportInitialize)(password.Properties)).EndInit();
			((ISupportInitialize)(upgradeGroup)).EndInit();
			upgradeGroup.ResumeLayout(false);
			((ISupportInitialize)(upgradePath.Properties)).EndInit();
			((ISupportInitialize)(modelGroup)).EndInit();
			modelGroup.ResumeLayout(false);
			((ISupportInitialize)(model.Properties)).EndInit();
			((ISupportInitialize)(instrumentImage)).EndInit();
			((ISupportInitialize)(manualUpgradeSelection.Properties)).EndInit();
			((ISupportInitialize)(setSerialNumberGroup)).EndInit();
			setSerialNumberGroup.ResumeLayout(false);
			((ISupportInitialize)(setSerialNumber.Properties)).EndInit();
			((ISupportInitialize)(bluetoothGroup)).EndInit();
			bluetoothGroup.ResumeLayout(false);
			((ISupportInitialize)(bluetoothSelection.Properties)).EndInit();
			((ISupportInitialize)(audioGroup)).EndInit();
			audioGroup.ResumeLayout(false);
			((ISupportInitialize)(audioSelection.Properties)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
		#endregion
	}
}
