/*
 * A WinForms control that finds an Apex 2 instrument on USB, reads its serial number and model,
 * and changes the model or the serial number. DetectInstrument finds the first CDC port matching
 * the VID and PID and opens a fresh SerialPort on it. It then reads the serial number and model
 * with bracketed text commands and records them in lastSerialNumberDetected and lastModelDetected.
 * When the user types a six-digit authorisation code, DetermineNewModel checks it against the
 * serial number and current model to pick newModelAllowed. UpgradeInstrument and
 * SerialNumberUpdate re-read the serial and write only if it still matches the detected one. Their
 * results come back through CommunicationProgressChanged to update the screen.
 */
namespace MelreRen.InstrumentUpdateModel.Apex2UpdateModel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;

    using System.Threading;
    using System.Windows.Forms;

    using DevExpress.Utils;
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Controls;

    using ConversionModel;
    using EncodingModel;
    using IniFileModel;
    using ResourceModel;
    using SerialPortModel;
    using SecurityModel;
    using Strings;

    using InstrumentUpdateModel.BaseInstrumentUpdateModel;

   /// <summary>
   /// Apex2UpdateControl
   /// Control to upgrade the Model of an Apex 2 instrument
   /// </summary>
   public class Apex2UpdateControl : BaseInstrumentUpdateControl
   {
      // Constants
      public const int PASSWORD_LENGTH = 6;

      /// <summary>
      /// USB vendor and product IDs passed to SerialPort.GetCDCPortNames to find the instrument's
      /// virtual COM port.
      /// </summary>
      private const string VID = "1781";
      private const string PID = "0F1A";
      /// <summary>
      /// Text command templates; the {0} placeholders are filled by string.Format, and replies are
      /// reduced to the text between brackets by ExtractDataText.
      /// </summary>
      private const string GET_SERIAL_NUMBER_CMD = "<3()>";
      private const string SET_SERIAL_NUMBER_CMD = "<3({0})>";
      private const string GET_MODEL_CMD = "<4()>";
      private const string SET_MODEL_CMD = "<4({0})>";
      private const string SET_PASSWORD_CMD = "<20({0})>";
      private const string PASSWORD = "99673551";         // TPSE download password
      /// <summary>
      /// Reply markers: a write counts as successful only when the bracketed reply text equals OK,
      /// ignoring case; a serial read is rejected if it contains ERR followed by a comma.
      /// </summary>
      private const string RESULT_OK = "OK";
      private const string RESULT_ERR = "ERR,";

      /// <summary>
      /// The index of each name is the model number given to GeneratePassword in DetermineNewModel,
      /// so this order must not change.
      /// </summary>
      private static string[] MODELS = {
         MODEL_APEX2_STD,
         MODEL_APEX2_PLUS,
         MODEL_APEX2_PRO,
         MODEL_APEX2_MINING
      };

      /// <summary>
      /// Port name, then the USB auto-detect flag; split on the comma into the two
      /// CommunicationSettings entries.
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
      /// Largest binary frame: sync byte, ack byte and size code, then a 64-byte block and a 2-byte
      /// CRC (3 + 64 + 2 = 69).
      /// </summary>
      public const int MAX_PACKET_SIZE = 69;
      /// <summary>
      /// First three bytes of every frame BuildCommand makes; the third byte is 0x40 ORed with the
      /// block size code.
      /// </summary>
      public const byte SYNC_BYTE = 0x54;           // "T" 0x54
      public const byte ACK_BYTE = 0x01;            // [SOH] 0x01
      // specific used response codes
      public const byte ACK_RESPONSE_BYTE = 0x02;   // [STX] 0x02
      /// <summary>
      /// In a reply, byte 1 holds ACK_RESPONSE_BYTE or NACK_RESPONSE_BYTE; SendCommand treats
      /// anything other than ACK_RESPONSE_BYTE as not acknowledged.
      /// </summary>
      public const byte NACK_RESPONSE_BYTE = 0x03;  // [ETX] 0x03

      // Private member variables
      // serial port reference

      protected SerialPort port;
      /// <summary>
      /// Exact length a serial number must have, both when read from the instrument and when typed
      /// in setSerialNumber before Set is enabled.
      /// </summary>
      public int SERIAL_NUMBER_LENGTH = 7;

      private const string MODEL_APEX2_STD = "Apex2 Std";
      private const string MODEL_APEX2_PLUS = "Apex2 Plus";
      private const string MODEL_APEX2_PRO = "Apex2 Pro";
      private const string MODEL_APEX2_MINING = "Apex2 Mining";
      /// <summary>
      /// IDs and level numbers given to the Model items in the manual selection combo; the
      /// placeholder item uses level -1.
      /// </summary>
      private const string MODEL_ID_APEX2_STD = "0";
      private const string MODEL_ID_APEX2_PLUS = "1";
      private const string MODEL_ID_APEX2_PRO = "2";
      private const string MODEL_ID_APEX2_MINING = "3";
      private const int LEVEL_NUMBER_APEX2_STD = 0;
      private const int LEVEL_NUMBER_APEX2_PLUS = 1;
      private const int LEVEL_NUMBER_APEX2_PRO = 2;
      private const int LEVEL_NUMBER_APEX2_MINING = 3;

      private IContainer components;
      private DevExpress.XtraEditors.ComboBoxEdit manualUpgradeSelection;
      private DevExpress.XtraEditors.GroupControl setSerialNumberGroup;
      private DevExpress.XtraEditors.SimpleButton performSetSerialNumber;
      private DevExpress.XtraEditors.TextEdit setSerialNumber;
      /// <summary>
      /// Holds the persisted port name and auto-detect flag; DetectInstrument copies them into each
      /// new live port.
      /// </summary>
      protected SerialPort iniPort = new SerialPort();
      #region Constructors

      #region Constructor

      /// <summary>
      /// Apex2UpdateControl - Constructs the control
      /// Public constructor.
      /// </summary>
      public Apex2UpdateControl()
      {
         InitializeComponent();
         // The taller heights leave room for the set-serial-number group, which is shown only in
         // engineering or distributor mode.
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


         // Identify the instrument to the base control and set its title, subtitle and picture; a
         // missing bitmap leaves the default image in place.
         instrumentType = EInstrument.APEX2;
         instrumentTitle.Text = Strings.SRApex2.InstrumentTitle;
         instrumentSubTitle.Text = Strings.SRApex2.InstrumentSubTitle;

         Bitmap bitmap = Resource.GetBitmap("Bitmaps.Apex2_64x64.png");
         if (bitmap != null)
         {
            instrumentImage.Image = bitmap;
         }

         // Non-short-circuit & still gives "neither mode active", so ordinary users never see the
         // serial number editor.
         if (!MainForm.Engineering_Mode_Active & !MainForm.Distributor_Mode_Active)
         {
            setSerialNumberGroup.Visible = false;
         }

         // Ignore-security mode swaps the read-only upgrade path box for a combo in the same place
         // and size, so a target model can be picked without an authorisation code.
         if (MainForm.Ignore_Security_Mode_Active)
         {
            upgradePath.Visible = false;
            manualUpgradeSelection.Visible = true;
            manualUpgradeSelection.Location = upgradePath.Location;
            manualUpgradeSelection.Size = upgradePath.Size;
            PopulateManualSelection();
         }

         serialNumber.Text = string.Empty;
         // Starts with an empty serial number so OnIdle disables the model, password and upgrade
         // groups until an instrument is detected.
         OnIdle();
         // A saved value such as "COM1,Y" becomes the two-element array the setter expects.
         CommunicationSettings = IniFile.ReadString(IniFile.APEX2, "communicationSettings", DEFAULT_SETTINGS).Split(',');
      }

      public override bool IsSerial
      {
         // Apex 2 is reached through a USB CDC port found by VID and PID, not through the serial
         // settings shown for serial instruments.
         get { return false; }
      }

      /// <summary>
      /// CommunicationSettings - the port name and the USB auto detect
      /// setting of the instrument connection
      /// </summary>
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      [Browsable(false)]
      public override string[] CommunicationSettings
      {
         get
         {
            // Both values come from iniPort, so they reflect the last detected port as well as any
            // setting loaded from the ini file.
            return new string[] { iniPort.PortName, iniPort.AutoDetectUsb };
         }

         set
         {
            // The setter reads value[0] and value[1], so any array with fewer than two entries
            // throws IndexOutOfRangeException.
            if (value[0] != iniPort.PortName)
            {
               iniPort.PortName = value[0];
            }
            iniPort.AutoDetectUsb = value[1];
            // USB connection only, so infrared is turned off whatever was stored.
            iniPort.infraRed = false;
        }
      }
      /// <summary>
      /// Sends one command as a binary CRC frame and optionally waits for a framed reply. The
      /// return value only reports that the port opened and the frame was written. reply is set
      /// only when the reply passes CheckBlock and byte 1 is ACK_RESPONSE_BYTE; it then holds the
      /// block text with trailing spaces trimmed. The port is closed before returning.
      /// </summary>
      public bool SendCommand(string command, bool waitForReply, out string reply, out bool ackReply)
      {
         bool sent = false;
         reply = null;
         ackReply = false;

         byte[] buffer = BuildCommand(command);

         if (port.Open())
         {

            if (SendBuffer(buffer))
            {
               sent = true;
               if (waitForReply)
               {
                  byte[] replyBuffer = ReadReply();

                  if (replyBuffer != null)
                  {
                     if (CheckBlock(ref replyBuffer))
                     {
                        if (replyBuffer[1] == ACK_RESPONSE_BYTE)
                        {
                           ackReply = true;
                           reply = GetStringFromBuffer(ref replyBuffer);
                        }
                        else
                        {
                           ackReply = false;
                        }
                     }
                  }
               }
            }

            port.Close();
         }

         return sent;
      }

      /// <summary>
      /// Returns the text between the first '(' and the last ')', so a reply such as "&lt;4(Apex2
      /// Pro)&gt;" gives "Apex2 Pro" and "&lt;3()&gt;" gives an empty string. It returns null for a
      /// null reply, when either bracket is missing, or when ')' comes before '('.
      /// </summary>
      public string ExtractDataText(string reply)
      {
         string result = null;

         if (reply != null)
         {
            int open = reply.IndexOf('(');
            int close = reply.LastIndexOf(')');

            if ((open >= 0) && (close >= 0) && (open < close))
            {
               result = reply.Substring(open + 1, close - open - 1);
            }
         }

         return result;
      }

      private void performSetSerialNumber_Click(object sender, EventArgs e)
      {
         // Only changes the mode; the base control's communication cycle then calls
         // SerialNumberUpdate, and the click itself does no port I/O.
         communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
      }

      /// <summary>
      /// Sends the get-serial command, waits 100 ms for the reply, and returns the bracketed text.
      /// It returns null if the port won't open, the text contains ERR followed by a comma, or it
      /// is not exactly SERIAL_NUMBER_LENGTH characters.
      /// </summary>
      public string ReadSerialNumber()
      {
         string result = null;
         if(!port.Open())
         {
            return null;
         }

         port.WriteString(GET_SERIAL_NUMBER_CMD);
         Thread.Sleep(100);
         string response = port.ReadString();
         response = ExtractDataText(response);
         if (response != null && !response.Contains(RESULT_ERR) && response.Length == SERIAL_NUMBER_LENGTH)
         {
            result = response;
         }
         port.Close();

         return result;
      }

      /// <summary>
      /// Writes the text typed in setSerialNumber to the instrument; true only when the bracketed
      /// reply is OK.
      /// </summary>
      public bool WriteSerialNumber()
      {
         bool result = false;
         if(!port.Open())
         {
            return false;
         }
         string command = string.Format(SET_SERIAL_NUMBER_CMD, setSerialNumber.Text);
         port.WriteString(command);
         Thread.Sleep(100);
         string response = port.ReadString();
         response = ExtractDataText(response);
         if (response != null && response.Equals(RESULT_OK, System.StringComparison.OrdinalIgnoreCase))
         {
            result = true;
         }
         port.Close();

         return result;
      }

      /// <summary>
      /// Re-reads the serial number and writes the new one only if it matches
      /// lastSerialNumberDetected. This keeps a swapped instrument from being written; a different
      /// or unreadable serial gives FAILURE.
      /// </summary>
      protected override EUpgrade SerialNumberUpdate()
      {
         EDetection detection = EDetection.FOUND_NO;
         EUpgrade result = EUpgrade.FAILURE;

         if (port.Open())
         {
            string serialNumberString = ReadSerialNumber();

            if (serialNumberString != null)
            {
               if (serialNumberString != lastSerialNumberDetected)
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
               result = EUpgrade.SUCCESS;
            }
            port.Close();
         }

         return result;
      }

      /// <summary>
      /// Sends the fixed download password as a set-password command and returns the bracketed
      /// reply text, or null if the port won't open; DetectInstrument ignores the result.
      /// </summary>
      public string WritePassword()
      {
         string command = string.Format(SET_PASSWORD_CMD, PASSWORD);
         if(!port.Open())
         {
            return null;
         }
         port.WriteString(command);
         Thread.Sleep(100);
         string response = port.ReadString();
         response = ExtractDataText(response);
         return response;
      }

      /// <summary>
      /// Returns the instrument's model text unchanged; DetectInstrument stores it in
      /// lastModelDetected, and GetModelText and DetermineNewModel match it against the MODELS
      /// names.
      /// </summary>
      public string ReadModel()
      {
         if(!port.Open())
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

      public bool WriteModel()
      {
         bool result = false;
         if(!port.Open())
         {
            return false;
         }
         // newModelAllowed holds a model name, either from MODELS via DetermineNewModel or from
         // the manual combo, and that text is what gets sent.
         string command = string.Format(SET_MODEL_CMD, newModelAllowed);
         port.WriteString(command);
         Thread.Sleep(100);
         string response = port.ReadString();
         response = ExtractDataText(response);
         if (response != null && response.Equals(RESULT_OK, System.StringComparison.OrdinalIgnoreCase))
         {
            result = true;
         }
         port.Close();
         return result;
      }

      /// <summary>
      /// Frames a text command. Example for "&lt;3()&gt;" (5 chars): block size 5, byte 2 = 0x45,
      /// text in bytes 3..7, CRC over bytes 1..7 stored big-endian in bytes 8 and 9, giving 10
      /// bytes. A 12-char command rounds up to a 16-byte block, is zero padded and sends 21 bytes.
      /// Commands must not exceed 64 characters.
      /// </summary>
      private byte[] BuildCommand(string command)
      {
         int blockSize = CalcBlockSizeMin(command.Length);
         byte[] buffer = new byte[MAX_PACKET_SIZE];

         // Zeroing matters because blocks rounded up to 16, 32 or 64 bytes send the unused tail as
         // padding that the CRC also covers.
         Array.Clear(buffer, 0, buffer.Length);

         buffer[0] = SYNC_BYTE;
         buffer[1] = ACK_BYTE;
         buffer[2] = (byte)(0x40 | CalcBlockSizeCode(blockSize));

         int index = 3;
         foreach (char ch in command)
         {
            buffer[index++] = (byte)ch;
         }

         // The CRC covers from the ack byte through the end of the block (blockSize + 2 bytes) and
         // leaves out the sync byte.
         ushort crc = Crc.CalculateCRC(ref buffer, 1, (ushort)(blockSize + 2));
         buffer[blockSize + 3] = (byte)(crc >> 8);
         buffer[blockSize + 4] = (byte)(crc);

         byte[] result = new byte[blockSize + 5];
         Array.Copy(buffer, 0, result, 0, result.Length);

         return result;
      }

      /// <summary>
      /// Block size in bytes: up to 8 it is exact, then rounds up to 16, 32 or 64; for example 12
      /// gives 16 and 40 gives 64.
      /// </summary>
      private byte CalcBlockSizeMin(int length)
      {
         byte result;

         if (length <= 8)
         {
            result = (byte)length;
         }
         else if (length <= 16)
         {
            result = 16;
         }
         else if (length <= 32)
         {
            result = 32;
         }
         else
         {
            result = 64;
         }

         return result;
      }

      /// <summary>
      /// Size code placed in the low nibble of frame byte 2: 0..8 are literal byte counts, and 9,
      /// 10 and 11 stand for 16, 32 and 64 bytes.
      /// </summary>
      private byte CalcBlockSizeCode(int length)
      {
         byte result;
         if (length <= 8)
         {
            result = (byte)length;
         }
         else if (length <= 16)
         {
            result = 9;
         }
         else if (length <= 32)
         {
            result = 10;
         }
         else
         {
            result = 11;
         }

         return result;
      }

      /// <summary>
      /// Reverse of CalcBlockSizeCode on a received header byte; the high nibble is masked off, so
      /// 0x49 gives code 9 and 16 bytes, and codes 12 to 15 are also read as 64.
      /// </summary>
      private int CalcBufferBlockSize(byte blockSizeCode)
      {
         byte result;
         blockSizeCode = (byte)(blockSizeCode & 0x0F);

         if (blockSizeCode <= 8)
         {
            result = blockSizeCode;
         }
         else if (blockSizeCode == 9)
         {
            result = 16;
         }
         else if (blockSizeCode == 10)
         {
            result = 32;
         }
         else
         {
            result = 64;
         }

         return result;
      }

      /// <summary>
      /// Accepts a frame only when it is long enough for the block its header declares plus 5
      /// bytes, and the CRC recomputed over bytes 1 to blockSize+2 equals the big-endian CRC that
      /// follows. Example: header 0x45 needs at least 10 bytes, with the CRC in bytes 8 and 9.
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
         if (buffer.Length < blockSize + 5)
         {
            return false;
         }

         ushort crc = Crc.CalculateCRC(ref buffer, 1, (ushort)(blockSize + 2));
         ushort cmpCrc = (ushort)(buffer[blockSize + 3] << 8 | buffer[blockSize + 4]);

         if (crc != cmpCrc)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Writes the frame and waits up to 5 seconds for the port's transmit queue to empty,
      /// yielding the thread between checks; it returns true whether or not the queue emptied.
      /// </summary>
      private bool SendBuffer(byte[] buffer)
      {
         port.WriteBinary(buffer);
         long endTick = DateTime.Now.Ticks + 50000000;       // 5 seconds in 100nS ticks

         while (DateTime.Now.Ticks < endTick)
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
      /// GetStringFromBuffer - converts the data part of a block of bytes
      /// to ASCII text
      /// </summary>
      /// <param name="buffer">Data read from instrument</param>
      /// <returns>ASCII text string</returns>
      private string GetStringFromBuffer(ref byte[] buffer)
      {
         // The declared block is copied whole, so zero padding is kept and only trailing spaces
         // are trimmed.
         int blockSize = CalcBufferBlockSize(buffer[2]);
         if (buffer.Length < blockSize + 5)
         {
            return null;
         }

         byte[] textBuffer = new byte[blockSize];
         Array.Copy(buffer, 3, textBuffer, 0, blockSize);

         return Conversion.ByteArrayToString(textBuffer).TrimEnd(' ');
      }

      /// <summary>
      /// ReadReply - reads the reply from the instrument
      /// </summary>
      /// <returns>reply text</returns>
      private byte[] ReadReply()
      {
         try
         {
            int size = 0;
            byte[] buffer = new byte[MAX_PACKET_SIZE];
            int frameLength = buffer.Length;
            bool done = false;
            bool headerPending = true;
            Array.Clear(buffer, 0, buffer.Length);

            // The whole reply must arrive within 0.3 s; a partial frame at the deadline gives
            // null.
            long endTick = DateTime.Now.Ticks + (30 * 100 * 1000); // 0.3 seconds in 100nS ticks

            while (DateTime.Now.Ticks < endTick)
            {
               byte[] readBuffer = port.ReadBinary();
               if (readBuffer != null)
               {
                  // Copies are capped at the space left in the 69-byte buffer, so extra incoming
                  // bytes are dropped instead of overflowing it.
                  int copyCount = Math.Min(buffer.Length - size, readBuffer.Length);
                  Array.Copy(readBuffer, 0, buffer, size, copyCount);
                  size += copyCount;

                  // Once the 3-byte header is in, the expected length is fixed from its size code,
                  // for example code 5 means 5 + 5 = 10 bytes; until then frameLength stays at the
                  // full buffer size.
                  if (size >= 3)
                  {
                     if (headerPending)
                     {
                        frameLength = CalcBufferBlockSize(buffer[2]) + 5;
                        headerPending = false;
                     }
                  }

                  if (size >= frameLength)
                  {
                     done = true;
                     break;
                  }
               }

               if (size >= buffer.Length)
               {
                  break;
               }

               Thread.Sleep(0);
            }

            byte[] result = null;

            if (done)
            {
               // Only the declared frame length is returned, so any bytes after it are discarded.
               result = new byte[frameLength];
               Array.Copy(buffer, 0, result, 0, result.Length);
            }

            return result;
         }
         catch (Exception)
         {
            return null;
         }
      }
      #endregion
      #endregion
      #region Detection and Upgrade

      /// <summary>
      /// GetModelText - Get the instrument model name using the model id
      /// if there is one, otherwise display the version.
      /// </summary>
      protected override string GetModelText(string modelID)
      {
         // The switch compares against the MODELS names as read from the instrument and maps them
         // to localized display names; unmatched text shows as Unknown, and null shows as empty.
         if (modelID == null)
         {
            return string.Empty;
         }

         string modelText = string.Empty;

         switch (modelID)
         {
            case MODEL_APEX2_STD:
               modelText = SRApex2.Model_apex2_standard;
               break;
            case MODEL_APEX2_PLUS:
               modelText = SRApex2.Model_apex2_plus;
               break;
            case MODEL_APEX2_PRO:
               modelText = SRApex2.Model_apex2_pro;
               break;
            case MODEL_APEX2_MINING:
               modelText = SRApex2.Model_apex2_mining;
               break;
            default:
               modelText = SRGeneral.Unknown;
               break;
         }

         return modelText;
      }

      /// <summary>
      /// UpgradePath - Get the instrument  model name currently used on 
      /// the instrument and concatenate it with the instrument model name
      /// required after the upgrade. This allows the user to confirm this in
      /// the screen before they commit to the upgrade using the module id
      /// if there is one, otherwise display the version.
      /// </summary>
      protected override string UpgradePath
      {
         get
         {
            // Both sides are needed; with either missing the path is empty, otherwise it reads
            // current display name, delimiter, new display name.
            if ((lastModelDetected == null) |
                (newModelAllowed == null))
            {
               return string.Empty;
            }

            return GetModelText(lastModelDetected) + " " + SRGeneral.UpgradeDelimiter + " " + GetModelText(newModelAllowed);
         }
      }

      /// <summary>
      /// DetermineNewModel - Uses the serial number and password to determine
      /// the instrument model name required
      /// </summary>
      protected override String DetermineNewModel()
      {
         // The serial number is parsed as hexadecimal and the code as decimal; if either fails, no
         // model is allowed.
         uint sn;
         if (!UInt32.TryParse(lastSerialNumberDetected, NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out sn))
         {
            return null;
         }

         uint pw;
         if (!UInt32.TryParse(password.Text, out pw))
         {
            return null;
         }

         // Tries every ordered pair of different models, 12 pairs for four models. The first pair
         // whose generated password equals the code and whose current model matches
         // lastModelDetected gives the target. A code valid only for another starting model is
         // therefore rejected.
         for (int currentModelIndex = 0; currentModelIndex < MODELS.Length; currentModelIndex++)
         {
            for (int newModelIndex = 0; newModelIndex < MODELS.Length; newModelIndex++)
            {
               if (currentModelIndex == newModelIndex)
               {
                  continue;
               }

               if (SecurityModel.Tpseudll.ApexPump.GeneratePassword(sn, newModelIndex, currentModelIndex) == pw)
               {
                  if (lastModelDetected == MODELS[currentModelIndex])
                  {
                     return MODELS[newModelIndex].ToString();
                  }
               }
            }
         }

         return null;
      }

      /// <summary>
      /// serialNumber_EditValueChanged - Used to set the default text
      /// for the TextBox field and clear the password field.
      /// </summary>
      /// <param name="sender">Object that sends event</param>
      /// <param name="e">The System.EventArgs object</param>
      private void serialNumber_EditValueChanged(object sender, EventArgs e)
      {
         // Clearing the serial (instrument lost) also clears any typed code; a new serial moves
         // focus to the code box.
         if (serialNumber.Text.Length == 0)
         {
            instrumentSubTitle.Text = SRApex2.InstrumentSubTitle;
            password.Text = string.Empty;
         }
         else
         {
            instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
            password.Focus();
         }
      }

      /// <summary>
      /// password_EditValueChanged - Used to set the details for modules
      /// when the password (auth code) field changes.
      /// </summary>
      /// <param name="sender">Object that sends event</param>
      /// <param name="e">The System.EventArgs object</param>
      new private void password_EditValueChanged(object sender, EventArgs e)
      {
         // The code is evaluated only at exactly PASSWORD_LENGTH characters; any other length
         // clears newModelAllowed, which disables the upgrade group in OnIdle.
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
            instrumentSubTitle.Text = SRGeneral.ClickUpgradeButton;
         }
         else
         {
            upgradePath.Text = string.Empty;
            instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
         }
      }

      /// <summary>
      /// DetectInstrument - Used to detect which instrument is in the USB connector  
      /// </summary>
      protected override EDetection DetectInstrument()
      {
         EDetection result;
         // Only the first matching port is used if several instruments are plugged in.
         List<string> portNames = SerialPort.GetCDCPortNames(VID, PID);

         if (portNames.Count < 1)
         {
            lastSerialNumberDetected = null;
            lastModelDetected = null;
            return EDetection.FOUND_NO;
         }

         // A new port object is created for each detection so that it picks up the current port
         // name and settings.
         if (port != null)
         {
            port.Close();
            port = null;
         }
         port = new SerialPort();
         
         // Storing the found port in iniPort is what makes WriteIniFile save the detected COM
         // name.
         iniPort.PortName = portNames[0];
         port.PortName = iniPort.PortName;
         port.AutoDetectUsb = iniPort.AutoDetectUsb;
         port.infraRed =  iniPort.infraRed;
         if (port.Open())
         {
            string serialNumberString = ReadSerialNumber();

            if (serialNumberString != null)
            {
               // The model is read again only when the serial number changes; the same serial
               // returns FOUND_SAME without further traffic.
               if (serialNumberString != lastSerialNumberDetected)
               {
                  lastSerialNumberDetected = serialNumberString;
                  lastModelDetected = ReadModel();

                  // A serial without a readable model is treated as no instrument, so the next
                  // cycle tries detection again from scratch.
                  if (lastModelDetected == null)
                  {
                     lastSerialNumberDetected = null;
                     result = EDetection.FOUND_NO;
                  }
                  else
                  {
                     result = EDetection.FOUND_DIFFERENT;
                     WritePassword();
                  }
               }
               else
               {
                  result = EDetection.FOUND_SAME;
               }
            }
            else
            {
               lastSerialNumberDetected = null;
               lastModelDetected = null;
               result = EDetection.FOUND_NO;
            }
            port.Close();
         }
         else
         {
            lastSerialNumberDetected = null;
            lastModelDetected = null;
            result = EDetection.FOUND_NO;
         }

         return result;
      }

      /// <summary>
      /// UpgradeInstrument - Used to upgrade the instrument  
      /// </summary>
      protected override EUpgrade UpgradeInstrument()
      {
         // Same guard as SerialNumberUpdate: the model is written only if the connected
         // instrument's serial still equals the detected one.
         EDetection detection = EDetection.FOUND_NO;
         EUpgrade result = EUpgrade.FAILURE;

         if (port.Open())
         {
            string serialNumberString = ReadSerialNumber();

            if (serialNumberString != null)
            {
               if (serialNumberString != lastSerialNumberDetected)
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
               result = EUpgrade.SUCCESS;
            }

            port.Close();
         }

         return result;
      }
      #endregion
      #region Housekeeping

      /// <summary>
      /// Write control state to Ini file.
      /// </summary>
      public override void WriteIniFile()
      {
         //for Apex2 USB
         IniFile.WriteString(IniFile.APEX2, "communicationSettings", String.Join(",",CommunicationSettings));
      
      }


      #endregion
      /// <summary>
      /// Event handler. Called by Apex2UpdateControl for background operations.
      /// </summary>
      protected override void CommunicationProgressChanged(ProgressChangedEventArgs e)
      {
         // UserState carries the progress code from the background communication; each case
         // updates the screen to match.
         switch ((ECommunicationProgress)e.UserState)
         {
            case ECommunicationProgress.FOUND_NO:
               // Losing the instrument clears the displayed details and resets upgradePerformed.
               serialNumber.Text = string.Empty;
               model.Text = string.Empty;
               upgradePerformed = false;
               break;

            case ECommunicationProgress.FOUND_DIFFERENT:
               serialNumber.Text = lastSerialNumberDetected;
               model.Text = GetModelText(lastModelDetected);
               break;

            case ECommunicationProgress.FOUND_SAME:
               break;

            case ECommunicationProgress.UPGRADE_FAILED:
               XtraMessageBox.Show(
                  String.Format(SRApex2.UpgradeFailed, UpgradePath),
                  SRApplication.AppPrettyName + " - " + SRGeneral.Error,
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Error
               );
               break;

            case ECommunicationProgress.UPGRADE_SUCCEEDED:
               XtraMessageBox.Show(
                  String.Format(SRApex2.UpgradeSuccess, UpgradePath),
                  SRApplication.AppPrettyName + " - " + SRGeneral.Information,
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Information
               );

               // upgradePerformed is set only after a successful model or serial write.
               upgradePerformed = true;
               break;

            case ECommunicationProgress.SERIAL_NUMBER_FAILED:
               XtraMessageBox.Show(
                  this,
                  SRApex2.SerialNumberFailed,
                  SRApplication.AppPrettyName + " - " + SRGeneral.Error,
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Error
               );
               // The Set button is enabled again in both outcomes so that another serial write can
               // be tried.
               performSetSerialNumber.Enabled = true;
               break;

            case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
               XtraMessageBox.Show(
                  this,
                  SRApex2.SerialNumberSuccess,
                  SRApplication.AppPrettyName + " - " + SRGeneral.Information,
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Information
               );
               upgradePerformed = true;
               performSetSerialNumber.Enabled = true;
               break;
         }
      }

      private void performUpgrade_Click(object sender, EventArgs e)
      {
         // Like the Set button, only switches the mode so that the communication cycle runs
         // UpgradeInstrument.
         communicationMode = ECommunicationMode.UPGRADE;
      }

      /// <summary>
      /// Recomputes which groups and buttons are enabled. Everything that needs an instrument
      /// depends on a non-empty serial. Buttons also require communicationMode to be DETECT, so a
      /// second write can't start while one is pending.
      /// </summary>
      public override void OnIdle()
      {
         int SNCount = serialNumber.Text.Length;
         int setSNCount = setSerialNumber.Text.Length;

         modelGroup.Enabled = SNCount != 0;
         passwordGroup.Enabled = SNCount != 0;

         if (MainForm.Ignore_Security_Mode_Active)
         {
            manualUpgradeSelection.Enabled = SNCount != 0;
            upgradeGroup.Enabled = SNCount != 0;
            // In manual mode, index 0 is the "select model" placeholder, so a real model must be
            // chosen first.
            performUpgrade.Enabled = (manualUpgradeSelection.SelectedIndex > 0) & (communicationMode == ECommunicationMode.DETECT);
         }
         else
         {
            upgradeGroup.Enabled = newModelAllowed != null;
            performUpgrade.Enabled = (communicationMode == ECommunicationMode.DETECT);
         }

         setSerialNumberGroup.Enabled = (SNCount != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active);
         // Set is enabled only when the typed serial has exactly SERIAL_NUMBER_LENGTH characters
         // (7).
         performSetSerialNumber.Enabled = (setSNCount == SERIAL_NUMBER_LENGTH) & (communicationMode == ECommunicationMode.DETECT);
      }

      /// <summary>
      /// Fills the manual combo with a placeholder at index 0 and the four models in MODELS order.
      /// Any exception while adding is swallowed, and EndUpdate in finally always runs.
      /// DropDownRows is set to the item count so every entry shows without scrolling.
      /// </summary>
      private void PopulateManualSelection()
      {
         ComboBoxItemCollection items = manualUpgradeSelection.Properties.Items;
         items.Clear();

         try
         {
            items.BeginUpdate();

            items.Add(new ComboBoxItem(new Model(SRGeneral.SelectRequiredModel, "", "", -1)));
            items.Add(new ComboBoxItem(new Model(SRApex2.Model_apex2_standard, MODEL_APEX2_STD, MODEL_ID_APEX2_STD, LEVEL_NUMBER_APEX2_STD)));               
            items.Add(new ComboBoxItem(new Model(SRApex2.Model_apex2_plus, MODEL_APEX2_PLUS, MODEL_ID_APEX2_PLUS, LEVEL_NUMBER_APEX2_PLUS)));
            items.Add(new ComboBoxItem(new Model(SRApex2.Model_apex2_pro, MODEL_APEX2_PRO, MODEL_ID_APEX2_PRO, LEVEL_NUMBER_APEX2_PRO)));
            items.Add(new ComboBoxItem(new Model(SRApex2.Model_apex2_mining, MODEL_APEX2_MINING, MODEL_ID_APEX2_MINING, LEVEL_NUMBER_APEX2_MINING)));
         }
         catch (Exception)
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
         // Ignores the placeholder, so choosing it leaves any earlier newModelAllowed in place.
         if (manualUpgradeSelection.SelectedIndex < 1)
         {
            return;
         }

         Model item = manualUpgradeSelection.SelectedItem as Model;
         if (item != null)
         {
            newModelAllowed = item.ModelText;
         }
      }

      /// <summary>
      /// InitializeComponent - Designer stuff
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

      /// <summary>
      /// Dispose - Designer stuff
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         // Designer-generated dispose of the components container, then base disposal.
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }
   }
}
