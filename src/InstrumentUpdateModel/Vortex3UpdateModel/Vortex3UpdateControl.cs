/*
 * Drives a Vortex3 instrument over a USB CDC serial port as a WinForms control built on
 * BaseInstrumentUpdateControl, covering model upgrades and, in engineering or distributor mode,
 * writing a new serial number. DetectInstrument finds the port and reads the serial number and
 * model into lastSerialNumberDetected and lastModelDetected. The later upgrade and serial-number
 * steps re-read the serial number and compare it with those fields before writing anything. A
 * 6-digit authorisation code typed by the user is turned into newModelAllowed by
 * DetermineNewModel, which UpgradeInstrument then writes. Most exchanges open the port, write a
 * bracketed text command, wait 100 ms, keep only the text between the reply's parentheses and
 * close the port, while SendCommand uses a binary frame with sync byte, size code and CRC.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

using MelreRen.ResourceModel;
using MelreRen.IniFileModel;
using MelreRen.Strings;
using MelreRen.SerialPortModel;
using MelreRen.SecurityModel;
using MelreRen.EncodingModel;
using MelreRen.ConversionModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;

namespace MelreRen.InstrumentUpdateModel.Vortex3UpdateModel
{
    public class Vortex3UpdateControl : BaseInstrumentUpdateModel.BaseInstrumentUpdateControl
    {
        /// <summary>
        /// Number of digits the authorisation code must reach before password_EditValueChanged
        /// tries to derive an upgrade from it.
        /// </summary>
        public const int PASSWORD_LENGTH = 6;

        /// <summary>
        /// USB identifiers passed to SerialPort.GetCDCPortNames so that DetectInstrument only
        /// considers ports belonging to this instrument.
        /// </summary>
        private const string VID = "1781";
        private const string PID = "0F1D";

        /// <summary>
        /// Text commands sent with port.WriteString; the {0} placeholders are filled by
        /// string.Format with the new serial number, model or password.
        /// </summary>
        private const string GET_SERIAL_NUMBER_CMD = "<3()>";   // <3()>
        private const string SET_SERIAL_NUMBER_CMD = "<3({0})>";

        private const string GET_MODEL_CMD = "<4()>";   // <4()>
        private const string SET_MODEL_CMD = "<4({0})>";    // <4(0)>

        private const string SET_PASSWORD_CMD = "<20({0})>";

        /// <summary>
        /// Value written by WritePassword each time a different instrument is detected.
        /// </summary>
        private const string PASSWORD = "99673551";

        private const string RESULT_OK = "OK";
        /// <summary>
        /// Replies containing this text are rejected by ReadSerialNumber even when they are the
        /// expected length.
        /// </summary>
        private const string RESULT_ERR = "ERR,"; // ERR,Format 

        /// <summary>
        /// Fallback for the ini entry, split on commas into port name and auto-detect flag, so the
        /// setter receives the two elements it indexes.
        /// </summary>
        public const string DEFAULT_SETTINGS = "COM1,Y";

        public const string COMMAND_TERMINATION = "\r";
        public const string GLSERIAL_COMMAND = "glserial";
        public const string GDATA_COMMAND = "gdata(";
        public const string GMODEL_COMMAND = "gmodel";
        public const string GTESTZL_COMMAND = "gtestzl";
        public const string COMMAND_OPEN_BRACKET = "(";
        public const string COMMAND_CLOSE_BRACKET = ")";
        public const string COMMAND_DELIMITER = ",";

        /// <summary>
        /// Largest binary frame: 3 header bytes, at most 64 payload bytes and 2 CRC bytes, which is
        /// 69.
        /// </summary>
        public const int MAX_PACKET_SIZE = 69;
        public const byte SYNC_BYTE = 84;
        public const byte ACK_BYTE = 1;
        public const byte ACK_RESPONSE_BYTE = 2;
        public const byte NACK_RESPONSE_BYTE = 3;

        /// <summary>
        /// Connection used for all device traffic; DetectInstrument closes and recreates it on each
        /// detection, so it is null until the first detection finds a port.
        /// </summary>
        protected SerialPort port;

        /// <summary>
        /// Holds the persisted communication settings that are copied onto each new port; it
        /// outlives the recreated port.
        /// </summary>
        protected SerialPort iniPort = new SerialPort();

        /// <summary>
        /// Exact length a serial number must have, both in replies accepted by ReadSerialNumber and
        /// in the text OnIdle requires before enabling the Set button.
        /// </summary>
        public int SERIAL_NUMBER_LENGTH = 7;

        public Vortex3UpdateControl()
        {
            InitializeComponent();

            // Engineering and distributor modes need the taller layout because only they show the
            // serial-number group, which is hidden further down.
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

            instrumentType = EInstrument.VORTEX3;

            instrumentTitle.Text = SRVortex3.InstrumentTitle;
            instrumentSubTitle.Text = SRVortex3.InstrumentSubTitle;

            Bitmap bm = Resource.GetBitmap("Bitmaps.Vortex3_64x64.png");
            if (bm != null)
            {
                instrumentImage.Image = bm;
            }

            if (!MainForm.Engineering_Mode_Active && !MainForm.Distributor_Mode_Active)
            {
                setSerialNumberGroup.Visible = false;
            }

            // With security ignored, the combo box takes the place and size of the upgrade path
            // text, and the user picks the target model instead of entering a code.
            if (MainForm.Ignore_Security_Mode_Active)
            {
                upgradePath.Visible = false;
                manualUpgradeSelection.Visible = true;
                manualUpgradeSelection.Location = upgradePath.Location;
                manualUpgradeSelection.Size = upgradePath.Size;

                PopulateManualSelection();
            }

            serialNumber.Text = string.Empty;

            // Runs once here so the groups and buttons start in the state matching an empty serial
            // number.
            OnIdle();

            // Read from the "vortex3" section and key that WriteIniFile writes, so the two must
            // change together.
            CommunicationSettings = IniFile.ReadString("vortex3", "communicationSettings", DEFAULT_SETTINGS).Split(',');
        }

        /// <summary>
        /// Always false for this instrument, whatever the port settings are.
        /// </summary>
        public override bool IsSerial
        {
            get
            {
                return false;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override string[] CommunicationSettings
        {
            // Returns two elements in the order the setter and WriteIniFile expect: port name,
            // then auto-detect flag.
            get
            {
                return new string[] { iniPort.PortName, iniPort.AutoDetectUsb };
            }
            // Expects at least two elements; element 0 is the port name and element 1 the
            // auto-detect flag, and infra-red is always switched off.
            set
            {
                if (value[0] != iniPort.PortName)
                {
                    iniPort.PortName = value[0];
                }

                iniPort.AutoDetectUsb = value[1];
                iniPort.infraRed = false;
            }
        }

        /// <summary>
        /// Sends a binary frame and, if asked, waits for a framed reply. The return value only says
        /// the frame was sent. ackReply becomes true, and reply gets the padded payload text, only
        /// when a reply passes CheckBlock and its byte 1 equals ACK_RESPONSE_BYTE.
        /// </summary>
        public bool SendCommand( string command, bool waitForReply, out string reply, out bool ackReply )
        {
            bool retOk = false;
            reply = null;
            ackReply = false;

            byte[] txBuffer = BuildCommand(command);
            if (port.Open())
            {
                if (SendBuffer(txBuffer))
                {
                    retOk = true;

                    if (waitForReply)
                    {
                        byte[] rxBuffer = ReadReply();
                        if ((rxBuffer != null) && CheckBlock(ref rxBuffer))
                        {
                            if (rxBuffer[1] == ACK_RESPONSE_BYTE)
                            {
                                ackReply = true;
                                reply = GetStringFromBuffer(ref rxBuffer);
                            }
                            else
                            {
                                ackReply = false;
                            }
                        }
                    }
                }

                // The port is closed on every path that opened it, whether or not a reply arrived.
                port.Close();
            }

            return retOk;
        }

        /// <summary>
        /// Returns the text between the first '(' and the last ')', so "&lt;3(1234567)&gt;" gives
        /// "1234567" and "&lt;4()&gt;" gives an empty string. Null input, or a reply without both
        /// brackets in that order, gives null.
        /// </summary>
        public string ExtractDataText(string reply)
        {
            string retValue = null;
            if (reply != null)
            {
                var openIndex = reply.IndexOf('(');
                var closeIndex = reply.LastIndexOf(')');
                if (openIndex >= 0 && closeIndex >= 0 && openIndex < closeIndex)
                {
                    retValue = reply.Substring(openIndex + 1, closeIndex - openIndex - 1);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Only records the requested mode; no port traffic happens in this handler.
        /// </summary>
        private void performSetSerialNumber_Click(object sender, EventArgs e)
        {
            communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
        }

        /// <summary>
        /// Returns the serial number only when the reply's bracketed text has exactly
        /// SERIAL_NUMBER_LENGTH characters and holds no error marker; otherwise, or if the port
        /// will not open, it returns null.
        /// </summary>
        public string ReadSerialNumber()
        {
            string retValue = null;

            if (!port.Open())
            {
                return null;
            }

            port.WriteString(GET_SERIAL_NUMBER_CMD);
            // Gives the instrument time to answer before the single read; a reply arriving later
            // is not read.
            Thread.Sleep(100);

            string response = port.ReadString();

            response = ExtractDataText(response);
            // Check if the response is error message. This is compensation for Vortex3 response
            if (response != null && !response.Contains(RESULT_ERR) && response.Length == SERIAL_NUMBER_LENGTH)
            {
                retValue = response;
            }

            port.Close();

            return retValue;
        }

        /// <summary>
        /// Sends the text of the setSerialNumber box as the new serial number and succeeds only if
        /// the bracketed reply is "OK", compared ignoring case.
        /// </summary>
        public bool WriteSerialNumber()
        {
            bool resultOk = false;

            if (!port.Open())
            {
                return false;
            }

            string writeSerialCmd = string.Format(SET_SERIAL_NUMBER_CMD, setSerialNumber.Text);
            port.WriteString(writeSerialCmd);

            Thread.Sleep(100);

            string response = port.ReadString();
            response = ExtractDataText(response);
            if (response != null && response.Equals(RESULT_OK, StringComparison.OrdinalIgnoreCase))
            {
                resultOk = true;
            }

            port.Close();

            return resultOk;
        }

        /// <summary>
        /// Writes the new serial number only when the instrument now attached reports the same
        /// serial number as the last detection, so a swapped instrument is never written to.
        /// </summary>
        protected override EUpgrade SerialNumberUpdate()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade upgrade = EUpgrade.FAILURE;

            if (port.Open())
            {
                string sNum = ReadSerialNumber();
                if (sNum != null)
                {
                    if (sNum != lastSerialNumberDetected)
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

                if ((detection == EDetection.FOUND_SAME) && WriteSerialNumber())
                {
                    upgrade = EUpgrade.SUCCESS;
                }

                port.Close();
            }

            return upgrade;
        }

        /// <summary>
        /// Sends the fixed password command and returns the bracketed reply text, or null if the
        /// port will not open.
        /// </summary>
        public string WritePassword()
        {
            string writePasswordCmd = string.Format(SET_PASSWORD_CMD, PASSWORD);

            if (!port.Open())
            {
                return null;
            }

            port.WriteString(writePasswordCmd);

            Thread.Sleep(100);

            string response = port.ReadString();
            response = ExtractDataText(response);

            return response;
        }

        /// <summary>
        /// Returns the bracketed reply text unchanged, so an error reply or an empty string also
        /// comes back as a non-null model.
        /// </summary>
        public string ReadModel()
        {
            if (!port.Open())
            {
                return null;
            }

            port.WriteString(GET_MODEL_CMD);
            Thread.Sleep(100);

            string response = port.ReadString();
            response = ExtractDataText(response);

            port.Close();

            return response;
        }

        /// <summary>
        /// Writes newModelAllowed as the model and succeeds only on an "OK" reply, compared
        /// ignoring case.
        /// </summary>
        public bool WriteModel()
        {                       
            bool resultOk = false;
            if (!port.Open())
            {
                return false;
            }

            string writeModelCmd = string.Format(SET_MODEL_CMD, newModelAllowed);
            port.WriteString(writeModelCmd);

            Thread.Sleep(100);

            string response = port.ReadString();
            response = ExtractDataText(response);
            if (response != null && response.Equals(RESULT_OK, StringComparison.OrdinalIgnoreCase))
            {
                resultOk = true;
            }

            port.Close();

            return resultOk;
        }

        /// <summary>
        /// Frame layout: sync byte, ACK_BYTE, size byte (0x40 with the size code in the low bits),
        /// payload padded with zeros, then the CRC high byte and low byte. A 5-char command like
        /// "&lt;3()&gt;" gives size byte 0x45 and a 10-byte frame; a 10-char command is padded to
        /// 16, giving 0x49 and 21 bytes. Commands longer than 64 characters do not fit the 69-byte
        /// buffer.
        /// </summary>
        private byte[] BuildCommand(string command)
        {
            int length = command.Length;

            int blockSize = CalcBlockSizeMin(length);

            byte[] buffer = new byte[MAX_PACKET_SIZE];
            // The zeros matter: payload bytes past the command text are sent and included in the
            // CRC.
            Array.Clear(buffer, 0, buffer.Length);

            buffer[0] = SYNC_BYTE;
            buffer[1] = ACK_BYTE;
            buffer[2] = (byte)(0x40 | CalcBlockSizeCode(blockSize));

            int j = 3;

            foreach (char letter in command)
            {
                buffer[j++] = (byte)letter;
            }

            // Uses the same offset 1 and count blockSize + 2 that CheckBlock uses, so sent and
            // received frames are checked alike.
            ushort crc = Crc.CalculateCRC(ref buffer, 1, (ushort)(blockSize + 2));

            buffer[blockSize + 3] = (byte)(crc >> 8);
            buffer[blockSize + 4] = (byte)crc;

            byte[] tx = new byte[blockSize + 5];
            Array.Copy(buffer, 0, tx, 0, tx.Length);

            return tx;
        }

        /// <summary>
        /// Rounds a payload length up to a block size: 0 to 8 are kept as they are, 9 to 15 become
        /// 16, 16 to 32 become 32, and anything longer becomes 64.
        /// </summary>
        private byte CalcBlockSizeMin(int length)
        {
            byte blockSizeMin = 0;

            if (length <= 8)
            {
                blockSizeMin = (byte)length;
            }
            else if (length < 16)
            {
                blockSizeMin = 16;
            }
            else if (length <= 32)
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
        /// Encodes a block size into the 4-bit code of the size byte: sizes 0 to 8 are their own
        /// code, up to 16 gives 9, up to 32 gives 10, larger gives 11.
        /// </summary>
        private byte CalcBlockSizeCode(int length)
        {
            byte blockSizeCode = 0;

            if (length <= 8)
            {
                blockSizeCode = (byte)length;
            }
            else if (length <= 16)
            {
                blockSizeCode = 9;
            }
            else if (length <= 32)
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
        /// Reverses CalcBlockSizeCode on a received size byte: the 0x40 bit is masked off, codes 0
        /// to 8 mean that many bytes, 9 means 16, 10 means 32 and any higher code 64.
        /// </summary>
        private int CalcBufferBlockSize(byte blockSizeCode)
        {
            blockSizeCode &= 0x0f;

            int length = 0;

            if (blockSizeCode <= 8)
            {
                length = blockSizeCode;
            }
            else if (blockSizeCode == 9)
            {
                length = 16;
            }
            else if (blockSizeCode == 10)
            {
                length = 32;
            }
            else
            {
                length = 64;
            }

            return length;
        }

        /// <summary>
        /// Accepts a frame only if it has its size byte, is at least block size + 5 bytes long and
        /// its stored big-endian CRC matches a fresh calculation over the same span BuildCommand
        /// covers.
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

            int blockSize = CalcBufferBlockSize(buffer[2]);
            if (buffer.Length < (blockSize + 5))
            {
                return false;
            }

            ushort calcCrc = Crc.CalculateCRC(ref buffer, 1, (ushort)(blockSize + 2));
            ushort buffCrc = (ushort)((buffer[blockSize + 3] << 8) | buffer[blockSize + 4]);
            if (calcCrc != buffCrc)
            {
                return false;
            }

            return true;
        }        

        /// <summary>
        /// Waits up to 5 seconds for the transmit queue to drain, yielding between polls, and
        /// returns true whether or not it drained in time.
        /// </summary>
        private bool SendBuffer(byte[] buffer)
        {
            port.WriteBinary(buffer);

            long timeout = DateTime.Now.Ticks + (5 * TimeSpan.TicksPerSecond);
            while (DateTime.Now.Ticks < timeout)
            {
                if (port.BytesUsedTQ <= 0)
                {
                    break;
                }
                Thread.Sleep(0);
            }

            return true;
        }

        /// <summary>
        /// Returns the whole padded payload as text with trailing spaces trimmed; zero padding is
        /// not trimmed. It returns null if the buffer is shorter than the size byte says.
        /// </summary>
        private string GetStringFromBuffer(ref byte[] buffer)
        {
            int length = CalcBufferBlockSize(buffer[2]);

            if (buffer.Length < (length + 5))
            {
                return null;
            }

            byte[] byteString = new byte[length];
            Array.Copy(buffer, 3, byteString, 0, length);

            return ConversionModel.Conversion.ByteArrayToString(byteString).TrimEnd(' ');
        }

        /// <summary>
        /// Collects incoming bytes for up to 300 ms. Once 3 bytes are in, the size byte fixes the
        /// expected frame length, size + 5. Only a complete frame of that length is returned; a
        /// timeout, a full buffer without a complete frame or any exception gives null.
        /// </summary>
        private byte[] ReadReply()
        {
            try
            {
                int byteCount = 0;
                byte[] buffer = new byte[MAX_PACKET_SIZE];
                int blockLength = buffer.Length;

                bool messageRead = false;
                bool blockSizePending = true;

                Array.Clear(buffer, 0, buffer.Length);

                long timeout = DateTime.Now.Ticks + (300 * TimeSpan.TicksPerMillisecond);
                while (DateTime.Now.Ticks < timeout)
                {
                    byte[] res = port.ReadBinary();
                    if (res != null)
                    {
                        // Never copies past the 69-byte buffer, so extra bytes in a read are
                        // dropped.
                        int bytesToRead = Math.Min(buffer.Length - byteCount, res.Length);

                        Array.Copy(res, 0, buffer, byteCount, bytesToRead);
                        byteCount += bytesToRead;

                        if (byteCount >= 3)
                        {
                            if (blockSizePending)
                            {
                                blockLength = CalcBufferBlockSize(buffer[2]) + 5;
                                blockSizePending = false;
                            }
                        }

                        if (byteCount >= blockLength)
                        {
                            messageRead = true;
                            break;
                        }
                    }

                    if (byteCount >= buffer.Length)
                    {
                        break;
                    }

                    Thread.Sleep(0);
                }

                byte[] data = null;
                if (messageRead)
                {
                    data = new byte[blockLength];
                    Array.Copy(buffer, 0, data, 0, data.Length);
                }

                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region "Comms coding"
        /// <summary>
        /// Maps the two model name constants to display text; any other value shows as unknown, and
        /// null gives an empty string.
        /// </summary>
        protected override string GetModelText(string modelID)
        {
            if (modelID == null)
            {
                return string.Empty;
            }

            string modelText = string.Empty;
            switch (modelID)
            {
                case MODEL_VORTEX3_STD: modelText = SRVortex3.Model_vortex3_standard; break;
                case MODEL_VORTEX3_PRO: modelText = SRVortex3.Model_vortex3_pro; break;
                default: modelText = SRGeneral.Unknown; break;
            }

            return modelText;
        }

        /// <summary>
        /// Text such as "&lt;current model&gt; &lt;delimiter&gt; &lt;new model&gt;", empty while
        /// either model is unknown.
        /// </summary>
        protected override string UpgradePath
        {
            get
            {
                if ((lastModelDetected == null) | (newModelAllowed == null))
                {
                    return string.Empty;
                }
                return GetModelText(lastModelDetected) + " " + SRGeneral.UpgradeDelimiter + " " + GetModelText(newModelAllowed);
            }
        }

        /// <summary>
        /// Finds the model the code unlocks. The serial number is parsed as hexadecimal (7 hex
        /// digits fit in a uint) and the code as decimal. For each ordered pair of different MODELS
        /// indices i and j, it generates a password from the serial number, j and i; a match whose
        /// MODELS[i] equals the detected model returns MODELS[j]. It returns null if either parse
        /// fails or nothing matches.
        /// </summary>
        protected override string DetermineNewModel()
        {
            uint serialNumber;
            if (!uint.TryParse(lastSerialNumberDetected, System.Globalization.NumberStyles.HexNumber, System.Threading.Thread.CurrentThread.CurrentCulture, out serialNumber))
            {
                return null;
            }

            uint result;
            if (!uint.TryParse(password.Text, out result))
            {
                return null;
            }

            int i;
            int j;
            for (i = 0; i < MODELS.Length; i++)
            {
                for (j = 0; j < MODELS.Length; j++)
                {
                    if (i != j)
                    {
                        uint inspectedPassword = SecurityModel.Tpseudll.Vortex3Pump.GeneratePassword((uint)serialNumber, (byte)j, (byte)i);

                        if (inspectedPassword == result)
                        {
                            if (lastModelDetected == MODELS[i])
                            {
                                return MODELS[j];
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clearing the serial number also clears the code; a new serial number moves focus to the
        /// code box.
        /// </summary>
        private void serialNumber_EditValueChanged(object sender, EventArgs e)
        {
            if (serialNumber.Text.Length == 0)
            {
                instrumentSubTitle.Text = SRVortex3.InstrumentSubTitle;
                password.Text = String.Empty;
            }
            else
            {
                instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
                password.Focus();
            }
        }

        /// <summary>
        /// The model is only derived once the code has exactly PASSWORD_LENGTH characters; any
        /// other length clears newModelAllowed, which also disables the upgrade group through
        /// OnIdle.
        /// </summary>
        private void password_EditValueChanged(object sender, EventArgs e)
        {
            if (password.Text.Length == Vortex3UpdateControl.PASSWORD_LENGTH)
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
                instrumentSubTitle.Text = SRGeneral.ClickUpgradeButton;
            }
            else
            {
                upgradePath.Text = String.Empty;
                instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
            }
        }

        /// <summary>
        /// Uses the first matching CDC port and replaces any previous port object with one built
        /// from iniPort, then reads the serial number. For a new serial number it also reads the
        /// model and writes the password; if the model read fails, the instrument counts as not
        /// found. Every not-found result clears both detected fields, so the next detection counts
        /// as different.
        /// </summary>
        protected override EDetection DetectInstrument()
        {
            List<string> ports = SerialPort.GetCDCPortNames(VID, PID);
            if (ports.Count < 1)
            {
                lastSerialNumberDetected = null;
                lastModelDetected = null;
                return EDetection.FOUND_NO;
            }

            if (port != null)
            {
                port.Close();
                port = null;
            }

            port = new SerialPort();
            // The detected port name is stored in iniPort, so CommunicationSettings and
            // WriteIniFile save it.
            iniPort.PortName = ports[0];
            port.PortName = iniPort.PortName;

            port.AutoDetectUsb = iniPort.AutoDetectUsb;
            port.infraRed = iniPort.infraRed;

            EDetection detection;
            if (port.Open())
            {
                string currentSerialNumber = ReadSerialNumber();

                if (currentSerialNumber != null)
                {
                    // A serial number equal to the previous one skips the model read and password
                    // write, so repeated polling of the same instrument makes only one request.
                    if (currentSerialNumber != lastSerialNumberDetected)
                    {
                        lastSerialNumberDetected = currentSerialNumber;
                        lastModelDetected = ReadModel();
                        if (lastModelDetected == null)
                        {
                            lastSerialNumberDetected = null;
                            detection = EDetection.FOUND_NO;
                        }
                        else
                        {
                            detection = EDetection.FOUND_DIFFERENT;
                            // Enter password to prevent unwanted upgrades
                            WritePassword();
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
        /// Same guard as SerialNumberUpdate: the model is written only when the instrument attached
        /// still reports the serial number from the last detection.
        /// </summary>
        protected override EUpgrade UpgradeInstrument()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade upgrade = EUpgrade.FAILURE;

            if (port.Open())
            {
                string sNum = ReadSerialNumber();
                if (sNum != null)
                {
                    if (sNum != lastSerialNumberDetected)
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

                if ((detection == EDetection.FOUND_SAME) && WriteModel())
                {
                    upgrade = EUpgrade.SUCCESS;
                }

                port.Close();
            }

            return upgrade;
        }

        /// <summary>
        /// Writes the two settings joined by commas, the format the constructor splits when reading
        /// them back.
        /// </summary>
        public override void WriteIniFile()
        {
            IniFile.WriteString("vortex3", "communicationSettings", String.Join(",", CommunicationSettings));
        }

        /// <summary>
        /// UserState must hold an ECommunicationProgress value. Not-found clears the display and
        /// the upgradePerformed flag, and the serial-number outcomes enable the Set button again.
        /// </summary>
        protected override void CommunicationProgressChanged(ProgressChangedEventArgs e)
        {
            switch (((ECommunicationProgress)e.UserState))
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
                    XtraMessageBox.Show(string.Format(SRVortex3.UpgradeFailed, UpgradePath), SRApplication.AppPrettyName + " - " +
                        SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case ECommunicationProgress.UPGRADE_SUCCEEDED:
                    XtraMessageBox.Show(string.Format(SRVortex3.UpgradeSuccess, UpgradePath), SRApplication.AppPrettyName + " - " +
                        SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    upgradePerformed = true;
                    break;
                case ECommunicationProgress.SERIAL_NUMBER_FAILED:
                    XtraMessageBox.Show(this, SRVortex3.SerialNumberFailed, SRApplication.AppPrettyName + " - " +
                        SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    performSetSerialNumber.Enabled = true;
                    break;
                case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
                    XtraMessageBox.Show(this, SRVortex3.SerialNumberSuccess, SRApplication.AppPrettyName + " - " +
                        SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    upgradePerformed = true;
                    performSetSerialNumber.Enabled = true;
                    break;
            }
        }

        private void performUpgrade_Click(object sender, EventArgs e)
        {
            communicationMode = ECommunicationMode.UPGRADE;
        }

        /// <summary>
        /// Recomputes which controls are usable from the current text and mode. Upgrade and Set are
        /// only enabled while communicationMode is DETECT, and manual selection also needs a real
        /// model chosen, not the placeholder at index 0.
        /// </summary>
        public override void OnIdle()
        {
            bool serialNumberPresent = serialNumber.Text.Length != 0;
            bool newSerialNumberComplete = setSerialNumber.Text.Length == SERIAL_NUMBER_LENGTH;

            modelGroup.Enabled = serialNumberPresent;
            passwordGroup.Enabled = serialNumberPresent;

            if (MainForm.Ignore_Security_Mode_Active)
            {
                manualUpgradeSelection.Enabled = serialNumberPresent;
                upgradeGroup.Enabled = serialNumberPresent;
                performUpgrade.Enabled = (manualUpgradeSelection.SelectedIndex > 0) & (communicationMode == ECommunicationMode.DETECT);
            }
            else
            {
                upgradeGroup.Enabled = newModelAllowed != null;
                performUpgrade.Enabled = communicationMode == ECommunicationMode.DETECT;
            }

            setSerialNumberGroup.Enabled = (serialNumber.Text.Length != 0) && (MainForm.Engineering_Mode_Active || MainForm.Distributor_Mode_Active);
            performSetSerialNumber.Enabled = newSerialNumberComplete && communicationMode == ECommunicationMode.DETECT;
        }

        /// <summary>
        /// Display names used by GetModelText and the manual list, with the model ids passed to the
        /// manual list entries.
        /// </summary>
        private const string MODEL_VORTEX3_STD = "Vortex3 Std"; private const string MODEL_ID_VORTEX3_STD = "0";
        private const string MODEL_VORTEX3_PRO = "Vortex3 Pro"; private const string MODEL_ID_VORTEX3_PRO = "2";

        private const int LEVEL_NUMBER_VORTEX3_STD = 0;
        private const int LEVEL_NUMBER_VORTEX3_PRO = 2;

        // This represents a mapping between model names and model ids.
        // The ModelName is used for comparison and for translating the response from the
        // instrument to a user friendly version.
        // The ModelSuffix is what is returned in the model reply from the instrument.
        private static string[] MODELS = new string[]
        {
            MODEL_VORTEX3_STD, // Indexing: Even value is model name; MUST always be the full name of the instrument model.
            LEVEL_NUMBER_VORTEX3_STD.ToString(), // Indexing: Odd value is the firmware model suffix.
            MODEL_VORTEX3_PRO, LEVEL_NUMBER_VORTEX3_PRO.ToString()
        };

        /// <summary>
        /// Designer container released in Dispose; the other controls used here, such as
        /// serialNumber or password, come from the base control.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.ComboBoxEdit manualUpgradeSelection;
        private DevExpress.XtraEditors.GroupControl setSerialNumberGroup;
        private DevExpress.XtraEditors.SimpleButton performSetSerialNumber;
        private DevExpress.XtraEditors.TextEdit setSerialNumber;

        /// <summary>
        /// Releases the designer container only when called from Dispose, then lets the base class
        /// dispose the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds the manual selection box and serial-number group to the base layout, and hooks the
        /// change and click handlers that drive detection, code entry and upgrades.
        /// </summary>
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
            this.manualUpgradeSelection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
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
            // Vortex3UpdateControl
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
        #endregion

        /// <summary>
        /// Fills the manual list with a placeholder at index 0 (level -1) followed by the two
        /// models, then selects the placeholder and sizes the drop-down to show every item.
        /// </summary>
        private void PopulateManualSelection()
        {
            ComboBoxItemCollection items = manualUpgradeSelection.Properties.Items;
            items.Clear();

            try
            {
                items.BeginUpdate();

                items.Add(new ComboBoxItem(new BaseInstrumentUpdateControl.Model(SRGeneral.SelectRequiredModel, string.Empty, string.Empty, -1)));
                items.Add(new ComboBoxItem(new BaseInstrumentUpdateControl.Model(SRVortex3.Model_vortex3_standard, MODEL_VORTEX3_STD, MODEL_ID_VORTEX3_STD, LEVEL_NUMBER_VORTEX3_STD)));
                items.Add(new ComboBoxItem(new BaseInstrumentUpdateControl.Model(SRVortex3.Model_vortex3_pro, MODEL_VORTEX3_PRO, MODEL_ID_VORTEX3_PRO, LEVEL_NUMBER_VORTEX3_PRO)));
            }
            catch (Exception)
            {
            }
            finally
            {
                // EndUpdate runs even if adding an item throws, so the list is never left locked
                // for updates.
                items.EndUpdate();
            }

            if (items.Count > 0)
            {
                manualUpgradeSelection.SelectedIndex = 0;
                manualUpgradeSelection.Properties.DropDownRows = items.Count;
            }
        }

        /// <summary>
        /// Ignores the placeholder at index 0 and leaves newModelAllowed as it was; a real
        /// selection sets it from the chosen entry's model text.
        /// </summary>
        private void manualUpgradeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (manualUpgradeSelection.SelectedIndex < 1)
            {
                return;
            }

            BaseInstrumentUpdateControl.Model model = manualUpgradeSelection.SelectedItem as BaseInstrumentUpdateControl.Model;
            if (model != null)
            {
                newModelAllowed = model.ModelText;
            }
        }
    }
}
