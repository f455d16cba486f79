using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;

using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.ResourceModel;
using MelreRen.EncodingModel;
using MelreRen.SecurityModel;
using MelreRen.ConversionModel;
using MelreRen.IniFileModel;
using MelreRen.SerialPortModel;

namespace MelreRen.InstrumentUpdateModel.VapexUpdateModel
{
    /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/*' />

    public class VapexUpdateControl : BaseInstrumentUpdateControl
    {
        /// <summary>
        /// Number of characters the authorisation code must reach before DetermineNewModel is
        /// tried.
        /// </summary>
        public const int PASSWORD_LENGTH = 6;
        #region Private constants

        /// VID CDC PORT
        private const string VID = "1781";
        // PID
        private const string PID = "0F1C";
        // Command sent to VAPEX to get serial number
        private const string GET_SERIAL_NUMBER_CMD = "<3()>";
        // Command sent to VAPEX to set serial number
        private const string SET_SERIAL_NUMBER_CMD = "<3({0})>";
        // Command sent to VAPEX to get model
        private const string GET_MODEL_CMD = "<4()>";
        // Command sent to VAPEX to set model
        private const string SET_MODEL_CMD = "<4({0})>";
        // Command sent to VAPEX to set password
        private const string SET_PASSWORD_CMD = "<20({0})>";
        // Command text to enable flash writing
        private const string PASSWORD = "99673551";
        // Result text of command that was successful
        private const string RESULT_OK = "OK";
        // Result text of command that was unsuccessful
        private const string RESULT_ERR = "ERR,";

        #endregion

        #region Public constants

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="DEFAULT_SETTINGS"]/*' />
        public const string DEFAULT_SETTINGS = "COM1,Y";

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="COMMAND_TERMINATION"]/*' />
        public const string COMMAND_TERMINATION = "\r";
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="GLSERIAL_COMMAND"]/*' />
        public const string GLSERIAL_COMMAND = "glserial";
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="GDATA_COMMAND"]/*' />
        public const string GDATA_COMMAND = "gdata(";
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="GMODEL_COMMAND"]/*' />
        public const string GMODEL_COMMAND = "gmodel";
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="GTESTZL_COMMAND"]/*' />
        public const string GTESTZL_COMMAND = "gtestzl";
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="COMMAND_OPEN_BRACKET"]/*' />
        public const string COMMAND_OPEN_BRACKET = "(";
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="COMMAND_CLOSE_BRACKET"]/*' />
        public const string COMMAND_CLOSE_BRACKET = ")";
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="COMMAND_DELIMITER"]/*' />
        public const string COMMAND_DELIMITER = ",";

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="MAX_PACKET_SIZE"]/*' />
        public const int MAX_PACKET_SIZE = 69;

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="SYNC_BYTE"]/*' />
        public const byte SYNC_BYTE = 0x54;

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="ACK_BYTE"]/*' />
        public const byte ACK_BYTE = 0x01;
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="ACK_RESPONSE_BYTE"]/*' />
        public const byte ACK_RESPONSE_BYTE = 0x02;
        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Constant[@name="NACK_RESPONSE_BYTE"]/*' />
        public const byte NACK_RESPONSE_BYTE = 0x03;

        #endregion

        #region Protected fields

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Class[@name="VapexUpdateControl"]/Field[@name="port"]/*' />
        protected SerialPortModel.SerialPort port;

        #endregion

        #region Private fields

        // Model number of a level 0 instrument, having minimum functionality
        private const string MODEL_VAPEX_STD = "Vapex Std";
        // Model number of a level 2 meter, having maximum functionality
        private const string MODEL_VAPEX_PRO = "Vapex Pro";
        // Model number of a level 0 instrument, having minimum functionality
        private const string MODEL_ID_VAPEX_STD = "0";
        // Model number of a level 2 meter, having maximum functionality
        private const string MODEL_ID_VAPEX_PRO = "2";
        // Level number of a level 0 instrument, having minimum functionality
        private const int LEVEL_NUMBER_VAPEX_STD = 0;
        // Level number of a level 2 instrument, having full functionality
        private const int LEVEL_NUMBER_VAPEX_PRO = 2;

        #endregion

        #region Public fields

        /// <summary>
        /// Public and writable, unlike the constants. Both the serial number read check and the Set
        /// button use it.
        /// </summary>
        public int SERIAL_NUMBER_LENGTH = 7;

        #endregion

        #region Private fields

        /// <summary>
        /// Indexed by level number. Entries 1 and 3 are null so that Pro sits at index 2, in line
        /// with LEVEL_NUMBER_VAPEX_PRO.
        /// </summary>
        private static string[] MODELS = new string[] {
                                                        MODEL_VAPEX_STD,
                                                        null,
                                                        MODEL_VAPEX_PRO,
                                                        null
                                                    };

        #endregion

        #region Protected fields

        /// <summary>
        /// Holds the port settings that are read from and written to the ini file. DetectInstrument
        /// copies them into each new port.
        /// </summary>
        protected SerialPortModel.SerialPort iniPort = new SerialPortModel.SerialPort();

        #endregion

        #region Private components declarations

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.ComboBoxEdit manualUpgradeSelection;
        private DevExpress.XtraEditors.GroupControl setSerialNumberGroup;
        private DevExpress.XtraEditors.SimpleButton performSetSerialNumber;
        private DevExpress.XtraEditors.TextEdit setSerialNumber;

        #endregion

        #region Public Functions

        #region Constructors

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="VapexUpdateControl"]/*' />
        public VapexUpdateControl()
            : base()
        {
            InitializeComponent();

            // The taller layout makes room for the serial number group, which only engineering and
            // distributor modes show.
            if (MainForm.Engineering_Mode_Active) 
            { 
                defaultHeight = 435; 
            }
            else if (MainForm.Distributor_Mode_Active)
            {
                defaultHeight = 435;
            }
            else
            { 
                defaultHeight = 345; 
            }

            instrumentType = EInstrument.VAPEX;
            instrumentTitle.Text = Strings.SRVapex.InstrumentTitle;
            instrumentSubTitle.Text = Strings.SRVapex.InstrumentSubTitle;

            Bitmap b = Resource.GetBitmap("Bitmaps.Vapex_64x64.png");
            if (b != null) { instrumentImage.Image = b; }

            if (!MainForm.Engineering_Mode_Active & !MainForm.Distributor_Mode_Active)
            {
                setSerialNumberGroup.Visible = false;
            }


            // In this mode a combo box takes the place and size of the upgrade path box, so the
            // target model is picked from a list instead of coming from a code.
            if (MainForm.Ignore_Security_Mode_Active)
            {
                upgradePath.Visible = false;
                manualUpgradeSelection.Visible = true;

                manualUpgradeSelection.Location = upgradePath.Location;
                manualUpgradeSelection.Size = upgradePath.Size;

                PopulateManualSelection();
            }

            serialNumber.Text = String.Empty;

            // serialNumber is empty at this point, so the model and code groups start disabled.
            OnIdle();

            // Open the communications as they are stored in the ini file, if there are any
            CommunicationSettings = IniFile.ReadString("vapex", "communicationSettings", DEFAULT_SETTINGS).Split(new char[] { ',' });            
        }

        #endregion

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Property[@name="IsSerial"]/*' />
        public override bool IsSerial
        {
            get { return false; }
        }

        #region ICommunicate Members

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Property[@name="CommunicationSettings"]/*' />
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override string[] CommunicationSettings
        {
            // A new array is built on each call, in the same order that WriteIniFile joins and the
            // setter reads.
            get { return new string[] { iniPort.PortName, iniPort.AutoDetectUsb }; }
            // value needs at least two entries: the port name, then the USB auto-detect flag. The
            // default "COM1,Y" gives port COM1 and flag "Y". Infrared is always switched off.
            set
            {
                if (value[0] != iniPort.PortName) { iniPort.PortName = value[0]; }
                iniPort.AutoDetectUsb = value[1];
                iniPort.infraRed = false;
            }
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="SendCommand"]/*' />
        public bool SendCommand(string command, bool waitForReply, out string reply, out bool ackReply)
        {
            bool success = false;

            reply = null;
            ackReply = false;

            // Build the command block
            byte[] block = BuildCommand(command);

            if (port.Open())
            {
                // Send the command
                if (SendBuffer(block))
                {
                    success = true;

                    // Wait for the reply
                    if (waitForReply)
                    {
                        // Read block back
                        byte[] bufferOut = ReadReply();

                        if (bufferOut != null && CheckBlock(ref bufferOut))
                        {
                            // Check for proper command acknowledgement (this is not a response to the instruction, but an inital acknowledgement)
                            if (bufferOut[1] == ACK_RESPONSE_BYTE)
                            {
                                ackReply = true;

                                // Extract the reply
                                reply = GetStringFromBuffer(ref bufferOut);
                            }
                            else 
                            { 
                                ackReply = false; 
                            }
                        }
                    }
                }

                port.Close();
            }

            return success;
        }

        /// <summary>
        /// Returns the text between the first '(' and the last ')', so any brackets inside the data
        /// are kept. Example: "&lt;3(1234567)&gt;" gives "1234567", and "&lt;4()&gt;" gives an
        /// empty string. Null when the reply is null, a bracket is missing, or ')' comes before
        /// '('.
        /// </summary>
        public string ExtractDataText(string reply)
        {
            string dataText = null;
            if (reply != null)
            {
                // Check the response for a valid response
                int open = reply.IndexOf('(');
                int close = reply.LastIndexOf(')');

                // Check format of command returned is the same
                if (open >= 0 && close >= 0 && open < close)
                {
                    // Extract the reply data without the command (open/close bracket data)
                    dataText = reply.Substring(open + 1, close - open - 1);
                }
            }

            return dataText;
        }

        private void performSetSerialNumber_Click(object sender, EventArgs e)
        {
            communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="ReadSerialNumber"]/*' />
        public string ReadSerialNumber()
        {
            string serialNumber = null;

            if (!port.Open())
            {
                return null;
            }

            port.WriteString(GET_SERIAL_NUMBER_CMD);

            // Allow the instrument time to process the command
            Thread.Sleep(100);

            // Read back response, reads whole line back from instrument, which may also contain extra previous response
            string reply = port.ReadString();

            // Extract the pertinent part of the response containing the data required
            reply = ExtractDataText(reply);

            if (reply != null && !reply.Contains(RESULT_ERR) && reply.Length == SERIAL_NUMBER_LENGTH)
            {
                serialNumber = reply;
            }

            port.Close();

            return serialNumber;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="WriteSerialNumber"]/*' />
        public bool WriteSerialNumber()
        {
            bool success = false;

            if (!port.Open())
            {
                return false;
            }

            string cmdline = string.Format(SET_SERIAL_NUMBER_CMD, setSerialNumber.Text);
            port.WriteString(cmdline);

            // Allow the instrument time to process the command
            Thread.Sleep(100);

            // Read back response, reads whole line back from instrument, which may also contain extra previous response
            string reply = port.ReadString();

            // Extract the pertinent part of the response containing the data required
            reply = ExtractDataText(reply);

            if (reply != null && reply.Equals(RESULT_OK, StringComparison.OrdinalIgnoreCase))
            {
                success = true;
            }

            port.Close();

            return success;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="serialNumberUpdate"]/*' />
        protected override EUpgrade SerialNumberUpdate()
        {
            EDetection found = EDetection.FOUND_NO;
            EUpgrade returnValue = EUpgrade.FAILURE;

            if (port.Open())
            {
                // read the serial number from the device
                string lastReportedSerialNumber = ReadSerialNumber();
                if (lastReportedSerialNumber != null)
                {
                    // Check we have the same serial number
                    if (lastReportedSerialNumber != lastSerialNumberDetected)
                    {
                        // Serial numbers are supposed to be the same
                        found = EDetection.FOUND_DIFFERENT;
                    }
                    else
                    {
                        found = EDetection.FOUND_SAME;
                    }
                }
                else
                {
                    found = EDetection.FOUND_NO;
                }

                if (found == EDetection.FOUND_SAME && WriteSerialNumber())
                {
                    returnValue = EUpgrade.SUCCESS;
                }

                port.Close();
            }

            return returnValue;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="WritePassword"]/*' />
        public string WritePassword()
        {
            // Build the command
            string cmdline = string.Format(SET_PASSWORD_CMD, PASSWORD);
            if (!port.Open())
            {
                return null;
            }

            // Send command to the instrument to set password
            port.WriteString(cmdline);

            // Allow the instrument time to process the command
            Thread.Sleep(100);

            // Read back response, reads whole line back from instrument, which may also contain extra previous response
            string reply = port.ReadString();

            // Extract the pertinent part of the response containing the data required
            reply = ExtractDataText(reply);

            return reply;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="ReadModel"]/*' />
        public string ReadModel()
        {
            if (!port.Open())
            {
                return null;
            }

            // Send command to the instrument 
            port.WriteString(GET_MODEL_CMD);

            // Allow the instrument time to process the command
            Thread.Sleep(100);

            // Read back response, reads whole line back from instrument, which may also contain extra previous response
            string reply = port.ReadString();

            // Extract the pertinent part of the response containing the data required
            reply = ExtractDataText(reply);

            port.Close();

            return reply;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="WriteModel"]/*' />
        public bool WriteModel()
        {
            bool success = false;

            if (!port.Open())
            {
                return false;
            }

            string cmdline = string.Format(SET_MODEL_CMD, newModelAllowed);
            port.WriteString(cmdline);

            // Allow the instrument time to process the command
            Thread.Sleep(100);

            // Read back response, reads whole line back from instrument, which may also contain extra previous response
            string reply = port.ReadString();

            // Extract the pertinent part of the response containing the data required
            reply = ExtractDataText(reply);

            if (reply != null && reply.Equals(RESULT_OK, StringComparison.OrdinalIgnoreCase))
            {
                success = true;
            }

            port.Close();

            return success;
        }

        #endregion

        #endregion

        #region Private Functions

        /// <summary>
        /// Frames a command as SYNC, ACK_BYTE, a header byte of 0x40 | size code, the data padded
        /// to the chosen block size, and then a two-byte CRC. The command must be at most 64
        /// characters so that the data and CRC fit the 69-byte packet (3 + 64 + 2). Example:
        /// "&lt;3()&gt;" has 5 characters, so the block size is 5, the header is 0x45 and 10 bytes
        /// are sent.
        /// </summary>
        private byte[] BuildCommand(string command)
        {
            // Calculating minimum block size
            int blockSizeMin = CalcBlockSizeMin(command.Length);

            // Create byte array buffer to return
            byte[] buffer = new byte[MAX_PACKET_SIZE];

            Array.Clear(buffer, 0, buffer.Length);

            /*
             *	Protocol used is (SYNC:ACK_BYTE:Header:blockSizeMin characters:CRC)
             */
            // Preparing block
            buffer[0] = SYNC_BYTE;
            buffer[1] = ACK_BYTE;
            buffer[2] = (byte)(0x40 | CalcBlockSizeCode(blockSizeMin));

            int index = 3;

            // Fill buffer with command
            foreach (char c in command)
            {
                // Each char is narrowed to its low 8 bits, so only single-byte characters go out
                // unchanged.
                buffer[index++] = (byte)c;
            }
            // Calculate CRC (Cyclic Redundancy Check) on the data stored in the 
			// buffer
            ushort crc = Crc.CalculateCRC(ref buffer, 1, (ushort)(blockSizeMin + 2));

            // High byte first, which is the order CheckBlock reassembles.
            buffer[blockSizeMin + 3] = (byte)(crc >> 8);    // MSB Part
            buffer[blockSizeMin + 4] = (byte)crc;           // LSB Part

            // Copy the data from the buffer we need
            byte[] blockBuffer = new byte[blockSizeMin + 5];
            Array.Copy(buffer, 0, blockBuffer, 0, blockBuffer.Length);

            return blockBuffer;
        }

        /// <summary>
        /// Returns minmium block size required to store supplied size of data
        /// </summary>
        /// <param name="length">size of data for minimum block size</param>
        /// <returns>Minimum block size required to store data</returns>
        private byte CalcBlockSizeMin(int length)
        {
            //
            // We try to reduce the size of data being transmitted as this process
            // was too slow if just sending 64bytes/69bytes
            //
            byte blockSizeMin;
            // Up to 8 bytes are sent at their exact size, and longer commands are rounded up to
            // 16, 32 or 64. Example: 20 characters give a 32-byte block. Each size returned must
            // map through CalcBlockSizeCode and CalcBufferBlockSize back to itself, or the reader
            // expects the wrong length.
            if (length <= 8)
            {
                blockSizeMin = (byte)length;
            }
            else
                if (length < 16)
                {
                    blockSizeMin = 16;
                }
                else
                    if (length <= 32)
                    {
                        blockSizeMin = 32;
                    }
                    else
                    {
                        blockSizeMin = 64;
                    }

            return blockSizeMin;
        }

        /// <summary>
        /// Returns the code used for the block
        /// </summary>
        /// <param name="length">Size of the block</param>
        /// <returns>Code to be used to identify block size</returns>
        private byte CalcBlockSizeCode(int length)
        {
            //
            // We try to reduce the size of data being transmitted as this process
            // was too slow if just sending 64bytes/69bytes
            //
            byte blockSizeCode;
            // Codes 0 to 8 are literal sizes, and 9, 10 and 11 stand for 16, 32 and 64. The code
            // sits in the low nibble of the header byte, so it must stay below 16.
            if (length <= 8)
            {
                blockSizeCode = (byte)length;
            }
            else
                if (length <= 16)
                {
                    blockSizeCode = 9;
                }
                else
                    if (length <= 32)
                    {
                        blockSizeCode = 10;
                    }
                    else
                    {
                        blockSizeCode = 11;
                    }

            return blockSizeCode;
        }

        /// <summary>
        /// Returns the size of block from the block size code given
        /// </summary>
        /// <param name="blockSizeCode">Code used to convey size of block</param>
        /// <returns>Byte storing size of block</returns>
        private int CalcBufferBlockSize(byte blockSizeCode)
        {
            // Only want lower nibble for the size we need
            blockSizeCode &= 0xF;

            // The upper nibble carries the 0x40 set by BuildCommand and is ignored. Codes 12 to 15
            // are treated as 64. Example: header 0x49 gives code 9, a 16-byte data area and a
            // 21-byte block.
            byte blockSize;
            if (blockSizeCode <= 8)
            {
                blockSize = blockSizeCode;
            }
            else if (blockSizeCode == 9)
            {
                blockSize = 16;
            }
            else if (blockSizeCode == 10)
            {
                blockSize = 32;
            }
            else
            {
                blockSize = 64;
            }

            return blockSize;
        }

        /// <summary>
        /// Accepts a block only when it holds the 3-byte prefix, the full data area named by its
        /// header and both CRC bytes, and when the CRC over that span matches. Bytes past length +
        /// 5 are not examined.
        /// </summary>
        private bool CheckBlock(ref byte[] buffer)
        {
            if (buffer == null)
            {
                return false;
            }

            if (buffer.Length < 3)
            {
                return false;
            }

            // Deterine the lock size from the block header
            int length = CalcBufferBlockSize(buffer[2]);
            if (buffer.Length < length + 5)
            {
                return false;
            }

            // Calc CRC
            ushort crc = Crc.CalculateCRC(ref buffer, 1, (ushort)(length + 2));

            // Get expected CRC data
            ushort bufferCrc = (ushort)((buffer[length + 3] << 8) | buffer[length + 4]);

            // Check if they differ
            if (crc != bufferCrc)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the block, then waits up to 5 s (50,000,000 ticks) for the port's transmit queue
        /// to empty before the caller reads a reply or closes the port.
        /// </summary>
        private bool SendBuffer(byte[] buffer)
        {
            // Send data
            port.WriteBinary(buffer);

            // set up the timeout
            long waitTime = DateTime.Now.Ticks + 50000000;

            while (DateTime.Now.Ticks < waitTime)
            {
                // exit early if there are no more chars to be sent
                if (port.BytesUsedTQ <= 0) { break; }

                Thread.Sleep(0);	// Yield to other apps if we are idling in a loop.
            }

            return true;
        }

        /// <summary>
        /// Returns the whole data area named by the header, with only trailing spaces trimmed.
        /// Returns null if the buffer is shorter than the header says.
        /// </summary>
        private string GetStringFromBuffer(ref byte[] buffer)
        {
            // Deterine the lock size from the block header
            int length = CalcBufferBlockSize(buffer[2]);
            if (buffer.Length < length + 5)
            {
                return null;
            }

            // Get the data from the buffer
            byte[] textBuffer = new byte[length];
            Array.Copy(buffer, 3, textBuffer, 0, length);

            // Convert the string to text
            return Conversion.ByteArrayToString(textBuffer).TrimEnd(new char[] { ' ' });
        }

        /// <summary>
        /// Collects bytes until the length announced by the header has arrived, or until 0.3 s
        /// (3,000,000 ticks of 100 ns) has passed. Until the third byte arrives, the target is the
        /// whole 69-byte packet. Returns a copy cut to the announced block length, so anything read
        /// beyond it is dropped. Returns null on timeout.
        /// </summary>
        private byte[] ReadReply()
        {
            try
            {
                int totalLength = 0;
                byte[] buffer = new byte[MAX_PACKET_SIZE];
                int minLength = buffer.Length;
                bool success = false;
                bool doCheckBlock = true;

                Array.Clear(buffer, 0, buffer.Length);

                //
                // Keep reading data until we 
                // a) get enough data to have a valid block OR, we get to MAXPACKETSIZE
                // b) 0.3 second timeout
                //
                long expire = DateTime.Now.Ticks + 3000000;
                while (DateTime.Now.Ticks < expire)
                {
                    byte[] data = port.ReadBinary();
                    if (data != null)
                    {
                        // This should stop unexpected problems with array indexing in the next copy
                        int length = Math.Min(buffer.Length - totalLength, data.Length);

                        // Copy data obtained from the port
                        Array.Copy(data, 0, buffer, totalLength, length);
                        totalLength += length;

                        if (totalLength >= 3)
                        {
                            if (doCheckBlock)
                            {
                                // Worked out once, from the first header byte seen. A header of
                                // 0x45 sets the target to 10 bytes.
                                minLength = CalcBufferBlockSize(buffer[2]) + 5;
                                doCheckBlock = false;
                            }
                        }

                        if (totalLength >= minLength)
                        {
                            // success
                            success = true;
                            break;
                        }
                    }

                    if (totalLength >= buffer.Length)
                    {
                        break;
                    }

                    Thread.Sleep(0);	// Yield to other apps if we are idling in a loop.
                }

                byte[] bufferOut = null;
                if (success)
                {
                    bufferOut = new byte[minLength];
                    Array.Copy(buffer, 0, bufferOut, 0, bufferOut.Length);
                }

                return bufferOut;
            }
            catch (Exception)
            {
            }

            return null;
        }

        #endregion

        #region Protected Functions

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="modelNoText"]/*' />
        protected override string GetModelText(string modelID)
        {
            // Matches the model names, not the numeric IDs. Null gives an empty string, and any
            // other text gives the localised Unknown.
            if (modelID == null)
            {
                return string.Empty;
            }

            string returnValue = string.Empty;

            switch (modelID)
            {
                case MODEL_VAPEX_STD:
                    returnValue = Strings.SRVapex.Model_vapex_standard;
                    break;

                case MODEL_VAPEX_PRO:
                    returnValue = Strings.SRVapex.Model_vapex_pro;
                    break;

                default:
                    returnValue = Strings.SRGeneral.Unknown;
                    break;
            }

            return returnValue;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="UpgradePath"]/*' />
        protected override string UpgradePath
        {
            get
            {
                // Empty until both the detected and the target model are known. Otherwise both are
                // shown through GetModelText, around the localised delimiter.
                if (lastModelDetected == null | newModelAllowed == null)
                {
                    return string.Empty;
                }
                else
                {
                    return GetModelText(lastModelDetected) + " " + Strings.SRGeneral.UpgradeDelimiter + " " + GetModelText(newModelAllowed);
                }
            }
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="determineNewModel"]/*' />
        protected override string DetermineNewModel()
        {
            uint serialNumber;
            // The serial number is read as hexadecimal. Example: "00000FF" parses as 255.
            if (!uint.TryParse(lastSerialNumberDetected, NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out serialNumber))
            {
                return null;
            }

            uint enteredPassword;
            // The code is read as a plain integer, so leading zeros are lost. "001234" compares as
            // 1234.
            if (!uint.TryParse(password.Text, out enteredPassword))
            {
                return null;
            }

            for (int i = 0; i < MODELS.Length; i++)
            {
                for (int j = 0; j < MODELS.Length; j++)
                {
                    if (i != j && SecurityModel.Tpseudll.VapexPump.GeneratePassword(serialNumber, j, i) == enteredPassword && lastModelDetected == MODELS[i])
                    {
                        return MODELS[j].ToString();
                    }
                }
            }

            return null;
        }

        #endregion

        #region Event Functions

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="serialNumber_EditValueChanged"]/*' />
        private void serialNumber_EditValueChanged(object sender, EventArgs e)
        {
            // An empty serial number means no instrument, so any code already entered is
            // discarded.
            if (serialNumber.Text.Length == 0)
            {
                instrumentSubTitle.Text = Strings.SRVapex.InstrumentSubTitle;
                password.Text = string.Empty;
            }
            else
            {
                instrumentSubTitle.Text = Strings.SRGeneral.EnterAuthorisationCode;
                password.Focus();
            }
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="password_EditValueChanged"]/*' />
        private void password_EditValueChanged(object sender, EventArgs e)
        {
            // Codes are only checked at exactly PASSWORD_LENGTH characters. Any other length
            // clears newModelAllowed and the upgrade path.
            if (password.Text.Length == PASSWORD_LENGTH)
            {
                newModelAllowed = DetermineNewModel();
            }
            else
            {
                newModelAllowed = null;
            }

            if (newModelAllowed != null)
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

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="DetectInstrument"]/*' />
        protected override EDetection DetectInstrument()
        {
            EDetection returnValue;

            List<string> portsAvailable = SerialPortModel.SerialPort.GetCDCPortNames(VID, PID);
            if (portsAvailable.Count < 1)
            {
                lastSerialNumberDetected = null;
                lastModelDetected = null;
                return EDetection.FOUND_NO;
            }
            
            // Any earlier port is closed and replaced, so each detection starts from the current
            // iniPort settings.
            if(port != null)
            {
                port.Close();
                port = null;
            }

            port = new SerialPortModel.SerialPort();
            // Only the first matching CDC port is used. Its name is stored in iniPort, so the port
            // actually found is the one WriteIniFile saves.
            iniPort.PortName = portsAvailable[0];
            port.PortName = iniPort.PortName;
            port.AutoDetectUsb = iniPort.AutoDetectUsb;
            port.infraRed = iniPort.infraRed;

            if (port.Open())
            {
                // read the serial number from the device
                string serialNumber = ReadSerialNumber();
                if (serialNumber != null)
                {
                    // An unchanged serial number gives FOUND_SAME without reading the model again
                    // or resending the password.
                    if (serialNumber != lastSerialNumberDetected)
                    {
                        // A new serial number leads to a model read and, when a model is read, the
                        // flash password, in that order, before the port is closed.
                        lastSerialNumberDetected = serialNumber;
                        lastModelDetected = ReadModel();

                        if (lastModelDetected == null)
                        {
                            lastSerialNumberDetected = null;
                            returnValue = EDetection.FOUND_NO;
                        }
                        else
                        {
                            returnValue = EDetection.FOUND_DIFFERENT;

                            // write the password to unlock the flash
                            WritePassword();
                        }
                    }
                    else
                    {
                        returnValue = EDetection.FOUND_SAME;
                    }
                }
                else
                {
                    lastSerialNumberDetected = null;
                    lastModelDetected = null;
                    returnValue = EDetection.FOUND_NO;
                }

                port.Close();
            }
            else
            {
                lastSerialNumberDetected = null;
                lastModelDetected = null;
                returnValue = EDetection.FOUND_NO;
            }
            return returnValue;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="UpgradeInstrument"]/*' />
        protected override EUpgrade UpgradeInstrument()
        {
            EDetection found = EDetection.FOUND_NO;
            EUpgrade returnValue = EUpgrade.FAILURE;

            // The same re-check as SerialNumberUpdate: the model is written only when the
            // instrument still reports the serial number read at detection.
            if (port.Open())
            {
                // read the serial number from the device
                string lastReportedSerialNumber = ReadSerialNumber();
                if (lastReportedSerialNumber != null)
                {
                    // Check we have the same serial number
                    if (lastReportedSerialNumber != lastSerialNumberDetected)
                    {
                        // Serial numbers are supposed to be the same
                        found = EDetection.FOUND_DIFFERENT;
                    }
                    else
                    {
                        found = EDetection.FOUND_SAME;
                    }
                }
                else
                {
                    found = EDetection.FOUND_NO;
                }

                if (found == EDetection.FOUND_SAME && WriteModel())
                {
                    returnValue = EUpgrade.SUCCESS;
                }

                port.Close();
            }

            return returnValue;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="WriteIniFile"]/*' />
        public override void WriteIniFile()
        {
            // Save the communications to configuration file
            IniFile.WriteString("vapex", "communicationSettings", String.Join(",", CommunicationSettings));
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="communicationProgressChanged"]/*' />
        protected override void CommunicationProgressChanged(ProgressChangedEventArgs e)
        {
            // e.UserState must be an ECommunicationProgress. Values not listed below have no
            // effect.
            switch ((ECommunicationProgress)e.UserState)
            {
                case ECommunicationProgress.FOUND_NO:
                    // Clearing serialNumber also fires serialNumber_EditValueChanged, which clears
                    // the code and restores the subtitle.
                    serialNumber.Text = String.Empty;
                    model.Text = String.Empty;
                    upgradePerformed = false;
                    break;

                case ECommunicationProgress.FOUND_DIFFERENT:
                    serialNumber.Text = lastSerialNumberDetected;
                    model.Text = GetModelText(lastModelDetected);
                    break;

                case ECommunicationProgress.UPGRADE_FAILED:
                    XtraMessageBox.Show(string.Format(Strings.SRVapex.UpgradeFailed, UpgradePath),
                                        Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error,
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;

                case ECommunicationProgress.UPGRADE_SUCCEEDED:
                    XtraMessageBox.Show(string.Format(Strings.SRVapex.UpgradeSuccess, UpgradePath),
                                        Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information,
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                    upgradePerformed = true;
                    break;

                case ECommunicationProgress.SERIAL_NUMBER_FAILED:
                    XtraMessageBox.Show(this, Strings.SRVapex.SerialNumberFailed ,
                                        Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error,
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    
					// The Set button is re-enabled after either serial number result so that
					// another attempt can be made.
					performSetSerialNumber.Enabled = true;
                    break;

                case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
                    XtraMessageBox.Show(this, Strings.SRVapex.SerialNumberSuccess,
                                        Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information,
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                    upgradePerformed = true;
                    performSetSerialNumber.Enabled = true;
                    break;
            }
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="performUpgrade_Click"]/*' />
        private void performUpgrade_Click(object sender, EventArgs e)
        {
            communicationMode = ECommunicationMode.UPGRADE;
        }

        /// <include file='MelreRen.InstrumentUpdateModel.Helpdoc' path='Documentation/Function[@name="onIdle"]/*' />
        public override void OnIdle()
        {
            int serialNumberLength = serialNumber.Text.Length;
            int setSerialNumberLength = setSerialNumber.Text.Length;

            modelGroup.Enabled = (serialNumberLength != 0);
            passwordGroup.Enabled = (serialNumberLength != 0);

            // If manual selection mode is enabled then disable normal upgrade group
            if (MainForm.Ignore_Security_Mode_Active)
            {
                manualUpgradeSelection.Enabled = (serialNumberLength != 0);
                upgradeGroup.Enabled = (serialNumberLength != 0);
                // Index 0 is the placeholder, so a real model must be chosen first.
                performUpgrade.Enabled = (manualUpgradeSelection.SelectedIndex > 0) & (communicationMode == ECommunicationMode.DETECT);
            }
            else
            {
                upgradeGroup.Enabled = (newModelAllowed != null);
                // Allowed only while in detection mode, which blocks a second upgrade request
                // while communication is under way.
                performUpgrade.Enabled = communicationMode == ECommunicationMode.DETECT;
            }

			setSerialNumberGroup.Enabled = (serialNumberLength != 0) && 
												(MainForm.Engineering_Mode_Active || 
												 MainForm.Distributor_Mode_Active);

            // The Set button needs a full-length entry and detection mode.
            performSetSerialNumber.Enabled = (setSerialNumberLength == SERIAL_NUMBER_LENGTH) && 
												communicationMode == ECommunicationMode.DETECT;
        }
        #endregion

        /// <summary>
        /// Populates the manual selection combo box with instrument types
        /// </summary>
        private void PopulateManualSelection()
        {
            // This is done ready for ignore security button on main form
            ComboBoxItemCollection collection = manualUpgradeSelection.Properties.Items;
            collection.Clear();

            try
            {
                collection.BeginUpdate();

                // Placeholder at index 0 with level -1. OnIdle and
                // manualUpgradeSelection_SelectedIndexChanged both treat index 0 as no choice.
                collection.Add(new ComboBoxItem(new Model(Strings.SRGeneral.SelectRequiredModel, "", "", -1)));

                collection.Add(new ComboBoxItem(new Model(Strings.SRVapex.Model_vapex_standard, 
                                                          MODEL_VAPEX_STD,
                                                          MODEL_ID_VAPEX_STD, 
                                                          LEVEL_NUMBER_VAPEX_STD)));

                collection.Add(new ComboBoxItem(new Model(Strings.SRVapex.Model_vapex_pro, 
                                                          MODEL_VAPEX_PRO, 
                                                          MODEL_ID_VAPEX_PRO, 
                                                          LEVEL_NUMBER_VAPEX_PRO)));

            }
            catch (Exception)
            {
            }
            finally
            {
                collection.EndUpdate();
            }

            if (collection.Count > 0)
            {
                manualUpgradeSelection.SelectedIndex = 0;
                // Shows every item without a scroll bar.
                manualUpgradeSelection.Properties.DropDownRows = collection.Count;
            }
        }
        /// 
        /// Event called when the selection changes in the manual upgrade selection control
        /// 
        private void manualUpgradeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing the placeholder leaves newModelAllowed as it was.
            if (manualUpgradeSelection.SelectedIndex < 1) { return; }

            Model item = manualUpgradeSelection.SelectedItem as Model;
            
            if (item != null)
            {
                newModelAllowed = item.ModelText;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            this.manualUpgradeSelection = new DevExpress.XtraEditors.ComboBoxEdit();
            this.setSerialNumberGroup = new DevExpress.XtraEditors.GroupControl();
            this.performSetSerialNumber = new DevExpress.XtraEditors.SimpleButton();
            this.setSerialNumber = new DevExpress.XtraEditors.TextEdit();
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
            this.upgradeGroup.Controls.SetChildIndex(this.manualUpgradeSelection, 0);
            this.upgradeGroup.Controls.SetChildIndex(this.performUpgrade, 0);
            this.upgradeGroup.Controls.SetChildIndex(this.upgradePath, 0);
            // 
            // performUpgrade
            // 
            this.performUpgrade.Click += new System.EventHandler(this.performUpgrade_Click);
            // 
            // manualUpgradeSelection
            // 
            this.manualUpgradeSelection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.manualUpgradeSelection.Location = new System.Drawing.Point(389, 30);
            this.manualUpgradeSelection.Name = "manualUpgradeSelection";
            this.manualUpgradeSelection.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.manualUpgradeSelection.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.manualUpgradeSelection.Size = new System.Drawing.Size(112, 20);
            this.manualUpgradeSelection.TabIndex = 2;
            this.manualUpgradeSelection.Visible = false;
            this.manualUpgradeSelection.SelectedIndexChanged += new System.EventHandler(this.manualUpgradeSelection_SelectedIndexChanged);
            // 
            // setSerialNumberGroup
            // 
            this.setSerialNumberGroup.Controls.Add(this.performSetSerialNumber);
            this.setSerialNumberGroup.Controls.Add(this.setSerialNumber);
            this.setSerialNumberGroup.Location = new System.Drawing.Point(3, 262);
            this.setSerialNumberGroup.Name = "setSerialNumberGroup";
            this.setSerialNumberGroup.Size = new System.Drawing.Size(138, 83);
            this.setSerialNumberGroup.TabIndex = 13;
            this.setSerialNumberGroup.Text = "Serial number";
            // 
            // performSetSerialNumber
            // 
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
            // Apex2UpdateControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.setSerialNumberGroup);
            this.Name = "Apex2UpdateControl";
            this.Size = new System.Drawing.Size(518, 349);
            this.Controls.SetChildIndex(this.upgradeGroup, 0);
            this.Controls.SetChildIndex(this.passwordGroup, 0);
            this.Controls.SetChildIndex(this.instrumentSubTitle, 0);
            this.Controls.SetChildIndex(this.serialNumberGroup, 0);
            this.Controls.SetChildIndex(this.modelGroup, 0);
            this.Controls.SetChildIndex(this.instrumentImage, 0);
            this.Controls.SetChildIndex(this.instrumentTitle, 0);
            this.Controls.SetChildIndex(this.setSerialNumberGroup, 0);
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
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
