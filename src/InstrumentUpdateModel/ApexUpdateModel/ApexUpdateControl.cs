/*
 * Talks to an instrument over a serial port for the update screen. Text commands are framed with a
 * sync byte, an ack byte, a size code and a two-byte CRC, and replies are read back and checked
 * against their own CRC. DetectInstrument stores the serial number and model in
 * lastSerialNumberDetected and lastModelDetected, and typing a six-digit authorisation code runs
 * DetermineNewModel, which sets newModelAllowed. The Upgrade and Set buttons only switch
 * communicationMode; UpgradeInstrument and SerialNumberUpdate then re-read the serial number and
 * write only when it still matches the detected one. CommunicationProgressChanged and OnIdle turn
 * this shared state into field text, message boxes and enabled controls.
 */
using MelreRen.ConversionModel;
using MelreRen.EncodingModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.IniFileModel;
using MelreRen.ResourceModel;
using MelreRen.SecurityModel.Tpseudll;
using MelreRen.SerialPortModel;
using MelreRen.Strings;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelreRen.InstrumentUpdateModel.ApexUpdateModel
{
  public class ApexUpdateControl : BaseInstrumentUpdateControl
  {
    #region Constants

    /// <summary>
    /// Number of characters the authorisation code must reach before password_EditValueChanged
    /// tries to derive an upgrade path.
    /// </summary>
    public const int PASSWORD_LENGTH = 6;
    /// <summary>
    /// Port name and auto-detect flag, comma-separated. Used when the ini file has no apexPump
    /// communicationSettings entry, then split into the two CommunicationSettings elements.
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
    /// Largest frame: a 64-byte payload plus three header bytes and two CRC bytes. BuildCommand and
    /// ReadReply both allocate a work buffer of this size.
    /// </summary>
    public const int MAX_PACKET_SIZE = 69;

    /// <summary>
    /// Every outgoing frame starts with SYNC_BYTE then ACK_BYTE. A reply counts as acknowledged
    /// only when its second byte is ACK_RESPONSE_BYTE.
    /// </summary>
    public const byte SYNC_BYTE = (byte)'\x54';
    public const byte ACK_BYTE = (byte)'\x01';
    public const byte ACK_RESPONSE_BYTE = (byte)'\x02';
    public const byte NACK_RESPONSE_BYTE = (byte)'\x03';
    #endregion

    #region Private Constants

    private const string MODEL_500 = "500";
    private const string MODEL_501 = "501";
    private const string MODEL_510 = "510";
    private const string MODEL_511 = "511";

    #endregion
    #region Private Constants

    private const string MODEL_ID_500 = "500";
    private const string MODEL_ID_501 = "501";
    private const string MODEL_ID_510 = "510";
    private const string MODEL_ID_511 = "511";

    /// <summary>
    /// Each level number equals that model's index in MODELS, and DetermineNewModel passes indices
    /// as levels to the password generator, so the two orders must stay in step.
    /// </summary>
    private const int LEVEL_NUMBER_500 = 0;
    private const int LEVEL_NUMBER_501 = 1;
    private const int LEVEL_NUMBER_510 = 2;
    private const int LEVEL_NUMBER_511 = 3;
    #endregion
    private System.ComponentModel.IContainer components;

    #region Private Constants

    /// <summary>
    /// This order fixes the level each model gets in DetermineNewModel's search.
    /// </summary>
    static string[] MODELS = new string[] { MODEL_500, MODEL_501, MODEL_510, MODEL_511 };
    #region Controls

    private DevExpress.XtraEditors.ComboBoxEdit manualUpgradeSelection;
    private DevExpress.XtraEditors.GroupControl setSerialNumberGroup;
    private DevExpress.XtraEditors.SimpleButton performSetSerialNumber;
    private TextEdit setSerialNumber; 
    #endregion

    #endregion

    #region Private Members

    /// <summary>
    /// Each command sent through SendCommand opens and closes this port itself.
    /// </summary>
    protected SerialPort port = new SerialPort();
    /// <summary>
    /// Exact text length the new serial number must have before OnIdle enables the Set button.
    /// </summary>
    public int SERIAL_NUMBER_LENGTH = 7;
    #endregion

    #region Constructors

    public ApexUpdateControl()
    {
      InitializeComponent();

      // When more advanced functionality is available then set the height
      // so that all the advanced control are visible immediately...
      if (MainForm.Engineering_Mode_Active)
      {
        // The taller layout leaves room for the serial-number group, which is shown only in
        // engineering and distributor modes.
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

      instrumentType = EInstrument.APEX_PUMP;
      instrumentTitle.Text = SRApex.InstrumentTitle;
      instrumentSubTitle.Text = SRApex.InstrumentSubTitle;

      Bitmap bmp = Resource.GetBitmap("Bitmaps.ApexPump_64x64.gif");
      if (bmp != null)
      {
        instrumentImage.Image = bmp;
      }

      if (!MainForm.Engineering_Mode_Active &
          !MainForm.Distributor_Mode_Active)
      {
        // Remove these controls...
        setSerialNumberGroup.Visible = false;
      }

      // With security ignored, the combo box takes the upgrade path's place, so any model can be
      // picked directly instead of one derived from an authorisation code.
      if (MainForm.Ignore_Security_Mode_Active)
      {
        // Remove these controls...
        upgradePath.Visible = false;
        // Show these controls..
        manualUpgradeSelection.Visible = true;

        // Ensure the select control is in the main control position...
        manualUpgradeSelection.Location = upgradePath.Location;
        manualUpgradeSelection.Size = upgradePath.Size;

        // Populate the manual upgrade selection control...
        PopulateManualSelection();
      }

      // Ensure instrument specific state is correct..
      serialNumber.Text = string.Empty;

      // Set the idle controls...
      OnIdle();

      // Read the current communication settings...
      CommunicationSettings = IniFile.ReadString("apexPump", "communicationSettings", DEFAULT_SETTINGS).Split(',');

      // Forced enable the infra red device for the tpseudll
      port.infraRed = true;
    }
    #endregion

    #region Properties

    public override bool IsSerial
    {
      get { return true; }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public override string[] CommunicationSettings
    {
      // The getter yields the same two-element form the setter expects, so WriteIniFile writes
      // back text such as "COM1,Y".
      get { return new string[] { port.PortName, port.AutoDetectUsb }; }
      // Needs at least two elements. value[0] is the port name, assigned only if it differs from
      // the current one; value[1] is the auto-detect flag and is always assigned.
      set
      {
        // These will be in the following format "COM1,Y"
        if (value[0] != port.PortName)
        {
          port.PortName = value[0];
        }
        port.AutoDetectUsb = value[1];
      }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Sends one framed command and optionally waits for a reply. The return value only says the
    /// port opened and the frame was sent. reply is filled only when a reply arrives in time,
    /// passes the CRC check and carries ACK_RESPONSE_BYTE; a checked reply with any other second
    /// byte leaves ackReply false and reply null.
    /// </summary>
    public bool SendCommand(string command, bool waitForReply, out string reply, out bool ackReply)
    {
      bool OK = false;
      reply = null;
      ackReply = false;

      byte[] commandBuffer = BuildCommand(command);

      if (port.Open())
      {
        if (SendBuffer(commandBuffer))
        {
          OK = true;

          if (waitForReply)
          {
            byte[] reply_buffer = ReadReply();

            if (reply_buffer != null)
            {
              if (CheckBlock(ref reply_buffer))
              {
                // CheckBlock already required at least three bytes, so index 1 exists here.
                if (reply_buffer[1] == ACK_RESPONSE_BYTE)
                {
                  ackReply = true;
                  reply = GetStringFromBuffer(ref reply_buffer);
                }
                else
                {
                  ackReply = false;
                }
              }
            }
          }
        }

        // The port is closed after every command, whether or not a reply came.
        port.Close();
      }
      return OK;
    }

    /// <summary>
    /// Only switches the mode; the actual write happens in SerialNumberUpdate.
    /// </summary>
    private void performSetSerialNumber_Click(object sender, EventArgs e)
    {
      communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
    }
    /// <summary>
    /// Sends glserial, then strips the trailing carriage return and the first character of the
    /// reply, so "A1234567\r" becomes "1234567". A one-character reply is kept as is, and null
    /// means no acknowledged reply.
    /// </summary>
    public string ReadSerialNumber()
    {
      string serialNumber = null;
      bool ackReply;

      SendCommand(GLSERIAL_COMMAND + COMMAND_TERMINATION, true, out serialNumber, out ackReply);

      if (serialNumber != null)
      {
        serialNumber = serialNumber.TrimEnd('\r');
        if (serialNumber.Length > 1)
        {
          serialNumber = serialNumber.Substring(1);
        }
      }

      return serialNumber;
    }
    /// <summary>
    /// gtestzl(1) and gtestzl(0) bracket the write. The result needs the ack of the write and of the
    /// closing gtestzl(0).
    /// </summary>
    public bool WriteSerialNumber()
    {
      string command, response;
      bool ackReply, written;

      // Enable access to the write command...
      command = "gtestzl(1)" + COMMAND_TERMINATION;
      // The acknowledgement of this enabling call is not used, because ackReply is overwritten by
      // the closing call.
      SendCommand(command, true, out response, out ackReply);

      // Send the new serial number...
      command = "glserial" + COMMAND_OPEN_BRACKET + "0" + setSerialNumber.Text + COMMAND_CLOSE_BRACKET + COMMAND_TERMINATION;
      // The new text is sent with a leading "0". A seven-character entry such as 1234567 gives
      // glserial(01234567) plus the terminator, 19 characters, which go out in a 32-byte block.
      SendCommand(command, true, out response, out written);

      // Disable access to the write command...
      command = "gtestzl(0)" + COMMAND_TERMINATION;
      SendCommand(command, true, out response, out ackReply);

      return written && ackReply;
    }
    /// <summary>
    /// Re-reads the serial number and writes the new one only when the reply equals
    /// lastSerialNumberDetected. A different or missing instrument gives FAILURE without any write.
    /// </summary>
    protected override EUpgrade SerialNumberUpdate()
    {
      EDetection detected = EDetection.FOUND_NO;
      EUpgrade upgrade = EUpgrade.FAILURE;

      if (port.Open())
      {
        string snRead = ReadSerialNumber();
        if (snRead != null)
        {
          // This stops some operators spending an age trying to replace a zero with an Oh 
          if (snRead != lastSerialNumberDetected)
          {
            detected = EDetection.FOUND_DIFFERENT;
          }
          else
          {
            detected = EDetection.FOUND_SAME;
          }
        }
        else
        {
          detected = EDetection.FOUND_NO;
        }

        if (detected == EDetection.FOUND_SAME)
        {
          if (WriteSerialNumber())
          {
            upgrade = EUpgrade.SUCCESS;
          }
        }

        port.Close();
      }

      return upgrade; 
    }
    /// <summary>
    /// Returns the gmodel reply without its trailing carriage return, or null when no acknowledged
    /// reply came. DetectInstrument treats null as no instrument.
    /// </summary>
    public string ReadModel()
    {
      string model = null;
      bool ackReply;

      SendCommand(GMODEL_COMMAND + COMMAND_TERMINATION, true, out model, out ackReply);

      if (model != null)
      {
        model = model.TrimEnd( '\r');
      }

      return model;
    }
    /// <summary>
    /// Sends gmodel(newModelAllowed,password), e.g. gmodel(510,123456) plus the terminator: 19
    /// characters in a 32-byte block. Success is the reply's acknowledgement, not the send result.
    /// </summary>
    public bool WriteModel()
    {
      string command, response;
      bool OK;

      command = "gmodel" + COMMAND_OPEN_BRACKET + newModelAllowed + COMMAND_DELIMITER + password.Text + COMMAND_CLOSE_BRACKET + COMMAND_TERMINATION;

      SendCommand(command, true, out response, out OK);
      return OK;
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Builds a frame as follows: byte 0 is sync, byte 1 is ack, and byte 2 is 0x40 ORed with the
    /// size code. Then comes the payload zero-padded to the block size, then the CRC high byte and
    /// low byte. For "gmodel\r" (7 chars) the block is 7, byte 2 is 0x47 and the frame is 12 bytes.
    /// For "glserial\r" (9 chars) the block rounds up to 16, byte 2 is 0x49 and the frame is 21
    /// bytes.
    /// </summary>
    private byte[] BuildCommand(string command)
    {
      int blockSize = CalcBlockSizeMin(command.Length);

      // Commands are expected to be at most 64 characters, so payload and framing fit this 69-byte
      // buffer. Zeroing it supplies the padding after the payload.
      byte[] buffer = new byte[MAX_PACKET_SIZE];
      Array.Clear(buffer, 0, buffer.Length);

      // start block
      buffer[0] = SYNC_BYTE;

      // ack byte
      buffer[1] = ACK_BYTE;

      // block size code
      buffer[2] = (byte)(0x40 | CalcBlockSizeCode(blockSize));

      // payload
      int iOffset = 3;
      foreach(char c in command)
      {
        buffer[iOffset++] = (byte)c;
      }

      // crc
      ushort crc = Crc.CalculateCRC(ref buffer, 1, (ushort)(blockSize + 2));
      buffer[blockSize + 3] = (byte)(crc >> 8);
      buffer[blockSize + 4] = (byte)(crc);

      // Only the used part of the work buffer is returned: block size plus five bytes.
      byte[] realBuffer = new byte[blockSize + 5];
      Array.Copy(buffer, 0, realBuffer, 0, realBuffer.Length);

      return realBuffer;
    }
    /// <summary>
    /// Payload lengths up to 8 keep their exact size, and longer ones round up to 16, 32 or 64. For
    /// example, a 20-character command gives 32 and an empty one gives 0.
    /// </summary>
    private byte CalcBlockSizeMin(int length)
    {
      byte blockSizeMin;
      if (length <= 8)
      {
        blockSizeMin = (byte)length;
      }
      else if (length <= 16)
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
    /// Gives the code for the size byte: 0 to 8 are the length itself, 9 means 16, 10 means 32 and
    /// 11 means 64. CalcBufferBlockSize reverses this mapping.
    /// </summary>
    private byte CalcBlockSizeCode(int length)
    {
      byte code;
      if (length <= 8)
      {
        code = (byte)length;
      }
      else if (length <= 16)
      {
        code = 9;
      }
      else if (length <= 32)
      {
        code = 10;
      }
      else
      {
        code = 11;
      }
      return code;
    }
    /// <summary>
    /// Reads the size from the low four bits of a size byte, ignoring the 0x40 flag, so 0x49 gives
    /// 16. Codes 11 to 15 all give 64.
    /// </summary>
    private int CalcBufferBlockSize(byte blockSizeCode)
    {
      blockSizeCode &= 0x0f;
      byte size;
      if (blockSizeCode <= 8)
      {
        size = blockSizeCode;
      }
      else if (blockSizeCode == 9)
      {
        size = 16;
      }
      else if (blockSizeCode == 10)
      {
        size = 32;
      }
      else
      {
        size = 64;
      }
      return size;
    }
    /// <summary>
    /// Accepts a reply only if it holds its own declared block size plus five bytes and the
    /// big-endian CRC after the payload matches one recomputed over the same range BuildCommand
    /// uses. Bytes beyond the declared frame are not examined.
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

      // CRC check
      ushort crcCalc = Crc.CalculateCRC(ref buffer, 1, (ushort)(blockSize + 2));

      ushort crcBuffer = (ushort)((buffer[blockSize + 3] << 8) | buffer[blockSize + 4]);

      if (crcCalc != crcBuffer)
      {
        return false;
      }

      return true;
    }
    /// <summary>
    /// Writes the frame, then waits up to five seconds for BytesUsedTQ to fall to zero, yielding
    /// the thread between checks. It returns true whether or not the queue drained in time.
    /// </summary>
    private bool SendBuffer(byte[] buffer)
    {
      port.WriteBinary(buffer);

      long ticks = DateTime.Now.Ticks;
      ticks += (5 * TimeSpan.TicksPerSecond);

      while (DateTime.Now.Ticks < ticks)
      {
        if (port.BytesUsedTQ <= 0)
        {
          break;
        }
        System.Threading.Thread.Sleep(0);
      }

      return true;
    }
    /// <summary>
    /// Returns the whole padded payload (block size bytes from index 3) with trailing spaces
    /// trimmed, or null if the buffer is shorter than its declared frame.
    /// </summary>
    private string GetStringFromBuffer(ref byte[] buffer)
    {
      int blockSize = CalcBufferBlockSize(buffer[2]);
      if (buffer.Length < blockSize + 5)
      {
        return null;
      }

      byte[] stringBuffer = new byte[blockSize];

      Array.Copy(buffer, 3, stringBuffer, 0, stringBuffer.Length);

      return Conversion.ByteArrayToString(stringBuffer).TrimEnd(' ');
    }
    /// <summary>
    /// Collects reply chunks for up to three tenths of a second. Once three bytes are in, the size
    /// byte fixes the expected frame length, and the frame is returned as soon as that many bytes
    /// have arrived, cut to exactly that length. A timeout or any exception gives null.
    /// </summary>
    private byte[] ReadReply()
    {
      try
      {
        int totalBytes = 0;
        byte[] buffer = new byte[MAX_PACKET_SIZE];
        int frameLength = buffer.Length;
        bool complete = false;
        bool firstRead = true;

        Array.Clear(buffer, 0, buffer.Length);

        long ticksEnd;
        ticksEnd = DateTime.Now.Ticks + (3 * TimeSpan.TicksPerSecond / 10);

        while (DateTime.Now.Ticks < ticksEnd)
        {
          byte[] read_buffer;
          read_buffer = port.ReadBinary();

          if (read_buffer != null)
          {
            // Chunk bytes beyond the buffer's free space are dropped, so totalBytes never exceeds
            // 69.
            int iCommit = Math.Min(buffer.Length - totalBytes, read_buffer.Length);
            Array.Copy(read_buffer, 0, buffer, totalBytes, iCommit);

            totalBytes += iCommit;

            if (totalBytes >= 3)
            {
              if (firstRead)
              {
                // Computed once from the first three bytes; for example, size byte 0x47 gives a
                // 12-byte frame.
                frameLength = CalcBufferBlockSize(buffer[2]) + 5;
                firstRead = false;
              }
            }

            if (totalBytes >= frameLength)
            {
              complete = true;
              break;
            }
          }

          if (totalBytes >= buffer.Length)
          {
            break;
          }

          System.Threading.Thread.Sleep(0);
        }

        byte[] return_buffer = null;

        if (complete)
        {
          return_buffer = new byte[frameLength];
          Array.Copy(buffer, 0, return_buffer, 0, return_buffer.Length);
        }

        return return_buffer;
      }
      catch(Exception)
      {
        // do nothing...
      }

      return null;
    }

    /// <summary>
    /// Maps the four model ids to their display text. Any other id gives the unknown text, and null
    /// gives an empty string.
    /// </summary>
    protected override string GetModelText(string modelID)
    {
      if (modelID == null)
      {
        return string.Empty;
      }

      string text = string.Empty;

      switch (modelID)
      {
        case MODEL_500:
          text = SRApex.Model500;
          break;
        case MODEL_501:
          text = SRApex.Model501;
          break;
        case MODEL_510:
          text = SRApex.Model510;
          break;
        case MODEL_511:
          text = SRApex.Model511;
          break;
        default:
          text = SRGeneral.Unknown;
          break;
      }
      return text;
    }

    /// <summary>
    /// Joins the detected and allowed model texts around the upgrade delimiter, or gives an empty
    /// string while either model is null.
    /// </summary>
    protected override string UpgradePath
    {
      get
      {
        if ((lastModelDetected == null) | (newModelAllowed == null))
        {
          return string.Empty;
        }

        return GetModelText(lastModelDetected) + " " +
               SRGeneral.UpgradeDelimiter + " " +
               GetModelText(newModelAllowed);
      }
    }

    /// <summary>
    /// Finds the model the authorisation code unlocks. The serial number is parsed as hex (e.g.
    /// "1234567" becomes 0x1234567) and the code as a decimal uint; if either parse fails, it
    /// returns null. Every ordered pair of different levels, 12 in all, is tried. The first pair
    /// whose generated password equals the code and whose source model equals lastModelDetected
    /// returns the destination model.
    /// </summary>
    protected override string DetermineNewModel()
    {
      // Convert the serial number to an unsigned integer.... it is actually transmitted in hex...
      uint uSerialNumber;
      if (uint.TryParse(lastSerialNumberDetected, System.Globalization.NumberStyles.HexNumber, System.Threading.Thread.CurrentThread.CurrentCulture, out uSerialNumber) == false)
      {
        return null;
      }

      // Convert the password to an unsigned integer
      uint uPassword;
      if (uint.TryParse(password.Text, out uPassword) == false)
      {
        return null;
      }

      // Try the following combination: Source Model vs Destination model
      // but not for the same model...

      for (int sourceModelLevel = 0; sourceModelLevel < MODELS.Length; sourceModelLevel++)
      {
        for (int destModelLevel = 0; destModelLevel < MODELS.Length; destModelLevel++)
        {
          if (sourceModelLevel != destModelLevel)
          {
            // Then try the create the password....
            uint generatedPassword = ApexPump.GeneratePassword(uSerialNumber, destModelLevel, sourceModelLevel);

            // Is it valid...
            if (generatedPassword == uPassword)
            {
              // We might already have detected the source model...
              if (lastModelDetected == MODELS[sourceModelLevel])
              {
                // We have an upgrade path...
                return MODELS[destModelLevel];
              }
            }
          }
        }
      }

      // No upgrade available...
      return null;
    }

    /// <summary>
    /// An empty serial number means no instrument, so the subtitle is restored and the code
    /// cleared. Otherwise the user is prompted for the authorisation code and focus moves to it.
    /// </summary>
    private void serialNumber_EditValueChanged(object sender, EventArgs e)
    {
      if (serialNumber.Text.Length == 0)
      {
        instrumentSubTitle.Text = SRApex.InstrumentSubTitle;
        password.Text = string.Empty;
      }
      else
      {
        instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
        password.Focus();
      }
    }

    /// <summary>
    /// Any length other than six clears newModelAllowed, so a partial or overlong code leaves no
    /// upgrade path from an earlier code.
    /// </summary>
    private void password_EditValueChanged(object sender, EventArgs e)
    {
      // Only do this if password length is full length... (generate upgrade path)
      if (password.Text.Length == PASSWORD_LENGTH)
      {
        // Ensure we have a serial number...
        // This function is not dependent upon the gui...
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
    /// Compares the read serial number with the stored one. A new number triggers a model read: if
    /// that fails, the serial number is cleared and FOUND_NO returned, otherwise FOUND_DIFFERENT.
    /// An unchanged number gives FOUND_SAME without a model read, no reply clears both stored
    /// values, and a port that will not open gives FOUND_NO while keeping them.
    /// </summary>
    protected override EDetection DetectInstrument()
    {
      EDetection detection;
      if (port.Open())
      {
        string snReplyString = ReadSerialNumber();
        if (snReplyString != null)
        {
          if (snReplyString != lastSerialNumberDetected)
          {
            lastSerialNumberDetected = snReplyString;
            lastModelDetected = ReadModel();
            if (lastModelDetected == null)
            {
              // The settings are correct but we have not detected anything on the port...
              lastSerialNumberDetected = null;
              detection = EDetection.FOUND_NO;
            }
            else
            {
              detection = EDetection.FOUND_DIFFERENT;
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
    /// Writes the model only when the re-read serial number still equals lastSerialNumberDetected.
    /// Otherwise, or when the write is not acknowledged, it returns FAILURE.
    /// </summary>
    protected override EUpgrade UpgradeInstrument()
    {
      EDetection detected = EDetection.FOUND_NO;
      EUpgrade upgrade = EUpgrade.FAILURE;

      if (port.Open())
      {
        string snRead = ReadSerialNumber();
 
        if (snRead != null)
        {
          // This stops some operators spending an age trying to replace a zero with an Oh 
          if (snRead != lastSerialNumberDetected)
          {
            detected = EDetection.FOUND_DIFFERENT;
          }
          else
          {
            detected = EDetection.FOUND_SAME;
          }
        }
        else
        {
          detected = EDetection.FOUND_NO; 
        }

        if (detected == EDetection.FOUND_SAME)
        {
          if (WriteModel())
          {
            upgrade = EUpgrade.SUCCESS;
          }
        }

        port.Close();
      }

      return upgrade; 
    }

    /// <summary>
    /// Writes the settings in the same "port,flag" form the constructor reads back.
    /// </summary>
    public override void WriteIniFile()
    {
      IniFile.WriteString("apexPump", "communicationSettings", string.Join(",", CommunicationSettings));
    }

    /// <summary>
    /// Turns a progress state carried in e.UserState into the UI. FOUND_NO clears the fields and
    /// upgradePerformed, and FOUND_DIFFERENT shows the stored serial number and model text. Upgrade
    /// and serial-number outcomes are reported through message boxes, and both serial-number
    /// outcomes re-enable the Set button; states not listed change nothing.
    /// </summary>
    protected override void CommunicationProgressChanged(System.ComponentModel.ProgressChangedEventArgs e)
    {
      switch((ECommunicationProgress)e.UserState)
      {
        case ECommunicationProgress.FOUND_NO:
          {
            // Nothing found this serial port setting...
            serialNumber.Text = string.Empty;
            model.Text = string.Empty;

            upgradePerformed = false;

            break;
          }
        case ECommunicationProgress.FOUND_DIFFERENT:
          {
            // Something found this port setting but the serial number is different...
            serialNumber.Text = lastSerialNumberDetected;
            model.Text = GetModelText(lastModelDetected);
            break;
          }
        case ECommunicationProgress.UPGRADE_FAILED:
          {
            XtraMessageBox.Show(this,
                                string.Format(SRApex.UpgradeFailed, UpgradePath),
                                SRApplication.AppPrettyName + " - " + SRGeneral.Error,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            break;
          }
        case ECommunicationProgress.UPGRADE_SUCCEEDED:
          {
            XtraMessageBox.Show(this,
                                string.Format(SRApex.UpgradeSuccess, UpgradePath),
                                SRApplication.AppPrettyName + " - " + SRGeneral.Information,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);

            upgradePerformed = true;
            break;
          }
        case ECommunicationProgress.SERIAL_NUMBER_FAILED:
          {
            XtraMessageBox.Show(this,
                                SRApex.SerialNumberFailed,
                                SRApplication.AppPrettyName + " - " + SRGeneral.Error,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            performSetSerialNumber.Enabled = true;
            break;
          }
        case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
          {
            XtraMessageBox.Show(this,
                                SRApex.SerialNumberSuccess,
                                SRApplication.AppPrettyName + " - " + SRGeneral.Information,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);

            upgradePerformed = true;

            performSetSerialNumber.Enabled = true;

            break;
          }
        default:
          break;
      }
    }
    /// <summary>
    /// Only switches the mode; the write happens in UpgradeInstrument.
    /// </summary>
    private void performUpgrade_Click(object sender, EventArgs e)
    {
      communicationMode = ECommunicationMode.UPGRADE;
    }
    /// <summary>
    /// Recomputes enabled states from current text and mode. The model and code groups need a
    /// detected serial number. In security-ignore mode, Upgrade needs a real model chosen above the
    /// placeholder plus DETECT mode; otherwise the upgrade group needs newModelAllowed and the
    /// button needs DETECT mode. Set needs exactly SERIAL_NUMBER_LENGTH characters and DETECT mode.
    /// </summary>
    public override void OnIdle()
    {
      int iLength = serialNumber.Text.Length;
      int setLength = setSerialNumber.Text.Length;

      modelGroup.Enabled = (iLength != 0);
      passwordGroup.Enabled = (iLength != 0);

      if (MainForm.Ignore_Security_Mode_Active)
      {
        manualUpgradeSelection.Enabled = (iLength != 0);
        upgradeGroup.Enabled = (iLength != 0);
        performUpgrade.Enabled = (manualUpgradeSelection.SelectedIndex > 0) & (communicationMode == ECommunicationMode.DETECT);
      }
      else
      {
        upgradeGroup.Enabled = (newModelAllowed != null);
        performUpgrade.Enabled = (communicationMode == ECommunicationMode.DETECT);
      }

      setSerialNumberGroup.Enabled = ((iLength != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active));
      performSetSerialNumber.Enabled = (setLength == SERIAL_NUMBER_LENGTH & (communicationMode == ECommunicationMode.DETECT));
    }

    /// <summary>
    /// Fills the combo with a placeholder at index 0 (level -1, empty ids) followed by the four
    /// models in level order, then selects the placeholder. DropDownRows is set to the item count
    /// so all entries show at once.
    /// </summary>
    private void PopulateManualSelection()
    {
      ComboBoxItemCollection collection = manualUpgradeSelection.Properties.Items;

      // Clear the collection every time, to ensure we don't run out of memory...
      collection.Clear();

      try
      {
        collection.BeginUpdate();

        // Begin by inserting the appropriate caption...
        collection.Add(new ComboBoxItem(new Model(SRGeneral.SelectRequiredModel, string.Empty, string.Empty, -1)));

        collection.Add(new ComboBoxItem(new Model(SRApex.Model500, MODEL_500, MODEL_ID_500, LEVEL_NUMBER_500)));
        collection.Add(new ComboBoxItem(new Model(SRApex.Model501, MODEL_501, MODEL_ID_501, LEVEL_NUMBER_501)));
        collection.Add(new ComboBoxItem(new Model(SRApex.Model510, MODEL_510, MODEL_ID_510, LEVEL_NUMBER_510)));
        collection.Add(new ComboBoxItem(new Model(SRApex.Model511, MODEL_511, MODEL_ID_511, LEVEL_NUMBER_511)));
      }
      catch (Exception)
      {
        // ignore!
      }
      finally
      {
        // EndUpdate runs even if adding fails, so the collection never stays in update mode.
        collection.EndUpdate();
      }

      // By default select the first index...
      if (collection.Count > 0)
      {
        manualUpgradeSelection.SelectedIndex = 0;
        manualUpgradeSelection.Properties.DropDownRows = collection.Count;
      }

    }

    #endregion
    #region Event Handlers

    /// <summary>
    /// Index 0 is the placeholder, so selecting it leaves newModelAllowed unchanged. A selected
    /// item that is a Model sets newModelAllowed from its ModelText.
    /// </summary>
    private void manualUpgradeSelection_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (manualUpgradeSelection.SelectedIndex < 1)
        return;

      Model currModel = manualUpgradeSelection.SelectedItem as Model;
      if (currModel != null)
      {
        newModelAllowed = currModel.ModelText;
      }
    }


    #endregion
    /// <summary>
    /// Disposes the designer container, when one exists, before the base class cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (this.components != null))
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }
    /// <summary>
    /// Creates the four controls this class adds and wires handlers onto controls declared in the
    /// base class: the serial number and code editors and the Upgrade button. Each BeginInit or
    /// SuspendLayout is paired with an EndInit or ResumeLayout at the end. Setting child index 0 in
    /// turn leaves setSerialNumberGroup frontmost.
    /// </summary>
    private void InitializeComponent()
    {
      this.manualUpgradeSelection = new DevExpress.XtraEditors.ComboBoxEdit();
      this.setSerialNumberGroup = new DevExpress.XtraEditors.GroupControl();
      this.performSetSerialNumber = new DevExpress.XtraEditors.SimpleButton();
      this.setSerialNumber = new DevExpress.XtraEditors.TextEdit();
      this.serialNumberGroup.BeginInit();
      this.serialNumberGroup.SuspendLayout();
      this.serialNumber.Properties.BeginInit();
      this.passwordGroup.BeginInit();
      this.passwordGroup.SuspendLayout();
      this.password.Properties.BeginInit();
      this.upgradeGroup.BeginInit();
      this.upgradeGroup.SuspendLayout();
      this.upgradePath.Properties.BeginInit();
      this.modelGroup.BeginInit();
      this.modelGroup.SuspendLayout();
      this.model.Properties.BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).BeginInit();
      this.manualUpgradeSelection.Properties.BeginInit();
      this.setSerialNumberGroup.BeginInit();
      this.setSerialNumberGroup.SuspendLayout();
      this.setSerialNumber.Properties.BeginInit();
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
      this.manualUpgradeSelection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.manualUpgradeSelection.Location = new System.Drawing.Point(383, 30);
      this.manualUpgradeSelection.Name = "manualUpgradeSelection";
      this.manualUpgradeSelection.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
      this.manualUpgradeSelection.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
      this.manualUpgradeSelection.Size = new System.Drawing.Size(118, 20);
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
      // ApexUpdateControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.setSerialNumberGroup);
      this.Name = "ApexUpdateControl";
      this.Size = new System.Drawing.Size(518, 349);
      this.Controls.SetChildIndex(this.upgradeGroup, 0);
      this.Controls.SetChildIndex(this.passwordGroup, 0);
      this.Controls.SetChildIndex(this.instrumentSubTitle, 0);
      this.Controls.SetChildIndex(this.serialNumberGroup, 0);
      this.Controls.SetChildIndex(this.modelGroup, 0);
      this.Controls.SetChildIndex(this.instrumentImage, 0);
      this.Controls.SetChildIndex(this.instrumentTitle, 0);
      this.Controls.SetChildIndex(this.setSerialNumberGroup, 0);
      this.serialNumberGroup.EndInit();
      this.serialNumberGroup.ResumeLayout(false);
      this.serialNumber.Properties.EndInit();
      this.passwordGroup.EndInit();
      this.passwordGroup.ResumeLayout(false);
      this.password.Properties.EndInit();
      this.upgradeGroup.EndInit();
      this.upgradeGroup.ResumeLayout(false);
      this.upgradePath.Properties.EndInit();
      this.modelGroup.EndInit();
      this.modelGroup.ResumeLayout(false);
      this.model.Properties.EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).EndInit();
      this.manualUpgradeSelection.Properties.EndInit();
      this.setSerialNumberGroup.EndInit();
      this.setSerialNumberGroup.ResumeLayout(false);
      this.setSerialNumber.Properties.EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
  }
}
