/*
 * Windows Forms control that, with infra-red enabled on its serial port, finds an attached
 * instrument, shows its serial number and model, and rewrites its model, IS flag, serial number,
 * LCD type or battery type. Each exchange sends a 22-byte block from MakeCommandBlock and uses a
 * 22- or 134-byte reply only after CheckReplyBlock accepts its sync bytes, 16-bit checksum and
 * status byte. The 134-byte reply to DOWNLOAD_HEADER carries a 128-byte header, from which the
 * serial number, model, LCD and battery type are decoded. DetectInstrument caches
 * lastSerialNumberDetected and lastModelDetected, and every write path first re-reads the serial
 * number and goes on only if it still matches. Button handlers only set communicationMode; results
 * are shown from progress states in CommunicationProgressChanged, and OnIdle recomputes which
 * controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

using MelreRen.ConversionModel;
using MelreRen.IniFileModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.ResourceModel;
using MelreRen.SecurityModel;
using MelreRen.SerialPortModel;
using MelreRen.Strings;

namespace MelreRen.InstrumentUpdateModel.Cel35xUpdateModel
{
	public class Cel35xUpdateControl : BaseInstrumentUpdateModel.BaseInstrumentUpdateControl
	{
        /// <summary>
        /// The index into this array is the level number passed to the password generator in
        /// DetermineNewModel, so its order must match the LEVEL_NUMBER constants: 35X is 0, 350 is
        /// 1, 352 is 2, 350L is 3, 354 is 4, and the four 4448 codes are 5 to 8.
        /// </summary>
        private static string[] MODELS = new string[] { MODEL_35X, MODEL_350, MODEL_352, MODEL_350_LITE, MODEL_354, MODEL_4448_A_001, MODEL_4448_B_001, MODEL_4448_A_002, MODEL_4448_B_002 };

        /// <summary>
        /// password_EditValueChanged resolves the typed code only at this length; any shorter or
        /// longer text clears newModelAllowed.
        /// </summary>
        public const int PASSWORD_LENGTH = 6;
        /// <summary>
        /// Port name and auto-detect value, comma separated, used when the ini file has no cel35X
        /// communicationSettings entry; the CommunicationSettings setter reads both parts.
        /// </summary>
        public const string DEFAULT_SETTINGS = "COM1,Y";
                
        /// <summary>
        /// DetectInstrument fills these from the header and OnIdle copies them into the LCD and
        /// battery combo boxes; until a header is read they hold the first enum members, LCD_9626
        /// and CAPACITY_250.
        /// </summary>
        protected ELcd lastLcd;
        protected EBattery lastBattery;
        
        /// <summary>
        /// Result of CheckReplyBlock, with one value for each check in the order the checks are
        /// made; a caller may use a reply only when this is NONE.
        /// </summary>
        public enum ReceiveError
        {
            NONE,
            NULL_BLOCK,
            BLOCK_LENGTH,
            FIRST_SYNC,
            SECOND_SYNC,
            CHECKSUM,
            ERROR_BYTE
        }

        /// <summary>
        /// A command block starts with the two COMMAND_SYNC bytes; CheckReplyBlock rejects any
        /// reply that does not start with the two REPLY_SYNC bytes.
        /// </summary>
        public enum ECommsChar
        {
            COMMAND_SYNC_1 = 232,
            COMMAND_SYNC_2 = 198,

            REPLY_SYNC_1 = 215,
            REPLY_SYNC_2 = 181
        }

        /// <summary>
        /// Written at offset 3 of every command block built by MakeCommandBlock.
        /// </summary>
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

        public enum ECommsID
        {
            COMMAND_ID_1 = 232,
            COMMAND_ID_2 = 198,

            REPLY_ID_1 = 215,
            REPLY_ID_2 = 181
        }

        /// <summary>
        /// Command layout: sync bytes at 0 and 1, the size at 2, the command at 3, up to 16 data
        /// bytes from 4, and a little-endian checksum at 20 and 21. A reply has its sync bytes at 0
        /// and 1 and data from 4, with the checksum at 20 and 21 in the short form or at 132 and
        /// 133 in the long form.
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
        /// A long reply is 4 leading bytes plus the 128-byte header plus 2 checksum bytes: 4 + 128
        /// + 2 = 134. A command block or short reply is 4 + 16 + 2 = 22.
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
        /// REPLY_RX is the timeout that every reply read passes to port.ReadBinary.
        /// </summary>
        public enum ECommsTimeOut
        {
            REPLY_RX = 1000,
            SEARCH_INTERVAL = 1000
        }

        /// <summary>
        /// Model codes held in newModelAllowed, lastModelDetected and MODELS, and matched by the
        /// switches in this class.
        /// </summary>
        private const string MODEL_35X = "35X";
        private const string MODEL_350 = "350";
        private const string MODEL_352 = "352";
        private const string MODEL_350_LITE = "350L";
        private const string MODEL_354 = "354";
        private const string MODEL_4448_A_001 = "4448-A-001";
        private const string MODEL_4448_B_001 = "4448-B-001";
        private const string MODEL_4448_A_002 = "4448-A-002";
        private const string MODEL_4448_B_002 = "4448-B-002";

        /// <summary>
        /// Decimal text of the model ID byte. ReadModel compares header byte 2 against these
        /// through ToString, and MakeModelBlock turns them back into a byte with Convert.ToByte, so
        /// "255" becomes 0xFF.
        /// </summary>
        private const string MODEL_ID_35X = "255";
        private const string MODEL_ID_350 = "0";
        private const string MODEL_ID_352 = "1";
        private const string MODEL_ID_350_LITE = "10";
        private const string MODEL_ID_354 = "2";        
        private const string MODEL_ID_4448_A_001 = "40";
        private const string MODEL_ID_4448_B_001 = "60";
        private const string MODEL_ID_4448_A_002 = "41";
        private const string MODEL_ID_4448_B_002 = "61";

        private const byte VARIANT_0 = 0x00;
        private const byte VARIANT_1 = 0x01;

        private const byte MANUFACTURER_LANROTIA_0 = 0x00;
        private const byte MANUFACTURER_LANVEZA_1 = 0x01;

        /// <summary>
        /// Values of header byte 123. ReadModel tests only for IS_YES, which selects the -002
        /// variants of the 4448 models.
        /// </summary>
        private const byte IS_UNKNOWN = 0;
        private const byte IS_NO = 1;
        private const byte IS_YES = 2;
                       
        /// <summary>
        /// Level numbers stored in the manual-selection items; they equal the positions of the same
        /// models in MODELS.
        /// </summary>
        private const int LEVEL_NUMBER_35X = 0;
        private const int LEVEL_NUMBER_350 = 1;
        private const int LEVEL_NUMBER_352 = 2;
        private const int LEVEL_NUMBER_350_LITE = 3;
        private const int LEVEL_NUMBER_354 = 4;
        private const int LEVEL_NUMBER_4448_A_001 = 5;
        private const int LEVEL_NUMBER_4448_B_001 = 6;
        private const int LEVEL_NUMBER_4448_A_002 = 7;
        private const int LEVEL_NUMBER_4448_B_002 = 8;

        /// <summary>
        /// One port shared by every exchange; each read or write helper opens it itself and closes
        /// it before returning.
        /// </summary>
        protected SerialPort port = new SerialPort();

        /// <summary>
        /// Number of header characters read as the serial number, and the length setSerialNumber
        /// must reach before OnIdle enables its Set button.
        /// </summary>
        public int SERIAL_NUMBER_LENGTH = 7;
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.ComboBoxEdit manualUpgradeSelection;
        private DevExpress.XtraEditors.GroupControl setSerialNumberGroup;
        private DevExpress.XtraEditors.SimpleButton performSetSerialNumber;
        private DevExpress.XtraEditors.TextEdit setSerialNumber;
        private DevExpress.XtraEditors.GroupControl lcdGroup;
        private DevExpress.XtraEditors.SimpleButton performSetLcdSelection;
        private DevExpress.XtraEditors.ComboBoxEdit lcdSelection;
        private DevExpress.XtraEditors.GroupControl batteryGroup;
        private DevExpress.XtraEditors.ComboBoxEdit batterySelection;
        private DevExpress.XtraEditors.SimpleButton performSetBatterySelection;
        public enum ELcd
        {
            LCD_9626,
            LCD_10032
        }

        public enum EBattery
        {
            CAPACITY_250,
            CAPACITY_330
        }

        public Cel35xUpdateControl()
		{
			InitializeComponent();

            // Engineering and distributor modes use the taller 433 height so that the serial
            // number, LCD and battery groups placed at y = 262 are visible; otherwise the height
            // is 345.
            if (MainForm.Engineering_Mode_Active)
                defaultHeight = 433;
            else if (MainForm.Distributor_Mode_Active)
                defaultHeight = 433;
            else
                defaultHeight = 345;
            
			instrumentType = InstrumentUpdateControl.EInstrument.CEL_35X;

			instrumentTitle.Text = SRCel35x.InstrumentTitle;
			instrumentSubTitle.Text = SRCel35x.InstrumentSubTitle;

			Bitmap bitmap = ResourceModel.Resource.GetBitmap("Bitmaps.Cel35x_64x64.gif");
			if (bitmap != null)
				instrumentImage.Image = bitmap;

            // The serial number group stays visible only in engineering or distributor mode.
            if (MainForm.Engineering_Mode_Active == false & MainForm.Distributor_Mode_Active == false)
                setSerialNumberGroup.Visible = false;

            // In ignore-security mode the drop-down takes the position and size of the upgrade
            // path box, so the target model is picked by hand instead of from a code.
            if (MainForm.Ignore_Security_Mode_Active)
            {
                upgradePath.Visible = false;
                manualUpgradeSelection.Visible = true;
                manualUpgradeSelection.Location = upgradePath.Location;
                manualUpgradeSelection.Size = upgradePath.Size;
                PopulateManualSelection();
            }

            // The serial number starts empty, so the OnIdle call that follows leaves the model,
            // password and option groups disabled until an instrument is found.
            serialNumber.Text = String.Empty;
            OnIdle(); 
                                                
            // The stored text is split on commas, and the setter reads entries 0 and 1, so the
            // value must hold at least two comma-separated parts.
            CommunicationSettings = IniFile.ReadString("cel35X", "communicationSettings", DEFAULT_SETTINGS).Split(new char[] { ',' });
            port.infraRed = true;                 
		}

        public override bool IsSerial
        {
            get { return true; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public override String[] CommunicationSettings
        {
            get
            {                
                // Returns the port name and the auto-detect value in the order the setter and
                // WriteIniFile use.
                return new String[] { port.PortName, port.AutoDetectUsb };  
            }

            set
            {
                // The port name is assigned only when it differs from the current one; the
                // auto-detect value is always assigned.
                if (value[0] != port.PortName)
                    port.PortName = value[0];
                                
                port.AutoDetectUsb = value[1];                
            }
        }
                
        /// <summary>
        /// Sends the whole array; a null array returns false before the three-argument overload is
        /// called.
        /// </summary>
        public bool SendBlock(byte[] data)
        {
            if (data == null)
            {
                return false;
            }

            return SendBlock(data, data.Length, 0);
        }

        /// <summary>
        /// Sends data[offset] to data[offset + size - 1]. A closed port, null data, a size below 1,
        /// a negative offset or a range past the end returns false without writing; for example,
        /// length 22 with size 22 and offset 1 fails because 22 &lt; 23. A write that throws is
        /// caught, the port's error status is queried, and false is returned.
        /// </summary>
        public bool SendBlock(byte[] data, int size, int offset)
        {
            bool retVal = true;

            if (port.IsOpen == false)
            {
                return false;
            }

            if (data == null)
            {
                return false;
            }

            if (size < 1)
            {
                return false;
            }

            if (offset < 0)
            {
                return false;
            }

            if (data.Length < size + offset)
            {
                return false;
            }

            // WriteBinary takes only a buffer and a count, so the slice is first copied to index 0
            // of a new array.
            byte[] buffer = new byte[size];
            Array.Copy(data, offset, buffer, 0, size);

            try
            {
                port.WriteBinary(buffer, size);                
            }

            catch (System.Exception)
            {
                bool portInUse;
                bool sharingViolation;
                bool portAccessDenied;

                port.GetErrorStatus(out portInUse, out sharingViolation, out portAccessDenied);   
                
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Returns null for a closed port, a negative size or timeout, a pending thread abort, or a
        /// read that throws. When size is above 0, a reply of any other length also becomes null,
        /// so callers get exactly size bytes or null; a size of 0 returns whatever ReadBinary gave.
        /// </summary>
        public byte[] ReadBlock(int size, int timeout)
        {
            byte[] buffer = null;
            
            if (port.IsOpen == false)
            {
                return null;
            }
            
            if (size < 0)
            {
                return null;
            }

            if (timeout < 0)
            {
                return null;
            }

            // If an abort has been requested on the calling thread, the method returns before
            // starting another blocking read.
            if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == ThreadState.AbortRequested)
            {
                return null;
            }

            try
            {                
                buffer = port.ReadBinary(size, timeout);
            }

            catch (System.Exception)
            {
                bool portInUse;
                bool sharingViolation;
                bool portAccessDenied;

                port.GetErrorStatus(out portInUse, out sharingViolation, out portAccessDenied);   

                buffer = null;
            }

            if (size > 0)
            {
                if (buffer != null)
                {
                    if (buffer.Length != size)
                    {
                        buffer = null;
                    }
                }
            }

            return buffer;
        }

        public bool SendCommand(String command, bool waitForReply, out String reply, out bool ackReply)
        {            
            reply = null;
            ackReply = false;

            return true;
        }

        /// <summary>
        /// Sends DOWNLOAD_HEADER and returns null when the port does not open or no valid long
        /// reply arrives. The port is closed before returning in both the success and failure
        /// cases.
        /// </summary>
        public String ReadSerialNumber()
        {
            String serialNumber = null;

            if (port.Open() == false)
            {
                return null;
            }

            byte[] download_header_request = MakeCommandBlock(ECommsCommand.DOWNLOAD_HEADER, null);
            SendBlock(download_header_request);

            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);
            // The reply must be the full long form and pass CheckReplyBlock; reply bytes 4 to 131
            // are then copied out as the 128-byte header.
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_LONG) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                byte[] headerData = new byte[(int)ECommsSize.HEADER_BLOCK];
                Array.Copy(reply, (int)ECommsOffset.REPLY_DATA, headerData, 0, (int)ECommsSize.HEADER_BLOCK);

                serialNumber = String.Empty;

                for (int i = 0; i < SERIAL_NUMBER_LENGTH; i++)
                {
                    // Each byte becomes the char with the same code, so 0x31 gives '1'; with
                    // SERIAL_NUMBER_LENGTH at 7 this reads header[10] to header[16], which are
                    // reply bytes 14 to 20.
                    serialNumber += ((char)headerData[10 + i]).ToString();
                }
            }

            port.Close();
                        
            return serialNumber;
        }

        /// <summary>
        /// Sends SET_SERIAL_NUMBER with setSerialNumber.Text converted by
        /// Conversion.StringToByteArray as its data, which must fit the 16 data bytes of a command
        /// block. Returns true only when a valid short reply with a zero status byte arrives.
        /// </summary>
        public bool WriteSerialNumber()
        {
            bool retVal = false;

            if (port.Open() == false)
            {
                return false;
            }

            byte[] data = Conversion.StringToByteArray(setSerialNumber.Text);
            byte[] set_serial_number_request = MakeCommandBlock(ECommsCommand.SET_SERIAL_NUMBER, data);
            
            SendBlock(set_serial_number_request);
            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_SHORT, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_SHORT) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                retVal = true;
            }

            port.Close();
                        
            return retVal;
        }
        
        /// <summary>
        /// Disables its own button and selects LCD_UPDATE mode; CommunicationProgressChanged
        /// enables the button again on LCD_SUCCEEDED or LCD_FAILED.
        /// </summary>
        private void performSetLcdSelection_Click(object sender, EventArgs e)
        {
            performSetLcdSelection.Enabled = false;

            communicationMode = ECommunicationMode.LCD_UPDATE;
        }

        /// <summary>
        /// Re-reads the serial number and writes the LCD type only when it equals
        /// lastSerialNumberDetected, so a different or missing instrument gives FAILURE and nothing
        /// is written. Combo index 0 is the 96 by 26 entry and maps to LCD_9626; any other index
        /// maps to LCD_10032.
        /// </summary>
        protected override EUpgrade LcdUpdate()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade upgrade = EUpgrade.FAILURE;

            if (port.Open())
            {
                String serialNumber = ReadSerialNumber();

                if (serialNumber != null)
                {
                    if (serialNumber != lastSerialNumberDetected)
                        detection = EDetection.FOUND_DIFFERENT;
                    else
                        detection = EDetection.FOUND_SAME;
                }
                else
                    detection = EDetection.FOUND_NO;

                if (detection == EDetection.FOUND_SAME)
                {
                    ELcd lcd;
                    if (lcdSelection.SelectedIndex == 0)
                        lcd = ELcd.LCD_9626;
                    else
                        lcd = ELcd.LCD_10032;

                    if (WriteLcd(lcd))
                        upgrade = EUpgrade.SUCCESS;
                }

                port.Close();
            }

            return upgrade;
        }

        /// <summary>
        /// Header byte 91 zero means LCD_9626, anything else LCD_10032. newLcd stays LCD_9626, and
        /// false is returned, when no valid header arrives.
        /// </summary>
        public bool ReadLcd(out ELcd newLcd)
        {
            newLcd = ELcd.LCD_9626;
            bool success = false;

            if (port.Open() == false)
            {
                return false;
            }

            byte[] download_header_request = MakeCommandBlock(ECommsCommand.DOWNLOAD_HEADER, null);
            SendBlock(download_header_request);

            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_LONG) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                // Header index n is reply index n + 4, so header[91] is reply byte 95.
                byte[] headerData = new byte[(int)ECommsSize.HEADER_BLOCK];
                Array.Copy(reply, (int)ECommsOffset.REPLY_DATA, headerData, 0, (int)ECommsSize.HEADER_BLOCK);

                if (headerData[91] == 0x00)
                    newLcd = ELcd.LCD_9626;
                else
                    newLcd = ELcd.LCD_10032;
                success = true;
            }

            port.Close();

            return success;
        }

        /// <summary>
        /// The third data byte is the enum value, 0 for LCD_9626 or 1 for LCD_10032, which fits
        /// ReadLcd reading zero as LCD_9626. Returns true only on a valid short reply with a zero
        /// status byte.
        /// </summary>
        public bool WriteLcd(ELcd newLcd)
        {
            bool retVal = false;

            if (port.Open() == false)
            {
                return false;
            }

            byte[] dataRequest = new byte[] { 0x2C, 0x4E, (byte)newLcd };
            byte[] set_lcd_setting_request = MakeCommandBlock(ECommsCommand.SET_LCD, dataRequest);

            SendBlock(set_lcd_setting_request);
            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_SHORT, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_SHORT) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                retVal = true;
            }

            port.Close();

            return retVal;
        }

        /// <summary>
        /// Works like the LCD button: disables itself and selects BATTERY_UPDATE, and
        /// CommunicationProgressChanged enables it again on BATTERY_SUCCEEDED or BATTERY_FAILED.
        /// </summary>
        private void performSetBatterySelection_Click(object sender, EventArgs e)
        {
            performSetBatterySelection.Enabled = false;

            communicationMode = ECommunicationMode.BATTERY_UPDATE;
        }

        /// <summary>
        /// Uses the same serial number guard as LcdUpdate before writing. batterySelection index 0
        /// is the 250mAH entry and maps to CAPACITY_250; any other index maps to CAPACITY_330.
        /// </summary>
        protected override EUpgrade BatteryUpdate()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade upgrade = EUpgrade.FAILURE;

            if (port.Open())
            {
                String serialNumber = ReadSerialNumber();

                if (serialNumber != null)
                {
                    if (serialNumber != lastSerialNumberDetected)
                        detection = EDetection.FOUND_DIFFERENT;
                    else
                        detection = EDetection.FOUND_SAME;
                }
                else
                    detection = EDetection.FOUND_NO;

                if (detection == EDetection.FOUND_SAME)
                {
                    EBattery battery;
                    if (batterySelection.SelectedIndex == 0)
                        battery = EBattery.CAPACITY_250;
                    else
                        battery = EBattery.CAPACITY_330;

                    if (WriteBattery(battery))
                        upgrade = EUpgrade.SUCCESS;
                }

                port.Close();
            }

            return upgrade;
        }

        /// <summary>
        /// Header byte 119 equal to 0x1C means 250 mAh, any other value 330 mAh. The result stays
        /// CAPACITY_250, and false is returned, when no valid header arrives.
        /// </summary>
        public bool ReadBattery(out EBattery newBattery)
        {
            newBattery = EBattery.CAPACITY_250;
            bool success = false;

            if (port.Open() == false)
            {
                return false;
            }

            byte[] download_header_request = MakeCommandBlock(ECommsCommand.DOWNLOAD_HEADER, null);
            SendBlock(download_header_request);

            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_LONG) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                // header[119] is reply byte 123.
                byte[] headerData = new byte[(int)ECommsSize.HEADER_BLOCK];
                Array.Copy(reply, (int)ECommsOffset.REPLY_DATA, headerData, 0, (int)ECommsSize.HEADER_BLOCK);

                if (headerData[119] == 0x1C)
                    newBattery = EBattery.CAPACITY_250;
                else
                    newBattery = EBattery.CAPACITY_330;
                success = true;
            }

            port.Close();

            return success;
        }

        /// <summary>
        /// Sends one of two fixed six-byte payloads. The third byte, 0x1C, in the CAPACITY_250
        /// payload is the value ReadBattery tests header byte 119 against. Returns true only on a
        /// valid short reply.
        /// </summary>
        public bool WriteBattery(EBattery newBattery)
        {
            bool retVal = false;

            if (port.Open() == false)
            {
                return false;
            }

            byte[] dataRequest;
            if (newBattery == EBattery.CAPACITY_250)
                dataRequest = new byte[] { 0x3B, 0x4E, 0x1C, 0x69, 0x00, 0x0A };
            else
                dataRequest = new byte[] { 0x3B, 0x4E, 0x20, 0x78, 0x00, 0x0C };

            byte[] set_battery_type_request = MakeCommandBlock(ECommsCommand.SET_BATTERY, dataRequest);

            SendBlock(set_battery_type_request);
            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_SHORT, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_SHORT) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                retVal = true;
            }

            port.Close();

            return retVal;
        }

		/// <summary>
		/// Display text for a model code. Null gives an empty string, a code the switch does not
		/// list gives SRGeneral.Unknown, and "350L", for example, gives SRCel35x.Model350Lite.
		/// </summary>
		protected override String GetModelText(String modelID)
		{
			if (modelID == null)
				return String.Empty;

			String text = String.Empty;

			switch (modelID)
			{
				case MODEL_35X:
					text = SRCel35x.Model35X;
					break;

				case MODEL_350:
					text = SRCel35x.Model350;
					break;

				case MODEL_352:
					text = SRCel35x.Model352;
					break;

				case MODEL_350_LITE:
					text = SRCel35x.Model350Lite;
					break;

				case MODEL_354:
					text = SRCel35x.Model354;
					break;

				case MODEL_4448_A_001:
					text = SRCel35x.Model4448A001;
					break;

				case MODEL_4448_B_001:
					text = SRCel35x.Model4448B001;
					break;

				case MODEL_4448_A_002:
					text = SRCel35x.Model4448A002;
					break;

				case MODEL_4448_B_002:
					text = SRCel35x.Model4448B002;
					break;

				default:
					text = SRGeneral.Unknown;
					break;
			}

			return text;
		}

        /// <summary>
        /// Sends DOWNLOAD_HEADER and decodes the model from the header. Returns null if no valid
        /// reply arrives, if the family is not "350", or if the bytes match no case below;
        /// DetectInstrument treats null as no instrument.
        /// </summary>
        public String ReadModel()
        {
            String model = null;

            if (port.Open() == false)
            {
                return null;
            }

            byte[] download_header_request = MakeCommandBlock(ECommsCommand.DOWNLOAD_HEADER, null);
            SendBlock(download_header_request);

            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_LONG) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                byte[] headerData = new byte[(int)ECommsSize.HEADER_BLOCK];
                Array.Copy(reply, (int)ECommsOffset.REPLY_DATA, headerData, 0, (int)ECommsSize.HEADER_BLOCK);

                String variant = Conversion.BCD2Str(headerData, 0, 2);
                // The family is the second BCD string without its first character, followed by the
                // variant string; every branch below requires it to equal "350".
                String family = Conversion.BCD2Str(headerData, 1, 2).Substring(1) + variant;
                // Header byte 100 equal to zero selects the first branch, with the 35X, 350, 350L,
                // 352 and 354 codes; any other value selects the 4448 codes.
                bool manufacturerLanrotia = (headerData[100] == MANUFACTURER_LANROTIA_0);
                bool isYes = (headerData[123] == IS_YES);

                if (manufacturerLanrotia)
                {
                    if (family == MODEL_350)
                    {
                        // Header byte 2 is read as decimal text. 0 gives 350 when header byte 89
                        // is 0 and 350L when it is 1; other values of byte 89 leave null. 1 gives
                        // 352, 255 gives 35X and 2 gives 354, so byte 2 = 1 with a zero byte 100
                        // yields "352".
                        switch (headerData[2].ToString())
                        {
                            case MODEL_ID_350:
                                if (headerData[89] == 0)
                                    model = MODEL_350;
                                else if (headerData[89] == 1)
                                    model = MODEL_350_LITE;
                                break;

                            case MODEL_ID_352:
                                model = MODEL_352;
                                break;

                            case MODEL_ID_35X:
                                model = MODEL_35X;
                                break;

                            case MODEL_ID_354:
                                model = MODEL_354;
                                break;
                        }
                    }
                }
                else if (family == MODEL_350)
                {
                    // Byte 2 = 0 gives an A model and 1 a B model; header byte 123 equal to IS_YES
                    // (2) picks the -002 variant, and any other value the -001 variant.
                    switch (headerData[2].ToString())
                    {
                        case MODEL_ID_350:
                            if (isYes)
                                model = MODEL_4448_A_002;
                            else
                                model = MODEL_4448_A_001;
                            break;

                        case MODEL_ID_352:
                            if (isYes)
                                model = MODEL_4448_B_002;
                            else
                                model = MODEL_4448_B_001;
                            break;
                    }
                }
            }

            port.Close();

			return model;
		}
        
        /// <summary>
        /// Builds the three data bytes for SET_MODEL: two fixed bytes, then the ID byte chosen by
        /// the switch. A model the switch does not list leaves byte 2 at zero.
        /// </summary>
        public byte[] MakeModelBlock(String model)
        {
            byte[] data = new byte[3];

            data[0] = 0x3C;
            data[1] = 0x5E;

            switch (model)
            {
                case MODEL_350:
                    data[2] = Convert.ToByte(MODEL_ID_350);
                    break;

                case MODEL_352:
                    data[2] = Convert.ToByte(MODEL_ID_352);
                    break;

                case MODEL_35X:
                    data[2] = Convert.ToByte(MODEL_ID_35X);
                    break;

                case MODEL_350_LITE:
                    data[2] = Convert.ToByte(MODEL_ID_350_LITE);
                    break;

                case MODEL_354:
                    data[2] = Convert.ToByte(MODEL_ID_354);
                    break;

                case MODEL_4448_A_001:
                    data[2] = Convert.ToByte(MODEL_ID_4448_A_001);
                    break;

                case MODEL_4448_B_001:
                    data[2] = Convert.ToByte(MODEL_ID_4448_B_001);
                    break;

                case MODEL_4448_A_002:
                    data[2] = Convert.ToByte(MODEL_ID_4448_A_001);
                    break;

                case MODEL_4448_B_002:
                    data[2] = Convert.ToByte(MODEL_ID_4448_B_001);
                    break;
            }
            
            return data;
        }

        /// <summary>
        /// Sends SET_MODEL built from newModelAllowed and returns true only for a valid short reply
        /// with a zero status byte; UpgradeInstrument calls it before WriteIS.
        /// </summary>
        public bool WriteModel()
        {
            bool retVal = false;

            if (port.Open() == false)
            {
                return false;
            }

            byte[] set_model_request = MakeCommandBlock(ECommsCommand.SET_MODEL, MakeModelBlock(newModelAllowed));
            SendBlock(set_model_request);

            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_SHORT, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_SHORT) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                retVal = true;
            }

            port.Close();

            return retVal;
        }

        /// <summary>
        /// Builds the data bytes for SET_IS: two fixed bytes, then 0 for the -001 4448 models and 1
        /// for the -002 ones; any other model leaves byte 2 at zero.
        /// </summary>
        public byte[] MakeIsBlock(String model)
        {
            byte[] data = new byte[3];

            data[0] = 0x2D;
            data[1] = 0x4E;

            switch (model)
            {
                case MODEL_4448_A_001:
                    data[2] = 0x00;
                    break;

                case MODEL_4448_B_001:
                    data[2] = 0x00;
                    break;

                case MODEL_4448_A_002:
                    data[2] = 0x01;
                    break;

                case MODEL_4448_B_002:
                    data[2] = 0x01;
                    break;
            }
            
            return data;
        }

        public bool WriteIS()
        {
            bool retVal = false;

            if (port.Open() == false)
            {
                return false;
            }

            // For the five non-4448 models, the port is closed and true returned without sending
            // anything, so an upgrade to them depends only on WriteModel.
            switch (newModelAllowed)
            {
                case MODEL_350:
                case MODEL_352:
                case MODEL_35X:
				case MODEL_350_LITE:
				case MODEL_354:
                    port.Close();
                    return true;
            }

            byte[] set_is_request = MakeCommandBlock(ECommsCommand.SET_IS, MakeIsBlock(newModelAllowed));
            SendBlock(set_is_request);

            byte[] reply = ReadBlock((int)ECommsSize.REPLY_BLOCK_SHORT, (int)ECommsTimeOut.REPLY_RX);
            if ((reply != null) && (reply.Length == (int)ECommsSize.REPLY_BLOCK_SHORT) && (CheckReplyBlock(reply) == ReceiveError.NONE))
            {
                retVal = true;
            }

            port.Close();

            return retVal;
        }

        /// <summary>
        /// Builds the 22-byte command block: the sync bytes, a size byte of 11 (22 / 2), the
        /// command, any data copied from offset 4, then the checksum of bytes 0 to 19, low byte at
        /// 20 and high byte at 21. Data must be at most 16 bytes to stay clear of the checksum;
        /// null data leaves the data area zero.
        /// </summary>
        private byte[] MakeCommandBlock(ECommsCommand command, byte[] data)
        {
            byte[] packet = new byte[(int)ECommsSize.COMMAND_BLOCK];

            Array.Clear(packet, 0, packet.Length);

            packet[(int)ECommsOffset.COMMAND_SYNC_1] = (byte)ECommsChar.COMMAND_SYNC_1;
            packet[(int)ECommsOffset.COMMAND_SYNC_2] = (byte)ECommsChar.COMMAND_SYNC_2;

            packet[(int)ECommsOffset.COMMAND_SIZE] = (byte)((int)ECommsSize.COMMAND_BLOCK / 2);
            packet[(int)ECommsOffset.COMMAND_COMMAND] = (byte)command;

            if (data != null)
            {
                Array.Copy(data, 0, packet, (int)ECommsOffset.COMMAND_DATA, data.Length);
            }

            ushort checkSum = CalcCheckSum(packet, (int)ECommsSize.COMMAND_BLOCK - 2);

            packet[(int)ECommsOffset.COMMAND_CS_1] = (byte)(checkSum & 0xFF);
            packet[(int)ECommsOffset.COMMAND_CS_2] = (byte)(checkSum >> 8);

            return packet;
        }

        /// <summary>
        /// Adds size bytes as 16-bit little-endian words and returns 65536 minus the sum, truncated
        /// to 16 bits, so the sum plus the checksum is 0 modulo 65536. For example, bytes 01 02 03
        /// 04 give 0x0201 + 0x0403 = 0x0604 and a checksum of 0xF9FC. A size above data.Length or
        /// below 1 returns 0. Each step reads two bytes, and callers pass even sizes (20 or 132).
        /// </summary>
        public static ushort CalcCheckSum(byte[] data, int size)
        {
            ushort checkSum = 0;

            if(size > data.Length || size < 1)
            {
                return checkSum;
            }

            int pointer = 0;
            while(pointer < size)
            {
                ushort sample = data[pointer++];
                sample += (ushort)(data[pointer++] * 256);
                
                // In C#'s default unchecked context the ushort sum wraps modulo 65536, which is
                // all the checksum needs.
                checkSum += sample;
            }

            // A sum of 0 gives 65536, which the cast to ushort turns into 0.
            checkSum = (ushort)(65536 - checkSum);

            return checkSum;
        }

        /// <summary>
        /// Runs the checks in order: null, length (only 22 or 134 are allowed), first sync byte,
        /// second sync byte, the checksum over all bytes except the last two, then the status byte
        /// at offset 3, which must be zero. Returns the first check that fails.
        /// </summary>
        public ReceiveError CheckReplyBlock(byte[] data)
        {
            if (data == null)
            {
                return ReceiveError.NULL_BLOCK;
            }

            if ((data.Length != (int)ECommsSize.REPLY_BLOCK_SHORT) & (data.Length != (int)ECommsSize.REPLY_BLOCK_LONG))
            {
                return ReceiveError.BLOCK_LENGTH;
            }
            
            if (data[(int)ECommsOffset.REPLY_SYNC_1] != (byte)ECommsChar.REPLY_SYNC_1)
            {
                return ReceiveError.FIRST_SYNC;
            }

            if (data[(int)ECommsOffset.REPLY_SYNC_2] != (byte)ECommsChar.REPLY_SYNC_2)
            {
                return ReceiveError.SECOND_SYNC;
            }

            ushort checkSum = CalcCheckSum(data, data.Length - 2);

            ushort readCheckSum;
            // The stored checksum is little-endian, at bytes 20 and 21 of a short reply or bytes
            // 132 and 133 of a long one.
            if (data.Length == (int)ECommsSize.REPLY_BLOCK_SHORT)
                readCheckSum = (ushort)(data[(int)ECommsOffset.REPLY_SHORT_CS_1] + (data[(int)ECommsOffset.REPLY_SHORT_CS_2] * 256));
            else
                readCheckSum = (ushort)(data[(int)ECommsOffset.REPLY_LONG_CS_1] + (data[(int)ECommsOffset.REPLY_LONG_CS_2] * 256));

            if (readCheckSum != checkSum)
            {
                return ReceiveError.CHECKSUM;
            }

            // Offset 3 holds the command in a command block; in a reply, any nonzero value there
            // is reported as ERROR_BYTE.
            if (data[(int)ECommsOffset.COMMAND_COMMAND] != 0)
            {
                return ReceiveError.ERROR_BYTE;
            }

            return ReceiveError.NONE;
        }
        
		private bool SendBuffer(byte[] buffer)
		{            
            port.WriteBinary(buffer);

            long timeout = DateTime.Now.Ticks + ((Int64)5000 * 10000);
            while (DateTime.Now.Ticks < timeout)
            {                
                if (port.BytesUsedTQ <= 0)
					break;

				Thread.Sleep(0);
            }

            return true;
        }

		private String GetStringFromBuffer(ref byte[] buffer)
		{
			return null;
		}

        private byte[] ReadReply()
        {
            return null;
        }

		/// <summary>
		/// Gives "old model, delimiter, new model" using the display names; it is empty while
		/// lastModelDetected or newModelAllowed is null.
		/// </summary>
		protected override String UpgradePath
		{
			get
			{
				if (lastModelDetected == null | newModelAllowed == null)
					return String.Empty;

				return GetModelText(lastModelDetected) + " " + SRGeneral.UpgradeDelimiter + " " + GetModelText(newModelAllowed);
			}
		}
		
		/// <summary>
		/// Parses the detected serial number as hexadecimal (for example "00A1" gives 161) and the
		/// typed code as decimal; if either fails, returns null. Tries every ordered pair of
		/// different levels, 9 × 8 = 72 pairs, and returns MODELS[toLevel] for the first pair whose
		/// generated code matches and whose from-level model equals lastModelDetected.
		/// </summary>
		protected override String DetermineNewModel()
		{
			uint serialNumber;
			if (uint.TryParse(lastSerialNumberDetected, System.Globalization.NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out serialNumber) == false)
				return null;

			uint passwordSupplied;
			if (uint.TryParse(password.Text, out passwordSupplied) == false)
				return null;

            for (int fromLevel = 0; fromLevel < MODELS.Length; fromLevel++)
            {
                for (int toLevel = 0; toLevel < MODELS.Length; toLevel++)
                {
                    if (fromLevel != toLevel)
                    {
                        // The generator takes the target level before the source level.
                        uint passwordCalculated = SecurityModel.Tpseudll.Cel35x.GeneratePassword(serialNumber, toLevel, fromLevel);
                        if (passwordCalculated == passwordSupplied)
                        {
                            if (lastModelDetected == MODELS[fromLevel])
                            {
                                return MODELS[toLevel];
                            }
                        }
                    }
                }
            }
            
			return null;
		}

		/// <summary>
		/// An empty serial number restores the default subtitle and clears the password; a
		/// non-empty one asks for the authorisation code and moves focus to the password box.
		/// </summary>
		private void serialNumber_EditValueChanged(object sender, EventArgs e)
		{
			if (serialNumber.Text.Length == 0)
			{
				instrumentSubTitle.Text = SRCel35x.InstrumentSubTitle;
				password.Text = String.Empty;
			}
			else
			{
				instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
				password.Focus();
			}
		}

		/// <summary>
		/// A full six-character code is checked at once; any other length clears newModelAllowed.
		/// The result sets both the upgrade path text and the subtitle.
		/// </summary>
		private void password_EditValueChanged(object sender, EventArgs e)
		{
			if (password.Text.Length == PASSWORD_LENGTH)
				newModelAllowed = DetermineNewModel();
			else
				newModelAllowed = null;
				
			if (newModelAllowed != null)
			{
				upgradePath.Text = UpgradePath;
                instrumentSubTitle.Text = SRGeneral.ClickUpgradeButton;
			}
			else
			{
				upgradePath.Text = String.Empty;
				instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
			}
		}

		/// <summary>
		/// A new serial number triggers reading model, LCD and battery and reports FOUND_DIFFERENT,
		/// or FOUND_NO when no model is read; the same serial number reports FOUND_SAME without
		/// reading again. No reply clears the cached serial number and model, so the next reply
		/// counts as new.
		/// </summary>
		protected override EDetection DetectInstrument()
		{
			EDetection detection = EDetection.FOUND_NO;
			
			if (port.Open())
			{
				String serialNumber = ReadSerialNumber();
				
				if (serialNumber != null)
				{
					if (serialNumber != lastSerialNumberDetected)
					{
						// The new serial number is stored before ReadModel so that later write
						// paths compare against it.
						lastSerialNumberDetected = serialNumber;

						lastModelDetected = ReadModel();
						// Clearing the serial number when no model decodes makes the next poll
						// treat the same instrument as new and read it again.
						if (lastModelDetected == null)
						{
							lastSerialNumberDetected = null;
							detection = EDetection.FOUND_NO;
						}
						else
							detection = EDetection.FOUND_DIFFERENT;

                        // LCD and battery are read even when the model is null; a failed read
                        // keeps the previously cached value.
                        ELcd lcd;
                        if (ReadLcd(out lcd))
                        {
                            lastLcd = lcd;
                        }

                        EBattery battery;
                        if (ReadBattery(out battery))
                        {
                            lastBattery = battery;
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
				detection = EDetection.FOUND_NO;
			}
			
			return detection;
		}
		
		/// <summary>
		/// Re-reads the serial number and writes only when it equals lastSerialNumberDetected, so a
		/// swapped or removed instrument gives FAILURE with nothing written. WriteModel runs first,
		/// and WriteIS runs only if it succeeded, because &amp;&amp; stops at the first false.
		/// </summary>
		protected override EUpgrade UpgradeInstrument()
		{
			EDetection detection = EDetection.FOUND_NO;
            EUpgrade upgrade = EUpgrade.FAILURE;

            if (port.Open())
            {
                String serialNumber = ReadSerialNumber();

                if (serialNumber != null)
                {
                    if (serialNumber != lastSerialNumberDetected)
                        detection = EDetection.FOUND_DIFFERENT;
                    else
                        detection = EDetection.FOUND_SAME;
                }
                else
                    detection = EDetection.FOUND_NO;
                            
                if (detection == EDetection.FOUND_SAME)
                    if (WriteModel() && WriteIS())
                        upgrade = EUpgrade.SUCCESS;
                    
                port.Close();
            }

			return upgrade;
		}
        
        /// <summary>
        /// Uses the same serial number guard as UpgradeInstrument, then WriteSerialNumber sends the
        /// text from setSerialNumber; lastSerialNumberDetected is not changed here.
        /// </summary>
        protected override EUpgrade SerialNumberUpdate()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade upgrade = EUpgrade.FAILURE;

            if (port.Open())
            {
                String serialNumber = ReadSerialNumber();

                if (serialNumber != null)
                {
                    if (serialNumber != lastSerialNumberDetected)
                        detection = EDetection.FOUND_DIFFERENT;
                    else
                        detection = EDetection.FOUND_SAME;
                }
                else
                    detection = EDetection.FOUND_NO;

                if (detection == EDetection.FOUND_SAME)
                    if (WriteSerialNumber())
                        upgrade = EUpgrade.SUCCESS;

                port.Close();
            }

            return upgrade;
        }

		/// <summary>
		/// Saves the port name and auto-detect value as "name,value", the form the constructor
		/// splits on commas.
		/// </summary>
		public override void WriteIniFile()
		{
			IniFile.WriteString("cel35X", "communicationSettings", String.Join(",", CommunicationSettings));
		}

		/// <summary>
		/// Maps the progress state in e.UserState to the UI. FOUND_NO clears the fields,
		/// FOUND_DIFFERENT shows the cached serial number and model text, and each result state
		/// shows a message box. The LCD and battery result states enable the buttons their click
		/// handlers disabled; upgradePerformed is set on every success and cleared when no
		/// instrument is found.
		/// </summary>
		protected override void CommunicationProgressChanged(ProgressChangedEventArgs e)
		{
            switch ((ECommunicationProgress)e.UserState)
            {
                case ECommunicationProgress.FOUND_NO:
                    serialNumber.Text = String.Empty;
                    model.Text = String.Empty;
                    upgradePerformed = false;
                    break;

                case ECommunicationProgress.FOUND_DIFFERENT:
                    serialNumber.Text = lastSerialNumberDetected;
                    model.Text = GetModelText(lastModelDetected);
                    break;

                case ECommunicationProgress.UPGRADE_FAILED:
                    XtraMessageBox.Show(this, String.Format(SRCel35x.UpgradeFailed, UpgradePath), SRApplication.AppPrettyName + " - " + SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;

                case ECommunicationProgress.UPGRADE_SUCCEEDED:
                    XtraMessageBox.Show(this, String.Format(SRCel35x.UpgradeSuccess, UpgradePath), SRApplication.AppPrettyName + " - " + SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    upgradePerformed = true;
                    break;

                case ECommunicationProgress.LCD_FAILED:
                    XtraMessageBox.Show(this, SRCel35x.LcdUpgradeFailed, SRApplication.AppPrettyName + " - " + SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    performSetLcdSelection.Enabled = true;
                    break;

                case ECommunicationProgress.LCD_SUCCEEDED:
                    XtraMessageBox.Show(this, SRCel35x.LcdUpgradeSuccess, SRApplication.AppPrettyName + " - " + SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    upgradePerformed = true;
                    performSetLcdSelection.Enabled = true;
                    break;

                case ECommunicationProgress.BATTERY_FAILED:
                    XtraMessageBox.Show(this, SRCel35x.BatteryUpgradeFailed, SRApplication.AppPrettyName + " - " + SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    performSetBatterySelection.Enabled = true;
                    break;

                case ECommunicationProgress.BATTERY_SUCCEEDED:
                    XtraMessageBox.Show(this, SRCel35x.BatteryUpgradeSuccess, SRApplication.AppPrettyName + " - " + SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    upgradePerformed = true;
                    performSetBatterySelection.Enabled = true;
                    break;

                case ECommunicationProgress.SERIAL_NUMBER_FAILED:
                    XtraMessageBox.Show(this, SRCel35x.SerialNumberFailed, SRApplication.AppPrettyName + " - " + SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    performSetSerialNumber.Enabled = true;
                    break;

                case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
                    XtraMessageBox.Show(this, SRCel35x.SerialNumberSuccess, SRApplication.AppPrettyName + " - " + SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    upgradePerformed = true;
                    performSetSerialNumber.Enabled = true;
                    break;
            }
		}

		/// <summary>
		/// Selects UPGRADE mode. In ignore-security mode the target comes from the drop-down, whose
		/// button OnIdle enables only at an index above 0, so the placeholder entry is never used.
		/// </summary>
		private void performUpgrade_Click(object sender, EventArgs e)
		{
			communicationMode = ECommunicationMode.UPGRADE;

            if (MainForm.Ignore_Security_Mode_Active)
            {
                Model selectedItem = (Model)manualUpgradeSelection.SelectedItem;
                newModelAllowed = selectedItem.ModelText;               
            }
		}

        /// <summary>
        /// Selects SERIAL_NUMBER_UPDATE without disabling the button; OnIdle disables it whenever
        /// communicationMode is not DETECT.
        /// </summary>
        private void performSetSerialNumber_Click(object sender, EventArgs e)
        {
            communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
        }

        /// <summary>
        /// Recomputes enabled states from the shown serial number, the mode flags and
        /// communicationMode. The model and password groups need a shown serial number; the serial
        /// number, LCD and battery groups also need engineering or distributor mode.
        /// </summary>
        public override void OnIdle()
		{
			int serialNumberLength = serialNumber.Text.Length;
            int setSerialNumberLength = setSerialNumber.Text.Length;
            
			modelGroup.Enabled = (serialNumberLength != 0);
			passwordGroup.Enabled = (serialNumberLength != 0);

            if (MainForm.Ignore_Security_Mode_Active)
            {
                manualUpgradeSelection.Enabled = (serialNumberLength != 0);
                upgradeGroup.Enabled = (serialNumberLength != 0);
                performUpgrade.Enabled = (manualUpgradeSelection.SelectedIndex > 0) & (communicationMode == ECommunicationMode.DETECT);
            }
            else
            {
                // Outside ignore-security mode, the upgrade group opens only once a code has
                // resolved to a model.
                upgradeGroup.Enabled = (newModelAllowed != null);
                performUpgrade.Enabled = (communicationMode == ECommunicationMode.DETECT);
            }

            setSerialNumberGroup.Enabled = ((serialNumberLength != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active));
            performSetSerialNumber.Enabled = (setSerialNumberLength == SERIAL_NUMBER_LENGTH) & (communicationMode == ECommunicationMode.DETECT);

            // The combo is synced from lastLcd only while its group is disabled, so on each idle
            // pass the user's choice in an enabled group is left alone. The copy happens before
            // the group is enabled, so the first enabled view shows the detected LCD.
            if (!lcdGroup.Enabled)
            {
                if (lastLcd == ELcd.LCD_9626)
                    lcdSelection.SelectedIndex = 0;
                else
                    lcdSelection.SelectedIndex = 1;
            }
            lcdGroup.Enabled = ((serialNumberLength != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active));

            // Same sync rule as the LCD combo, using lastBattery.
            if (!batteryGroup.Enabled)
            {
                if (lastBattery == EBattery.CAPACITY_250)
                    batterySelection.SelectedIndex = 0;
                else
                    batterySelection.SelectedIndex = 1;
            }
            batteryGroup.Enabled = ((serialNumberLength != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active));
        }

        /// <summary>
        /// Fills the drop-down with a placeholder at index 0 (empty codes, level -1), then the 35X,
        /// 350L, 350 and 352 models; the 354 and 4448 models are not offered. Exceptions while
        /// adding are ignored, EndUpdate always runs, and index 0 is selected with one drop-down
        /// row per item.
        /// </summary>
        private void PopulateManualSelection()
        {
            ComboBoxItemCollection items = manualUpgradeSelection.Properties.Items;
            items.Clear();

            try
            {
                items.BeginUpdate();
                items.Add(new ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRGeneral.SelectRequiredModel, String.Empty, String.Empty, -1)));
                items.Add(new ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel35x.Model35X, MODEL_35X, MODEL_ID_35X, LEVEL_NUMBER_35X)));
                items.Add(new ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel35x.Model350Lite, MODEL_350_LITE, MODEL_ID_350_LITE, LEVEL_NUMBER_350_LITE)));
                items.Add(new ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel35x.Model350, MODEL_350, MODEL_ID_350, LEVEL_NUMBER_350)));
                items.Add(new ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel35x.Model352, MODEL_352, MODEL_ID_352, LEVEL_NUMBER_352)));
            }

            catch (System.Exception)
            {

            }

            finally
            {
                items.EndUpdate();
            }

            if (items.Count > 0)
            {
                manualUpgradeSelection.SelectedIndex = 0;
                manualUpgradeSelection.Properties.DropDownRows = items.Count;
            }
        }

        private void manualUpgradeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 is the placeholder and -1 means nothing is selected; both leave
            // newModelAllowed unchanged.
            if (manualUpgradeSelection.SelectedIndex < 1)
            {
                return;
            }

            Model model = manualUpgradeSelection.SelectedItem as Model;
            if (model != null)
            {
                newModelAllowed = model.ModelText;
            }
        }

        /// <summary>
        /// Disposes the designer container only when disposing is true, then lets the base class
        /// dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code 

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.manualUpgradeSelection = new DevExpress.XtraEditors.ComboBoxEdit();
            this.setSerialNumberGroup = new DevExpress.XtraEditors.GroupControl();
            this.performSetSerialNumber = new DevExpress.XtraEditors.SimpleButton();
            this.setSerialNumber = new DevExpress.XtraEditors.TextEdit();
            this.lcdGroup = new DevExpress.XtraEditors.GroupControl();
            this.lcdSelection = new DevExpress.XtraEditors.ComboBoxEdit();
            this.performSetLcdSelection = new DevExpress.XtraEditors.SimpleButton();
            this.batteryGroup = new DevExpress.XtraEditors.GroupControl();
            this.batterySelection = new DevExpress.XtraEditors.ComboBoxEdit();
            this.performSetBatterySelection = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.serialNumberGroup)).BeginInit();
            this.serialNumberGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.serialNumber.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordGroup)).BeginInit();
            this.passwordGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.password.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.upgradeGroup)).BeginInit();
            this.upgradeGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.upgradePath.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelGroup)).BeginInit();
            this.modelGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.model.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.manualUpgradeSelection.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.setSerialNumberGroup)).BeginInit();
            this.setSerialNumberGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.setSerialNumber.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lcdGroup)).BeginInit();
            this.lcdGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lcdSelection.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.batteryGroup)).BeginInit();
            this.batteryGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.batterySelection.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // serialNumber
            // 
            this.serialNumber.EditValueChanged += new System.EventHandler(this.serialNumber_EditValueChanged);
            // 
            // password
            // 
            this.password.EditValueChanged += new System.EventHandler(this.password_EditValueChanged);
            // 
            // upgradeGroup
            // 
            this.upgradeGroup.Controls.Add(this.manualUpgradeSelection);
            this.upgradeGroup.Controls.SetChildIndex(this.performUpgrade, 0);
            this.upgradeGroup.Controls.SetChildIndex(this.upgradePath, 0);
            this.upgradeGroup.Controls.SetChildIndex(this.manualUpgradeSelection, 0);
            // 
            // performUpgrade
            // 
            this.performUpgrade.Click += new System.EventHandler(this.performUpgrade_Click);
            // 
            // manualUpgradeSelection
            // 
            this.manualUpgradeSelection.Location = new System.Drawing.Point(389, 30);
            this.manualUpgradeSelection.Name = "manualUpgradeSelection";
            this.manualUpgradeSelection.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.manualUpgradeSelection.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.manualUpgradeSelection.Size = new System.Drawing.Size(118, 20);
            this.manualUpgradeSelection.TabIndex = 3;
            this.manualUpgradeSelection.Visible = false;
            // 
            // setSerialNumberGroup
            // 
            this.setSerialNumberGroup.Controls.Add(this.performSetSerialNumber);
            this.setSerialNumberGroup.Controls.Add(this.setSerialNumber);
            this.setSerialNumberGroup.Location = new System.Drawing.Point(3, 262);
            this.setSerialNumberGroup.Name = "setSerialNumberGroup";
            this.setSerialNumberGroup.Size = new System.Drawing.Size(138, 77);
            this.setSerialNumberGroup.TabIndex = 13;
            this.setSerialNumberGroup.Text = "Serial number";
            // 
            // performSetSerialNumber
            // 
            this.performSetSerialNumber.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.performSetSerialNumber.Location = new System.Drawing.Point(58, 49);
            this.performSetSerialNumber.Name = "performSetSerialNumber";
            this.performSetSerialNumber.Size = new System.Drawing.Size(75, 23);
            this.performSetSerialNumber.TabIndex = 11;
            this.performSetSerialNumber.Text = "Set";
            this.performSetSerialNumber.Click += new System.EventHandler(this.performSetSerialNumber_Click);
            // 
            // setSerialNumber
            // 
            this.setSerialNumber.Location = new System.Drawing.Point(5, 23);
            this.setSerialNumber.Name = "setSerialNumber";
            this.setSerialNumber.Size = new System.Drawing.Size(128, 20);
            this.setSerialNumber.TabIndex = 1;
            // 
            // lcdGroup
            // 
            this.lcdGroup.Controls.Add(this.lcdSelection);
            this.lcdGroup.Controls.Add(this.performSetLcdSelection);
            this.lcdGroup.Location = new System.Drawing.Point(147, 262);
            this.lcdGroup.Name = "lcdGroup";
            this.lcdGroup.Size = new System.Drawing.Size(158, 77);
            this.lcdGroup.TabIndex = 14;
            this.lcdGroup.Text = "LCD selection";
            // 
            // lcdSelection
            // 
            this.lcdSelection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lcdSelection.Location = new System.Drawing.Point(5, 23);
            this.lcdSelection.Name = "lcdSelection";
            this.lcdSelection.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lcdSelection.Properties.Items.AddRange(new object[] {
            "96 by 26 pixels",
            "100 by 32 pixels"});
            this.lcdSelection.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.lcdSelection.Size = new System.Drawing.Size(148, 20);
            this.lcdSelection.TabIndex = 15;
            // 
            // performSetLcdSelection
            // 
            this.performSetLcdSelection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.performSetLcdSelection.Location = new System.Drawing.Point(78, 48);
            this.performSetLcdSelection.Name = "performSetLcdSelection";
            this.performSetLcdSelection.Size = new System.Drawing.Size(75, 23);
            this.performSetLcdSelection.TabIndex = 1;
            this.performSetLcdSelection.Text = "Set";
            this.performSetLcdSelection.Click += new System.EventHandler(this.performSetLcdSelection_Click);
            // 
            // batteryGroup
            // 
            this.batteryGroup.Controls.Add(this.batterySelection);
            this.batteryGroup.Controls.Add(this.performSetBatterySelection);
            this.batteryGroup.Location = new System.Drawing.Point(311, 262);
            this.batteryGroup.Name = "batteryGroup";
            this.batteryGroup.Size = new System.Drawing.Size(158, 77);
            this.batteryGroup.TabIndex = 15;
            this.batteryGroup.Text = "Battery";
            // 
            // batterySelection
            // 
            this.batterySelection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.batterySelection.Location = new System.Drawing.Point(5, 23);
            this.batterySelection.Name = "batterySelection";
            this.batterySelection.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.batterySelection.Properties.Items.AddRange(new object[] {
            "250mAH",
            "330mAH"});
            this.batterySelection.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.batterySelection.Size = new System.Drawing.Size(148, 20);
            this.batterySelection.TabIndex = 15;
            // 
            // performSetBatterySelection
            // 
            this.performSetBatterySelection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.performSetBatterySelection.Location = new System.Drawing.Point(78, 48);
            this.performSetBatterySelection.Name = "performSetBatterySelection";
            this.performSetBatterySelection.Size = new System.Drawing.Size(75, 23);
            this.performSetBatterySelection.TabIndex = 1;
            this.performSetBatterySelection.Text = "Set";
            this.performSetBatterySelection.Click += new System.EventHandler(this.performSetBatterySelection_Click);
            // 
            // Cel35xUpdateControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.batteryGroup);
            this.Controls.Add(this.lcdGroup);
            this.Controls.Add(this.setSerialNumberGroup);
            this.Name = "Cel35xUpdateControl";
            this.Size = new System.Drawing.Size(518, 343);
            this.Controls.SetChildIndex(this.upgradeGroup, 0);
            this.Controls.SetChildIndex(this.passwordGroup, 0);
            this.Controls.SetChildIndex(this.instrumentSubTitle, 0);
            this.Controls.SetChildIndex(this.serialNumberGroup, 0);
            this.Controls.SetChildIndex(this.modelGroup, 0);
            this.Controls.SetChildIndex(this.instrumentImage, 0);
            this.Controls.SetChildIndex(this.instrumentTitle, 0);
            this.Controls.SetChildIndex(this.setSerialNumberGroup, 0);
            this.Controls.SetChildIndex(this.lcdGroup, 0);
            this.Controls.SetChildIndex(this.batteryGroup, 0);
            ((System.ComponentModel.ISupportInitialize)(this.serialNumberGroup)).EndInit();
            this.serialNumberGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.serialNumber.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordGroup)).EndInit();
            this.passwordGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.password.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.upgradeGroup)).EndInit();
            this.upgradeGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.upgradePath.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelGroup)).EndInit();
            this.modelGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.model.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.manualUpgradeSelection.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.setSerialNumberGroup)).EndInit();
            this.setSerialNumberGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.setSerialNumber.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lcdGroup)).EndInit();
            this.lcdGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lcdSelection.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.batteryGroup)).EndInit();
            this.batteryGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.batterySelection.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
