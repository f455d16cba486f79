/*
 * A Windows Forms control that finds a CEL-24x instrument over USB HID, reads its serial number
 * and model, and can write a new model or a new serial number to it. Commands are framed text
 * strings. SendCommand locates the device on demand, swaps one report and passes the reply to
 * ExtractReplyText, which returns the value between the parentheses after an optional checksum
 * test. DetectInstrument caches lastSerialNumberDetected and lastModelDetected, and the upgrade
 * and serial-number writers compare a fresh serial read against that cache before they change
 * anything. In normal mode a six-character authorisation code is matched against generated
 * passwords to pick the allowed model; in ignore-security mode a combo box picks it directly.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using System.ComponentModel;
using System.Drawing;
using DevExpress.XtraBars;
using MelreRen.ResourceModel;
using MelreRen.Strings;
using MelreRen.UsbModel;
using MelreRen.SecurityModel.Tpseudll;
using MelreRen.ConversionModel;

namespace MelreRen.InstrumentUpdateModel.Cel24xUpdateModel
{
    /// <summary>
    /// Instrument page for the CEL-24x family. It overrides the base control's detection, upgrade,
    /// serial-number and progress hooks and adds HID command exchange.
    /// </summary>
    public class Cel24xUpdateControl : InstrumentUpdateModel.BaseInstrumentUpdateModel.BaseInstrumentUpdateControl
    {
        #region Constants

        /// <summary>
        /// password_EditValueChanged only tries to decode the authorisation code when it has
        /// exactly this many characters.
        /// </summary>
        public const int PASSWORD_LENGTH = 6;
        /// <summary>
        /// Framing characters. A reply must contain all four, and ExtractReplyText reads the value
        /// between VALUE_START and VALUE_END and any checksum between VALUE_END and COMMAND_END.
        /// </summary>
        public const String COMMAND_START = "<";
        public const String COMMAND_END = ">";
        public const String VALUE_START = "(";
        public const String VALUE_END = ")";
        public const String READ_SERIAL_COMMAND = "<SERIAL(?)>";
        /// <summary>
        /// Only the command word; WriteSerialNumber wraps it in the framing characters around the
        /// text typed in setSerialNumber.
        /// </summary>
        public const String SET_SERIAL_COMMAND = "SETSER";
        public const String READ_MODEL_COMMAND = "<MODEL(?)>";
        /// <summary>
        /// Format string whose placeholder WriteModel fills with the model text after its first
        /// four characters are removed.
        /// </summary>
        public const String WRITE_MODEL_COMMAND = "<MODEL({0})>";
        /// <summary>
        /// Unlock commands sent before a write: WriteSerialNumber sends the first and WriteModel
        /// the second, and each write goes ahead only if the reply is exactly REPLY_OK.
        /// </summary>
        public const String COMMAND_ZPASS_8441167 = "<ZPASS(8441167)>";
        public const String COMMAND_ZPASS_7405143 = "<ZPASS(7405143)>";
        public const String REPLY_OK = "OK";
        public const String REPLY_ERR = "ERR";
        /// <summary>
        /// Serial numbers are cut to this many trailing characters when read, and the Set button is
        /// enabled only when setSerialNumber holds exactly this many characters.
        /// </summary>
        public const int SERIAL_NUMBER_LENGTH = 7;
        /// <summary>
        /// Model strings as compared against replies to READ_MODEL_COMMAND and used as the values
        /// in MODELS and newModelAllowed.
        /// </summary>
        public const String MODEL_CEL_240 = "CEL-240";
        public const String MODEL_CEL_242 = "CEL-242";
        public const String MODEL_CEL_244 = "CEL-244";
        public const String MODEL_CEL_246 = "CEL-246";
        public const String MODEL_CEL_24X = "CEL-24X";
        /// <summary>
        /// Short IDs used only when building the manual selection items.
        /// </summary>
        private const String MODEL_ID_CEL_240 = "240";
        private const String MODEL_ID_CEL_242 = "242";
        private const String MODEL_ID_CEL_244 = "244";
        private const String MODEL_ID_CEL_246 = "246";
        private const String MODEL_ID_CEL_24X = "24X";

        /// <summary>
        /// Levels 0 to 4 match the index of each model in MODELS, so a level can also be read as a
        /// MODELS index.
        /// </summary>
        private const int LEVEL_NUMBER_CEL_240 = 0;
        private const int LEVEL_NUMBER_CEL_242 = 1;
        private const int LEVEL_NUMBER_CEL_244 = 2;
        private const int LEVEL_NUMBER_CEL_246 = 3;
        private const int LEVEL_NUMBER_CEL_24X = 4;

        #endregion Constants

        #region Private fields

        /// <summary>
        /// Designer container. Nothing in this class assigns it, so Dispose checks it for null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        #endregion  Private fields
        #region Fields

        /// <summary>
        /// HID channel shared by every command method; its hidDetected flag decides whether a
        /// command is sent at all.
        /// </summary>
        protected Hid hid = new Hid();

        #endregion

        #region Constructor

        /// <summary>
        /// Sets the page height and visibility for the active mode, fills the title and image, and
        /// leaves the password and upgrade groups disabled until OnIdle sees a serial number.
        /// </summary>
        public Cel24xUpdateControl()
            : base()
        {
            InitializeComponent();
            // Engineering and Distributor modes both use the taller 435 layout; any other mode
            // gets 345, and the set-serial group is hidden in those same modes further down.
            if (MainForm.Engineering_Mode_Active)
            {
                defaultHeight = 435;
            }
            else
            {
                if (MainForm.Distributor_Mode_Active)
                {
                    defaultHeight = 435;
                }
                else
                {
                    defaultHeight = 345;
                }
            }
            instrumentType = InstrumentUpdateControl.EInstrument.CEL_24X;
            instrumentTitle.Text = SRCel24x.InstrumentTitle;
            instrumentSubTitle.Text = SRCel24x.InstrumentSubTitle;
            // If the bitmap resource is missing, the designer's image is kept.
            Bitmap bitmap = Resource.GetBitmap("Bitmaps.Cel24x_64x64.gif");
            if (bitmap != null)
            {
                this.instrumentImage.Image = bitmap;
            }
            if (!(MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active))
            {
                this.setSerialNumberGroup.Visible = false;
            }
            // In ignore-security mode the read-only upgrade path box is swapped for a combo box in
            // the same place and size, so the model is picked by hand instead of being decoded
            // from a password.
            if (MainForm.Ignore_Security_Mode_Active)
            {
                this.upgradePath.Visible = false;
                this.manualUpgradeSelection.Visible = true;
                this.manualUpgradeSelection.Location = this.upgradePath.Location;
                this.manualUpgradeSelection.Size = this.upgradePath.Size;
                PopulateManualSelection();
            }
            else
            {
                this.manualUpgradeSelection.Visible = false;
            }
            this.serialNumber.Text = string.Empty;
            this.passwordGroup.Enabled = false;
            this.upgradeGroup.Enabled = false;
            // Vendor and product IDs set on the Hid object before any LocateHid call.
            hid.vid = 0x1781; 
            hid.pid = 0x0F1C; 
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Thread safe method that tries to locate the HID.
        /// </summary>
        public bool LocateHid()
        {
            // hid.LocateHID takes this control's window Handle, so a call from a worker thread is
            // re-run on the UI thread via Invoke and its boolean result is unboxed.
            if (this.InvokeRequired)
            {
                LocateHidDelegate function = new LocateHidDelegate(LocateHid);
                return (bool)this.Invoke(function, (object[])null);
            }
            return hid.LocateHID(this.Handle, false);
        }

        /// <summary>
        /// Returns the value between the first "(" and the first ")" of a reply, or an empty string
        /// if inText is null, a marker is missing, the markers are out of order (the Substring
        /// exception is caught), or the checksum does not match.
        /// </summary>
        public string ExtractReplyText(string inText)
        {
            String replyText = string.Empty;
            if (inText == null)
            {
                return string.Empty;
            }

            try
            {
                // Simple validation.
                int idx_start_marker = inText.IndexOf(COMMAND_START);
                int idx_end_marker = inText.IndexOf(COMMAND_END);
                int idx_value_start_marker = inText.IndexOf(VALUE_START);
                int idx_value_end_marker = inText.IndexOf(VALUE_END);
                if (idx_start_marker < 0 | idx_end_marker < 0 | idx_value_start_marker < 0 | idx_value_end_marker < 0)
                {
                    return string.Empty;
                }

                // Take the text between "(" and ")".
                replyText = inText.Substring(idx_value_start_marker + 1, idx_value_end_marker - idx_value_start_marker - 1);

                // Check CRC if present.
                String crc = inText.Substring(idx_value_end_marker + 1, (idx_end_marker - idx_value_end_marker - 1));
                // The checksum is the sum of every character code from the start of the text up to
                // and including ")", kept to the low byte and compared with the hex digits before
                // ">". Example: "<X(OK)7F>" sums 60+88+40+79+75+41 = 383, and 383 & 0xFF = 127 =
                // 0x7F, so "OK" is returned. Hex text that will not parse throws and also yields
                // an empty string.
                if (crc.Length > 0)
                {
                    Int32 calculatedCrc = 0;
                    for (int i = 0; i <= idx_value_end_marker; i++)
                    {
                        calculatedCrc += Convert.ToInt32(inText[i]);
                    }
                    calculatedCrc = calculatedCrc & 0x00FF;
                    int replyCRC = Int32.Parse(crc, System.Globalization.NumberStyles.HexNumber);
                    if ((calculatedCrc - replyCRC) != 0)
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            return replyText;
        }

        /// <summary>
        /// Returns null when no device is found or SwapReports returns null. A reply that fails
        /// ExtractReplyText comes back as an empty string, not null, and callers compare against
        /// REPLY_OK or use the text as a value.
        /// </summary>
        public string SendCommand(string command)
        {
            string responseText = null;

            // The device is located lazily, so any command can be the first call after the device
            // is plugged in.
            if (!this.hid.hidDetected)
            {
                this.LocateHid();
            }

            if (this.hid.hidDetected)
            {
                // BuildCommand passes the text through unchanged, so the caller must supply the
                // complete framed command.
                byte[] CommandString = Conversion.StringToByteArray(this.BuildCommand(command));
                byte[] ResponseData = this.hid.SwapReports(CommandString);
                if (ResponseData != null)
                {
                    responseText = Conversion.ByteArrayToString(ResponseData);
                    responseText = this.ExtractReplyText(responseText);
                }

            }
            return responseText;
        }

        /// <summary>
        /// Strips a trailing carriage return and keeps only the last SERIAL_NUMBER_LENGTH
        /// characters. For example, a 9-character value "0012345AB" becomes "12345AB". Shorter
        /// values are returned as they are, and null passes straight through.
        /// </summary>
        public string ReadSerialNumber()
        {
            string serial = SendCommand(READ_SERIAL_COMMAND); 
            if (serial != null)
            {
                serial = serial.TrimEnd('\r');
                if (serial.Length > SERIAL_NUMBER_LENGTH)
                {
                    serial = serial.Substring(serial.Length - SERIAL_NUMBER_LENGTH);
                }
            }
            return serial;
        }

        /// <summary>
        /// Two steps that must succeed in order: the unlock command, then SETSER with the typed
        /// serial. A null reply or any reply other than "OK" at either step returns false, and the
        /// second command is never sent if the first fails.
        /// </summary>
        public bool WriteSerialNumber()
        {
            bool result = false;
            string reply = SendCommand(COMMAND_ZPASS_8441167);
            if (reply != null)
            {
                if (reply == REPLY_OK)
                {
                    reply = SendCommand(COMMAND_START + SET_SERIAL_COMMAND + VALUE_START + this.setSerialNumber.Text + VALUE_END + COMMAND_END);
                    if (reply != null)
                    {
                        if (reply == REPLY_OK)
                        {
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only switches communicationMode; the handler itself sends nothing to the instrument.
        /// </summary>
        private void performSetSerialNumber_Click(object sender, EventArgs e)
        {
            this.communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
        }

        /// <summary>
        /// Writes the new serial only if the serial read now equals the one cached at detection, so
        /// a device swapped or unplugged since then is not written. FOUND_DIFFERENT and FOUND_NO
        /// both return FAILURE without sending anything.
        /// </summary>
        protected override EUpgrade SerialNumberUpdate()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade result = EUpgrade.FAILURE;
            string serialNumberDetected = ReadSerialNumber();
            if (serialNumberDetected != null)
            {
                if (serialNumberDetected != this.lastSerialNumberDetected)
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

            if (detection == InstrumentUpdateControl.EDetection.FOUND_SAME)
            {
                if (WriteSerialNumber())
                {
                    result = EUpgrade.SUCCESS;
                }
            }

            return result;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns the raw reply value, or null as described for SendCommand. DetectInstrument
        /// stores it in lastModelDetected.
        /// </summary>
        public string ReadModel()
        {
            return SendCommand(READ_MODEL_COMMAND); 
        }

        /// <summary>
        /// Same two-step pattern as WriteSerialNumber, using the other unlock command, followed by
        /// the model write.
        /// </summary>
        public bool WriteModel()
        {
            bool result = false;
            string reply = SendCommand(COMMAND_ZPASS_7405143);
            if (reply != null)
            {
                if (reply == REPLY_OK)
                {
                    string model;
                    // Drops the first four characters of the model string. For example, "CEL-246"
                    // becomes "246" and the command sent is "<MODEL(246)>". A string of four
                    // characters or fewer is sent whole.
                    if (newModelAllowed.Length > 4)
                    {
                        model = newModelAllowed.Substring(4, (newModelAllowed.Length - 4));
                    }
                    else
                    {
                        model = newModelAllowed;
                    }
                    string command = string.Format(WRITE_MODEL_COMMAND, model);
                    reply = SendCommand(command);
                    if (reply != null)
                    {
                        if (reply == REPLY_OK)
                        {
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        private string BuildCommand(string command)
        {
            return command;
        }

        /// <summary>
        /// Maps a model string such as "CEL-244" to its display text. null gives an empty string,
        /// and any value that is not one of the five models gives the general Unknown text.
        /// </summary>
        protected override string GetModelText(string modelID)
        {
            if (modelID == null) { return string.Empty; }

            String model = string.Empty;
            switch (modelID)
            {
                case MODEL_CEL_24X:
                    model = SRCel24x.Model24X;
                    break;
                case MODEL_CEL_240:
                    model = SRCel24x.Model240;
                    break;
                case MODEL_CEL_242:
                    model = SRCel24x.Model242;
                    break;
                case MODEL_CEL_244:
                    model = SRCel24x.Model244;
                    break;
                case MODEL_CEL_246:
                    model = SRCel24x.Model246;
                    break;
                default:
                    model = SRGeneral.Unknown;
                    break;
            }

            return model;
        }

        /// <summary>
        /// Returns false and sets the out value to 0 for an unrecognised model. The 0 is the same
        /// level as CEL-240, so callers must check the returned flag before using the value.
        /// </summary>
        protected bool ConvertModelToLevel(String model, out int oldModel)
        {
            bool result = true;
            switch (model)
            {
                case MODEL_CEL_240:
                    oldModel = LEVEL_NUMBER_CEL_240;
                    break;
                case MODEL_CEL_242:
                    oldModel = LEVEL_NUMBER_CEL_242;
                    break;
                case MODEL_CEL_244:
                    oldModel = LEVEL_NUMBER_CEL_244;
                    break;
                case MODEL_CEL_246:
                    oldModel = LEVEL_NUMBER_CEL_246;
                    break;
                case MODEL_CEL_24X:
                    oldModel = LEVEL_NUMBER_CEL_24X;
                    break;

                default:
                    oldModel = 0;
                    result = false;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Display text "old delimiter new" built from lastModelDetected and newModelAllowed. For
        /// example, CEL-240 to CEL-244 gives the Model240 text, a space, the UpgradeDelimiter, a
        /// space, then the Model244 text. It is empty if either value is null.
        /// </summary>
        protected override string UpgradePath
        {
            get
            {
                if (this.lastModelDetected == null | newModelAllowed == null)
                {
                    return string.Empty;
                }
                string upgradePath = string.Empty;
                switch (this.lastModelDetected)
                {
                    case MODEL_CEL_24X:
                        upgradePath = SRCel24x.Model24X;
                        break;
                    case MODEL_CEL_240:
                        upgradePath = SRCel24x.Model240;
                        break;
                    case MODEL_CEL_242:
                        upgradePath = SRCel24x.Model242;
                        break;
                    case MODEL_CEL_244:
                        upgradePath = SRCel24x.Model244;
                        break;
                    case MODEL_CEL_246:
                        upgradePath = SRCel24x.Model246;
                        break;
                    default:
                        upgradePath = SRGeneral.Unknown;
                        break;
                }
                upgradePath += " " + SRGeneral.UpgradeDelimiter + " ";
                switch (newModelAllowed)
                {
                    case MODEL_CEL_24X:
                        upgradePath += SRCel24x.Model24X;
                        break;
                    case MODEL_CEL_240:
                        upgradePath += SRCel24x.Model240;
                        break;
                    case MODEL_CEL_242:
                        upgradePath += SRCel24x.Model242;
                        break;
                    case MODEL_CEL_244:
                        upgradePath += SRCel24x.Model244;
                        break;
                    case MODEL_CEL_246:
                        upgradePath += SRCel24x.Model246;
                        break;
                    default:
                        upgradePath += SRGeneral.Unknown;
                        break;
                }
                return upgradePath;
            }

        }

        /// <summary>
        /// Decodes the authorisation code into a target model. It parses the cached serial as hex
        /// and the code as a decimal uint (null on either failure). It then tries every ordered
        /// pair of different MODELS indices, passing target index and current index to
        /// Cel24x.GeneratePassword with the serial. It returns the first target whose generated
        /// password equals the code and whose current model equals lastModelDetected. With five
        /// models that is twenty pairs.
        /// </summary>
        protected override string DetermineNewModel()
        {
            uint serial;
            if (uint.TryParse(this.lastSerialNumberDetected, System.Globalization.NumberStyles.HexNumber, System.Threading.Thread.CurrentThread.CurrentCulture, out serial) == false)
            {
                return null;
            }
            string supportedModel = this.lastModelDetected;
            uint passwordToTest;
            if (uint.TryParse(this.password.Text, out passwordToTest) == false)
            {
                return null;
            }
            int i, idx_model_upgrade;
            for (i = 0; i < MODELS.Length; ++i)
            {
                for (idx_model_upgrade = 0; idx_model_upgrade < MODELS.Length; ++idx_model_upgrade)
                {
                    if (i != idx_model_upgrade)
                    {
                        if (Cel24x.GeneratePassword(serial, idx_model_upgrade, i) == passwordToTest)
                        {
                            if (supportedModel == MODELS[i])
                            {
                                return MODELS[idx_model_upgrade].ToString();
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a placeholder item first (level -1), then the five models, with CEL-24X listed
        /// before CEL-240. The placeholder is selected, so nothing is chosen until the user picks
        /// an entry with an index of 1 or more.
        /// </summary>
        private void PopulateManualSelection()
        {
            DevExpress.XtraEditors.Controls.ComboBoxItemCollection items = this.manualUpgradeSelection.Properties.Items;
            items.Clear();
            try
            {
                // BeginUpdate and EndUpdate bracket the adds. The finally block ensures EndUpdate
                // runs even if an add throws, since that exception is swallowed.
                items.BeginUpdate();

                items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRGeneral.SelectRequiredModel, String.Empty, String.Empty, -1)));
                items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel24x.Model24X, MODEL_CEL_24X, MODEL_ID_CEL_24X, LEVEL_NUMBER_CEL_24X)));
                items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel24x.Model240, MODEL_CEL_240, MODEL_ID_CEL_240, LEVEL_NUMBER_CEL_240)));
                items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel24x.Model242, MODEL_CEL_242, MODEL_ID_CEL_242, LEVEL_NUMBER_CEL_242)));
                items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel24x.Model244, MODEL_CEL_244, MODEL_ID_CEL_244, LEVEL_NUMBER_CEL_244)));
                items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model(SRCel24x.Model246, MODEL_CEL_246, MODEL_ID_CEL_246, LEVEL_NUMBER_CEL_246)));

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
                this.manualUpgradeSelection.SelectedIndex = 0;
                this.manualUpgradeSelection.Properties.DropDownRows = items.Count;
            }
        }

        /// <summary>
        /// Any code length other than PASSWORD_LENGTH clears newModelAllowed. An exact-length code
        /// that does not decode also leaves it null, which disables the upgrade group and restores
        /// the prompt text.
        /// </summary>
        private void password_EditValueChanged(object sender, EventArgs e)
        {
            if (this.password.Text.Length == PASSWORD_LENGTH)
            {
                this.newModelAllowed = DetermineNewModel();
            }
            else
            {
                this.newModelAllowed = null;
            }
            if (this.newModelAllowed != null)
            {
                this.upgradeGroup.Enabled = true;
                this.upgradePath.Text = this.UpgradePath;
                this.instrumentSubTitle.Text = SRGeneral.ClickUpgradeButton;
            }
            else
            {
                this.upgradePath.Text = string.Empty;
                this.upgradeGroup.Enabled = false;
                this.instrumentSubTitle.Text = SRGeneral.EnterAuthorisationCode;
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// The model is read only when the serial differs from the cached one, so repeated polls of
        /// the same device cost one command. A failed serial read clears both cached values, which
        /// makes the next successful read count as a different device.
        /// </summary>
        protected override EDetection DetectInstrument()
        {
            if (!this.hid.hidDetected)
            {
                this.LocateHid();
            }
            EDetection detection;

            if (this.hid.hidDetected)
            {
                string serialNumber = this.ReadSerialNumber();
                if (serialNumber != null)
                {
                    // Updating lastSerialNumberDetected here is what later lets SerialNumberUpdate
                    // and UpgradeInstrument report FOUND_SAME for this device.
                    if (serialNumber != lastSerialNumberDetected)
                    {
                        this.lastSerialNumberDetected = serialNumber;
                        this.lastModelDetected = this.ReadModel();
                        detection = InstrumentUpdateControl.EDetection.FOUND_DIFFERENT;
                    }
                    else
                    {
                        detection = InstrumentUpdateControl.EDetection.FOUND_SAME;
                    }
                }
                else
                {
                    this.lastSerialNumberDetected = null;
                    this.lastModelDetected = null;
                    detection = InstrumentUpdateControl.EDetection.FOUND_NO;
                }
            }
            else
            {
                detection = InstrumentUpdateControl.EDetection.FOUND_NO;
            }
            return detection;
        }

        /// <summary>
        /// Like SerialNumberUpdate, it re-reads the serial and writes the model only when it still
        /// matches the cached serial; otherwise it returns FAILURE.
        /// </summary>
        protected override EUpgrade UpgradeInstrument()
        {
            InstrumentUpdateControl.EDetection detection = InstrumentUpdateControl.EDetection.FOUND_NO;
            InstrumentUpdateControl.EUpgrade result = EUpgrade.FAILURE;

            if (!this.hid.hidDetected)
            {
                this.LocateHid();
            }
             
            if (this.hid.hidDetected)
            {
                string serialNumberDetected = this.ReadSerialNumber();
                if (serialNumberDetected != null)
                {
                    if (serialNumberDetected != this.lastSerialNumberDetected)
                    {
                        detection = InstrumentUpdateControl.EDetection.FOUND_DIFFERENT;
                    }
                    else
                    {
                        detection = InstrumentUpdateControl.EDetection.FOUND_SAME;
                    }
                }
                else
                {
                    detection = InstrumentUpdateControl.EDetection.FOUND_NO;
                }

                if (detection == InstrumentUpdateControl.EDetection.FOUND_SAME)
                {
                    if (this.WriteModel())
                    {
                        result = EUpgrade.SUCCESS;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The progress kind arrives in e.UserState. FOUND_SAME and any other value fall to default
        /// and change nothing on screen.
        /// </summary>
        protected override void CommunicationProgressChanged(System.ComponentModel.ProgressChangedEventArgs e)
        {
            ECommunicationProgress progress = (ECommunicationProgress)e.UserState;
            switch (progress)
            {
                case ECommunicationProgress.FOUND_NO:
                    // Clearing the serial text is what makes OnIdle disable the model, password
                    // and upgrade groups and empty the password field.
                    this.serialNumber.Text = string.Empty;
                    this.model.Text = string.Empty;
                    this.upgradePerformed = false;
                    break;
                case ECommunicationProgress.FOUND_DIFFERENT:
                    this.serialNumber.Text = this.lastSerialNumberDetected;
                    this.model.Text = this.GetModelText(lastModelDetected);
                    break;
                case ECommunicationProgress.UPGRADE_FAILED:
                    XtraMessageBox.Show(this, string.Format(SRCel24x.UpgradeFailed, this.UpgradePath),
                        SRApplication.AppPrettyName + " - " + SRGeneral.Error,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The upgrade and set-serial buttons are enabled again here after a result is
                    // shown; performUpgrade_Click disables the upgrade button when an upgrade
                    // starts.
                    this.performUpgrade.Enabled = true;
                    break;
                case ECommunicationProgress.UPGRADE_SUCCEEDED:
                    XtraMessageBox.Show(this, string.Format(SRCel24x.UpgradeSuccess, this.UpgradePath),
                        SRApplication.AppPrettyName + " - " + SRGeneral.Information,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.upgradePerformed = true;
                    this.performUpgrade.Enabled = true;
                    break;
                case ECommunicationProgress.SERIAL_NUMBER_FAILED:
                    XtraMessageBox.Show(this, (SRCel24x.SerialNumberFailed),
                         SRApplication.AppPrettyName + " - " + SRGeneral.Error,
                         MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.performSetSerialNumber.Enabled = true;
                    break;
                case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
                    XtraMessageBox.Show(this, (SRCel24x.SerialNumberSuccess),
                        SRApplication.AppPrettyName + " - " + SRGeneral.Information,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // upgradePerformed is set after a serial write as well as after a model
                    // upgrade, and it is reset only when the device is no longer found.
                    this.upgradePerformed = true;
                    this.performSetSerialNumber.Enabled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Disables the button first, so a second click cannot queue another upgrade before the
        /// result arrives.
        /// </summary>
        private void performUpgrade_Click(object sender, EventArgs e)
        {
            this.performUpgrade.Enabled = false;
            this.communicationMode = ECommunicationMode.UPGRADE;
        }

        #endregion

        #region Event overrides

        /// <summary>
        /// Recomputes which controls are enabled from the serial text, the mode flags and
        /// communicationMode each time it runs. The action buttons are enabled only while the mode
        /// is DETECT, meaning no other operation is in progress.
        /// </summary>
        public override void OnIdle()
        {
            int serialNumberLength = serialNumber.Text.Length;
            int setSerialNumberLength = setSerialNumber.Text.Length;
            this.modelGroup.Enabled = (serialNumberLength != 0);
            this.passwordGroup.Enabled = (serialNumberLength != 0);
            // When no instrument is shown, a typed code is wiped. Through
            // password_EditValueChanged this also clears newModelAllowed.
            if (serialNumberLength == 0)
            {
                if (this.password.Text.Length > 0)
                {
                    this.password.Text = string.Empty;
                }
            }
            if (MainForm.Ignore_Security_Mode_Active)
            {
                this.manualUpgradeSelection.Enabled = (serialNumberLength != 0);
                this.upgradeGroup.Enabled = (serialNumberLength != 0);
                // In manual mode the placeholder at index 0 keeps the upgrade button disabled.
                this.performUpgrade.Enabled = (this.manualUpgradeSelection.SelectedIndex > 0) & (this.communicationMode == InstrumentUpdateControl.ECommunicationMode.DETECT);
            }
            else
            {
                // In normal mode the upgrade group opens only after a valid code has produced
                // newModelAllowed.
                this.upgradeGroup.Enabled = (this.newModelAllowed != null);
                this.performUpgrade.Enabled = (this.communicationMode == InstrumentUpdateControl.ECommunicationMode.DETECT);
            }
            this.setSerialNumberGroup.Enabled = ((serialNumberLength != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active));
            // The set button stays off for any other length and while another operation is
            // running.
            if (setSerialNumberLength == SERIAL_NUMBER_LENGTH)
            {
                this.performSetSerialNumber.Enabled = this.communicationMode == ECommunicationMode.DETECT;
            }
            else
            {
                this.performSetSerialNumber.Enabled = false;
            }
        }

        /// <summary>
        /// Selecting the placeholder returns early and keeps any model chosen before. OnIdle still
        /// disables the upgrade button while the placeholder is selected.
        /// </summary>
        private void manualUpgradeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.manualUpgradeSelection.SelectedIndex < 1)
            {
                return;
            }
            BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model model = this.manualUpgradeSelection.SelectedItem as BaseInstrumentUpdateModel.BaseInstrumentUpdateControl.Model;
            if (model != null)
            {
                this.newModelAllowed = model.ModelText;
            }
        }

        /// <summary>
        /// Disposes the designer container when present, then lets the base control release the
        /// rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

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
            this.manualUpgradeSelection.TabIndex = 2;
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
            // Cel24xUpdateControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.setSerialNumberGroup);
            this.Name = "Cel24xUpdateControl";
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

        #endregion // Windows Form Designer generated code

        /// <summary>
        /// The order of this array defines the indices passed to Cel24x.GeneratePassword, so
        /// reordering it changes which model every code decodes to.
        /// </summary>
        private static String[] MODELS = { MODEL_CEL_240, MODEL_CEL_242, MODEL_CEL_244, MODEL_CEL_246, MODEL_CEL_24X };
        /// <summary>
        /// Used by LocateHid to marshal itself onto the UI thread.
        /// </summary>
        private delegate bool LocateHidDelegate();

        /// <summary>
        /// Manual model picker shown only in ignore-security mode, in place of upgradePath.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit manualUpgradeSelection;
        /// <summary>
        /// Set-serial group, hidden unless Engineering or Distributor mode is active.
        /// </summary>
        private DevExpress.XtraEditors.GroupControl setSerialNumberGroup;
        private DevExpress.XtraEditors.SimpleButton performSetSerialNumber;
        /// <summary>
        /// Holds the new serial to write. Its length must equal SERIAL_NUMBER_LENGTH before the Set
        /// button is enabled.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit setSerialNumber;
    }
}
