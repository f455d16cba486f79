/*
 * Reads an instrument over USB HID, shows its serial number and model, and writes a new model or
 * serial number to it. Each command is a framed text string sent through SendCommand, which swaps
 * reports with the device and unwraps the reply with ExtractReplyText. DetectInstrument caches the
 * serial number and model in lastSerialNumberDetected and lastModelDetected. The password handler,
 * or the manual combo box in ignore-security mode, then sets newModelAllowed, which UpgradePath
 * displays and WriteModel sends. UpgradeInstrument and SerialNumberUpdate read the serial number
 * again and write only if it still matches the cached one. OnIdle recomputes which groups and
 * buttons are enabled.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using MelreRen.ConversionModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.ResourceModel;
using MelreRen.SecurityModel.Tpseudll;
using MelreRen.UsbModel;

using DevExpress.XtraEditors;
using System.Globalization;

namespace MelreRen.InstrumentUpdateModel.Cel62xUpdateModel
{
    public class Cel62xUpdateControl : BaseInstrumentUpdateControl
    {
        #region Constants

        /// <summary>
        /// password_EditValueChanged calls DetermineNewModel only when the entered code has exactly
        /// this many characters; any other length clears newModelAllowed.
        /// </summary>
        public const int PASSWORD_LENGTH = 6;

        /// <summary>
        /// These four delimiters are what ExtractReplyText searches for; it uses the first
        /// occurrence of each, so a reply value that itself contains ')' or '&gt;' is cut short.
        /// </summary>
        public const string COMMAND_START = "<";

        public const string COMMAND_END = ">";

        public const string VALUE_START = "(";

        public const string VALUE_END = ")";

        /// <summary>
        /// Sent as is, because BuildCommand returns its argument unchanged, so each request string
        /// already carries its own '&lt;' and '&gt;' framing.
        /// </summary>
        public const string READ_SERIAL_COMMAND = COMMAND_START + "SERIAL(?)" + COMMAND_END;

        public const string SET_SERIAL_COMMAND = "SETSER";

        public const string READ_MODEL_COMMAND = COMMAND_START + "MODEL(?)" + COMMAND_END;

        public const string WRITE_MODEL_COMMAND = COMMAND_START + "MODEL({0})" + COMMAND_END;

        /// <summary>
        /// WriteSerialNumber sends this before SETSER and gives up unless the reply text is exactly
        /// REPLY_OK.
        /// </summary>
        public const string COMMAND_ZPASS_8441167 = COMMAND_START + "ZPASS(8441167)" + COMMAND_END;

        /// <summary>
        /// WriteModel sends this before the MODEL write and stops unless the reply text is exactly
        /// REPLY_OK.
        /// </summary>
        public const string COMMAND_ZPASS_7405143 = COMMAND_START + "ZPASS(7405143)" + COMMAND_END;

        public const string REPLY_OK = "OK";

        public const string REPLY_ERR = "ERR";

        public const string MODEL_CEL_62X = "CEL-62X";

        public const string MODEL_CEL_620A = "CEL-620A";

        public const string MODEL_CEL_620B = "CEL-620B";

        public const string MODEL_CEL_620C = "CEL-620C";

        public const string MODEL_CEL_621A = "CEL-621A";

        public const string MODEL_CEL_621B = "CEL-621B";

        public const string MODEL_CEL_621C = "CEL-621C";

        // don't change the actual values, they are used by the Dll
        private const string MODEL_ID_CEL_62X  = "CEL-62X";
        private const string MODEL_ID_CEL_620A = "CEL-620A";
        private const string MODEL_ID_CEL_620B = "CEL-620B";
        private const string MODEL_ID_CEL_620C = "CEL-620C";
        private const string MODEL_ID_CEL_621A = "CEL-621A";
        private const string MODEL_ID_CEL_621B = "CEL-621B";
        private const string MODEL_ID_CEL_621C = "CEL-621C";

        /// <summary>
        /// These levels equal the position of the matching model in MODELS, from 0 for CEL-62X up
        /// to 6 for CEL-621C.
        /// </summary>
        private const int LEVEL_NUMBER_CEL_62X = 0;
        private const int LEVEL_NUMBER_CEL_620A = 1;
        private const int LEVEL_NUMBER_CEL_620B = 2;
        private const int LEVEL_NUMBER_CEL_620C = 3;
        private const int LEVEL_NUMBER_CEL_621A = 4;
        private const int LEVEL_NUMBER_CEL_621B = 5;
        private const int LEVEL_NUMBER_CEL_621C = 6;

        /// <summary>
        /// The order matters: DetermineNewModel passes array indices to Cel62x.GeneratePassword, so
        /// reordering this array changes which model a given password unlocks.
        /// </summary>
        private static String[] MODELS = new String[]{ MODEL_CEL_62X, MODEL_CEL_620A, MODEL_CEL_620B, MODEL_CEL_620C, MODEL_CEL_621A, MODEL_CEL_621B, MODEL_CEL_621C };

        #endregion

        #region Members

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.ComboBoxEdit manualUpgradeSelection;
        private DevExpress.XtraEditors.GroupControl setSerialNumberGroup;
        private DevExpress.XtraEditors.SimpleButton performSetSerialNumber;
        private DevExpress.XtraEditors.TextEdit setSerialNumber;

        /// <summary>
        /// A single HID instance is shared by detection, upgrade and serial-number writes; its
        /// hidDetected flag decides whether LocateHid must be called again before each exchange.
        /// </summary>
        protected Hid hid = new Hid();

        #endregion

        #region Properties

        /// <summary>
        /// Serial Number length. Set to 7 by assuming all instruments except CEL-62X, CEL-620A will have constant serial number length of 7.
        /// </summary>
        public int SERIAL_NUMBER_LENGTH = 7;

        #endregion

        #region Constructors

        /// <summary>
        /// Settings read from MainForm choose the control height and which widgets are visible. The
        /// HID ids are set last, before any lookup can run.
        /// </summary>
        public Cel62xUpdateControl()
        {
            InitializeComponent();

            // Engineering and distributor modes get the taller height because only in those modes
            // does the serial-number group stay visible.
            if(MainForm.Engineering_Mode_Active)
            {
                defaultHeight = 435;
            }
            else if(MainForm.Distributor_Mode_Active)
            {
                defaultHeight = 435;
            }
            else
            {
                defaultHeight = 345;
            }

            this.instrumentType = EInstrument.CEL_62X;

            this.instrumentTitle.Text = Strings.SRCel62x.InstrumentTitle;

            this.instrumentSubTitle.Text = Strings.SRCel62x.InstrumentSubTitle;

            Bitmap bitmap = Resource.GetBitmap("Bitmaps.Cel62x_64x64.gif");
            if (bitmap != null)
            {
                this.instrumentImage.Image = bitmap;
            }

            if (!(MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active))
            {
                setSerialNumberGroup.Visible = false;
            }

            // In ignore-security mode the combo box takes the exact place and size of the upgrade
            // path box and replaces the password-derived path with a direct model choice.
            if (MainForm.Ignore_Security_Mode_Active)
            {
                upgradePath.Visible = false;
                manualUpgradeSelection.Visible = true;
                manualUpgradeSelection.Location = upgradePath.Location;
                manualUpgradeSelection.Size = upgradePath.Size;
                PopulateManualSelection();
            }
            else
            {
                manualUpgradeSelection.Visible = false;
            }

            serialNumber.Text = string.Empty;
            // Both groups start disabled; OnIdle and password_EditValueChanged enable them once a
            // serial number has been read or a model unlocked.
            passwordGroup.Enabled = false;
            upgradeGroup.Enabled = false;

            hid.vid = 0x1781;
            hid.pid = 0x0F15;
        }

        #endregion

        #region Methods

        /// <summary>
        /// hid.LocateHID needs this control's window handle, so a call from a worker thread is
        /// marshalled to the UI thread with Invoke, which blocks until the lookup returns its
        /// result.
        /// </summary>
        public bool LocateHid()
        {
            if (! this.InvokeRequired)
            {
                return (hid.LocateHID(this.Handle, false));
            }
            else
            {
                LocateHidDelegate del = new LocateHidDelegate(LocateHid);
                return (bool)this.Invoke(del, null);
            }
        }

        /// <summary>
        /// Extract the text from the a MelreRen unit standard response format.
        /// </summary>
        /// <remarks>
        /// The response format is like this: "<VALUE({0})TTT>"
        /// {0} is the parameter value in text form
        /// TTT is a checksum of all chars up to and including the ')' - reported as hex
        /// If there is no checksum then there is no mandatory value after checksum
        /// </remarks>
        /// <param name="inText"></param>
        /// <returns></returns>
        public string ExtractReplyText(string inText)
        {
            // Example without checksum: "<SERIAL(1234567)>" gives "1234567". Example with
            // checksum: for "<A(B)10>" the characters '<','A','(','B',')' sum to
            // 60+65+40+66+41=272, and 272 & 0xFF is 16, which equals hex "10", so "B" is returned.
            string result = string.Empty;

            if (inText == null)
            {
                return string.Empty;
            }

            try
            {
                int commandStart = inText.IndexOf(COMMAND_START);
                int commandEnd = inText.IndexOf(COMMAND_END);
                int valueStart = inText.IndexOf(VALUE_START);
                int valueEnd = inText.IndexOf(VALUE_END);

                // Any missing delimiter yields an empty string rather than null, so callers can
                // tell a malformed reply (empty) from no reply at all (null from SendCommand).
                if ((commandStart < 0) | (commandEnd < 0) | (valueStart < 0) | (valueEnd < 0))
                {
                    return string.Empty;
                }

                result = inText.Substring(valueStart + 1, valueEnd - valueStart - 1);

                // Whatever lies between ')' and '>' is treated as the checksum; an empty gap means
                // the reply carries no checksum and the value is accepted without a check.
                string checkString = inText.Substring(valueEnd + 1, commandEnd - valueEnd - 1);

                if (checkString.Length > 0)
                {
                    int checkSum = 0;
                    for (int pos = 0; pos <= valueEnd; pos++)
                    {
                        checkSum += Convert.ToInt32(inText[pos]);
                    }
                    // Only the low byte of the character sum is compared, so the checksum field is
                    // a hex number from 00 to FF.
                    checkSum = checkSum & 0xFF;

                    int check = int.Parse(checkString, System.Globalization.NumberStyles.HexNumber);
                    if ((checkSum - check) != 0)
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Returns null when no device is found or no report comes back, and an empty string when
        /// the reply fails ExtractReplyText; otherwise it returns the unwrapped value. Every caller
        /// treats anything other than the expected text as failure.
        /// </summary>
        public string SendCommand(string command)
        {
            string response = null;

            if (!hid.hidDetected)
            {
                LocateHid();
            }

            if (hid.hidDetected)
            {
                byte[] sendBytes = Conversion.StringToByteArray(BuildCommand(command));

                byte[] replyBytes = hid.SwapReports(sendBytes);

                if (replyBytes != null)
                {
                    response = Conversion.ByteArrayToString(replyBytes);

                    // extract the response from the Lanrotia unit message structure
                    response = ExtractReplyText(response);
                }
            }

            return response;
        }

        public string ReadSerialNumber()
        {
            string result = SendCommand(READ_SERIAL_COMMAND);

            if (result != null)
            {
                // A trailing carriage return is removed before the length check. Example:
                // "0001234567\r" trims to ten characters, which is more than 7, so only the last
                // seven, "1234567", are kept.
                result = result.TrimEnd('\r');

                if (result.Length > SERIAL_NUMBER_LENGTH)
                {
                    result = result.Substring(result.Length - SERIAL_NUMBER_LENGTH);
                }
            }

            return result;
        }

        /// <summary>
        /// The write takes two exchanges in order: the unlock command, then SETSER with the text
        /// box contents sent as typed. A null or non-OK reply at either step returns false, and a
        /// failed unlock means SETSER is never sent.
        /// </summary>
        public bool WriteSerialNumber()
        {
            string reply;

            reply = SendCommand(COMMAND_ZPASS_8441167);
            if (reply == null)
            {
                return false;
            }

            if (reply != REPLY_OK)
            {
                return false;
            }

            reply = SendCommand("<SETSER(" + setSerialNumber.Text + ")>");
            if (reply == null)
            {
                return false;
            }

            if (reply != REPLY_OK)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The click only switches communicationMode; the write itself happens in
        /// SerialNumberUpdate. OnIdle keeps this button disabled until the mode is back to DETECT.
        /// </summary>
        private void performSetSerialNumber_Click(object sender, EventArgs e)
        {
            communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE;
        }

        /// <summary>
        /// The serial number is read again and must equal the one shown on screen before anything
        /// is written. A different or missing instrument leaves the result at FAILURE without
        /// sending the write.
        /// </summary>
        protected override EUpgrade SerialNumberUpdate()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade result = EUpgrade.FAILURE;
            string reply = ReadSerialNumber();

            if (reply != null)
            {
                if (reply != lastSerialNumberDetected)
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

            if (detection == EDetection.FOUND_SAME)
            {
                if (WriteSerialNumber())
                {
                    result = EUpgrade.SUCCESS;
                }
            }

            return result;
        }

        public string ReadModel()
        {
            return (SendCommand(READ_MODEL_COMMAND));
        }

        /// <summary>
        /// The model is written in two steps, an unlock command and then the MODEL command built
        /// from newModelAllowed; both replies must be exactly REPLY_OK.
        /// </summary>
        public bool WriteModel()
        {
            string reply = SendCommand (COMMAND_ZPASS_7405143);
            if (reply == null)
            {
                return false;
            }

            if (reply != REPLY_OK)
            {
                return false;
            }

            string model;

            // keep only the model number, strip the CEL- prefix
            if (newModelAllowed.Length > 4)
            {
                model = newModelAllowed.Substring(4, newModelAllowed.Length - 4);
            }
            else
            {
                // A value of four characters or fewer is sent unchanged, since there is no prefix
                // to remove.
                model = newModelAllowed;
            }

            // <MODEL(620C)>
            string command = string.Format (WRITE_MODEL_COMMAND, model);

            reply = SendCommand(command);
            if (reply == null)
            {
                return false;
            }

            if (reply != REPLY_OK)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Specific methods

        /// <summary>
        /// The command string passes through unchanged; SendCommand sends whatever this returns.
        /// </summary>
        private string BuildCommand(string command)
        {
            return (command);
        }

        /// <summary>
        /// Maps a model id read from the instrument to its display text. Null gives an empty
        /// string, and any id not in the list gives the generic unknown text.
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
                case MODEL_ID_CEL_62X:
                    {
                        modelText = Strings.SRCel62x.Model62X;
                        break;
                    }
                case MODEL_ID_CEL_620A:
                    {
                        modelText = Strings.SRCel62x.Model620A;
                        break;
                    }
                case MODEL_ID_CEL_620B:
                    {
                        modelText = Strings.SRCel62x.Model620B;
                        break;
                    }
                case MODEL_ID_CEL_620C:
                    {
                        modelText = Strings.SRCel62x.Model620C;
                        break;
                    }
                case MODEL_ID_CEL_621A:
                    {
                        modelText = Strings.SRCel62x.Model621A;
                        break;
                    }
                case MODEL_ID_CEL_621B:
                    {
                        modelText = Strings.SRCel62x.Model621B;
                        break;
                    }
                case MODEL_ID_CEL_621C:
                    {
                        modelText = Strings.SRCel62x.Model621C;
                        break;
                    }
                default:
                    {
                        modelText = Strings.SRGeneral.Unknown;
                        break;
                    }
            }

            return modelText;
        }

        /// <summary>
        /// Gives the MODELS position for a model id. An unrecognised id sets the out value to the
        /// CEL-62X level and returns false, so callers must check the return value before trusting
        /// the level.
        /// </summary>
        protected bool ConvertModelToLevel(string model, out int oldModel)
        {
            bool result = true;

            switch (model)
            {
                case MODEL_ID_CEL_62X:
                    {
                        oldModel = LEVEL_NUMBER_CEL_62X;
                        break;
                    }
                case MODEL_ID_CEL_620A:
                    {
                        oldModel = LEVEL_NUMBER_CEL_620A;
                        break;
                    }
                case MODEL_ID_CEL_620B:
                    {
                        oldModel = LEVEL_NUMBER_CEL_620B;
                        break;
                    }
                case MODEL_ID_CEL_620C:
                    {
                        oldModel = LEVEL_NUMBER_CEL_620C;
                        break;
                    }
                case MODEL_ID_CEL_621A:
                    {
                        oldModel = LEVEL_NUMBER_CEL_621A;
                        break;
                    }
                case MODEL_ID_CEL_621B:
                    {
                        oldModel = LEVEL_NUMBER_CEL_621B;
                        break;
                    }
                case MODEL_ID_CEL_621C:
                    {
                        oldModel = LEVEL_NUMBER_CEL_621C;
                        break;
                    }
                default:
                    {
                        oldModel = LEVEL_NUMBER_CEL_62X;
                        result = false;
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Builds "old model, delimiter, new model" from the display texts. Example: a detected
        /// "CEL-620A" with newModelAllowed "CEL-620C" gives the 620A text, a space, the delimiter,
        /// a space and the 620C text. If either side is null the result is empty.
        /// </summary>
        protected override string UpgradePath
        {
            get
            {
                if ((lastModelDetected == null) || (newModelAllowed == null))
                {
                    return string.Empty;
                }

                string path = string.Empty;

                switch (lastModelDetected)
                {
                    case MODEL_ID_CEL_62X:
                        {
                            path = Strings.SRCel62x.Model62X;
                            break;
                        }
                    case MODEL_ID_CEL_620A:
                        {
                            path = Strings.SRCel62x.Model620A;
                            break;
                        }
                    case MODEL_ID_CEL_620B:
                        {
                            path = Strings.SRCel62x.Model620B;
                            break;
                        }
                    case MODEL_ID_CEL_620C:
                        {
                            path = Strings.SRCel62x.Model620C;
                            break;
                        }
                    case MODEL_ID_CEL_621A:
                        {
                            path = Strings.SRCel62x.Model621A;
                            break;
                        }
                    case MODEL_ID_CEL_621B:
                        {
                            path = Strings.SRCel62x.Model621B;
                            break;
                        }
                    case MODEL_ID_CEL_621C:
                        {
                            path = Strings.SRCel62x.Model621C;
                            break;
                        }
                    default:
                        {
                            path = Strings.SRGeneral.Unknown;
                            break;
                        }
                }

                path +=" " + Strings.SRGeneral.UpgradeDelimiter + " ";

                switch (newModelAllowed)
                {
                    case MODEL_ID_CEL_62X:
                        {
                            path += Strings.SRCel62x.Model62X;
                            break;
                        }
                    case MODEL_ID_CEL_620A:
                        {
                            path += Strings.SRCel62x.Model620A;
                            break;
                        }
                    case MODEL_ID_CEL_620B:
                        {
                            path += Strings.SRCel62x.Model620B;
                            break;
                        }
                    case MODEL_ID_CEL_620C:
                        {
                            path += Strings.SRCel62x.Model620C;
                            break;
                        }
                    case MODEL_ID_CEL_621A:
                        {
                            path += Strings.SRCel62x.Model621A;
                            break;
                        }
                    case MODEL_ID_CEL_621B:
                        {
                            path += Strings.SRCel62x.Model621B;
                            break;
                        }
                    case MODEL_ID_CEL_621C:
                        {
                            path += Strings.SRCel62x.Model621C;
                            break;
                        }
                    default:
                        {
                            path += Strings.SRGeneral.Unknown;
                            break;
                        }
                }

                return path;
            }
        }

        /// <summary>
        /// The serial number is parsed as hex and the entered code as a decimal number. Either
        /// parse failing, or a detected model not in MODELS, returns null, which keeps the upgrade
        /// group disabled.
        /// </summary>
        protected override string DetermineNewModel()
        {
            uint serialNumber;

            if (uint.TryParse(lastSerialNumberDetected, NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out serialNumber) == false)
            {
                // should never happen because lastSerialNumberDetected comes from the instrument
                return null;
            }

            string oldModel = lastModelDetected;

            uint password;

            if (uint.TryParse(this.password.Text, out password) == false)
            {
                return null;
            }

            //skip comparing with self
            for (int i = 0; i < MODELS.Length; i++)
            {
                for (int j = 0; j < MODELS.Length; j++)
                {
                    if (i != j)
                    {
                        if (Cel62x.GeneratePassword(serialNumber, j, i) == password && oldModel == MODELS[i])
                        {
                            return MODELS[j];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Index 0 is a prompt entry with level -1, followed by one entry per model in MODELS
        /// order. Selecting index 0 is ignored by manualUpgradeSelection_SelectedIndexChanged and
        /// keeps performUpgrade disabled in OnIdle.
        /// </summary>
        private void PopulateManualSelection()
        {
            DevExpress.XtraEditors.Controls.ComboBoxItemCollection allModels = manualUpgradeSelection.Properties.Items;
            allModels.Clear();

            try
            {
                // BeginUpdate is paired with EndUpdate in finally, so the list is never left
                // locked even if adding an item throws.
                allModels.BeginUpdate();

                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRGeneral.SelectRequiredModel, string.Empty, string.Empty, -1)));
                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRCel62x.Model62X, MODEL_ID_CEL_62X, MODEL_ID_CEL_62X, LEVEL_NUMBER_CEL_62X)));
                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRCel62x.Model620A, MODEL_ID_CEL_620A, MODEL_ID_CEL_620A, LEVEL_NUMBER_CEL_620A)));
                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRCel62x.Model620B, MODEL_ID_CEL_620B, MODEL_ID_CEL_620B, LEVEL_NUMBER_CEL_620B)));
                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRCel62x.Model620C, MODEL_ID_CEL_620C, MODEL_ID_CEL_620C, LEVEL_NUMBER_CEL_620C)));
                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRCel62x.Model621A, MODEL_ID_CEL_621A, MODEL_ID_CEL_621A, LEVEL_NUMBER_CEL_621A)));
                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRCel62x.Model621B, MODEL_ID_CEL_621B, MODEL_ID_CEL_621B, LEVEL_NUMBER_CEL_621B)));
                allModels.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(new Model(Strings.SRCel62x.Model621C, MODEL_ID_CEL_621C, MODEL_ID_CEL_621C, LEVEL_NUMBER_CEL_621C)));
            }
            catch (Exception)
            {
            }
            finally
            {
                allModels.EndUpdate();
            }

            if (allModels.Count > 0)
            {
                manualUpgradeSelection.SelectedIndex = 0;
                manualUpgradeSelection.Properties.DropDownRows = allModels.Count;
            }
        }

        /// <summary>
        /// Runs on every keystroke. A code of the wrong length, or one that unlocks no model,
        /// clears the path and shows the enter-code prompt again.
        /// </summary>
        private void password_EditValueChanged(object sender, EventArgs e)
        {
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
                upgradeGroup.Enabled = true;
                upgradePath.Text = UpgradePath;
                instrumentSubTitle.Text = Strings.SRGeneral.ClickUpgradeButton;
            }
            else
            {
                upgradePath.Text = string.Empty;
                upgradeGroup.Enabled = false;
                instrumentSubTitle.Text = Strings.SRGeneral.EnterAuthorisationCode;
            }
        }

        #endregion

        #region Overloads

        /// <summary>
        /// A new serial number triggers a model read and FOUND_DIFFERENT. The same number returns
        /// FOUND_SAME without reading the model again. No reply clears both cached values. When no
        /// HID device is found, the cached values are left as they were.
        /// </summary>
        protected override EDetection DetectInstrument()
        {
            if (!hid.hidDetected)
            {
                LocateHid();
            }

            EDetection result;
            if (hid.hidDetected)
            {
                string sn = ReadSerialNumber();

                if (sn != null)
                {
                    if (sn != lastSerialNumberDetected)
                    {
                        lastSerialNumberDetected = sn;
                        lastModelDetected = ReadModel();
                        result = EDetection.FOUND_DIFFERENT;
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
            }
            else
            {
                result = EDetection.FOUND_NO;
            }

            return result;
        }

        /// <summary>
        /// Checks again that the attached instrument is the one detected earlier; WriteModel runs
        /// only for FOUND_SAME, so swapping instruments after entering the code cannot apply that
        /// code's model to another unit.
        /// </summary>
        protected override EUpgrade UpgradeInstrument()
        {
            EDetection detection = EDetection.FOUND_NO;
            EUpgrade result = EUpgrade.FAILURE;

            if (!hid.hidDetected)
            {
                LocateHid();
            }

            if (hid.hidDetected)
            {
                string sn = ReadSerialNumber();

                if (sn != null)
                {
                    if (sn != lastSerialNumberDetected)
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

                if (detection == EDetection.FOUND_SAME)
                {
                    if (WriteModel())
                    {
                        result = EUpgrade.SUCCESS;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// UserState is unboxed to ECommunicationProgress, so it must carry that enum; a null or
        /// other type throws. FOUND_SAME and other values fall to the default case and change
        /// nothing.
        /// </summary>
        protected override void CommunicationProgressChanged(ProgressChangedEventArgs e)
        {
            ECommunicationProgress progress = (ECommunicationProgress)e.UserState;
            switch (progress)
            {
                case ECommunicationProgress.FOUND_NO:
                    {
                        serialNumber.Text = string.Empty;
                        model.Text = string.Empty;
                        upgradePerformed = false;
                        break;
                    }
                case ECommunicationProgress.FOUND_DIFFERENT:
                    {
                        serialNumber.Text = lastSerialNumberDetected;
                        model.Text = GetModelText(lastModelDetected);
                        break;
                    }
                case ECommunicationProgress.UPGRADE_FAILED:
                    {
                        XtraMessageBox.Show(this, String.Format(Strings.SRCel62x.UpgradeFailed, UpgradePath), Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        performUpgrade.Enabled = true;
                        break;
                    }
                case ECommunicationProgress.UPGRADE_SUCCEEDED:
                    {
                        XtraMessageBox.Show(this, String.Format(Strings.SRCel62x.UpgradeSuccess, UpgradePath), Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        upgradePerformed = true;
                        performUpgrade.Enabled = true;
                        break;
                    }
                case ECommunicationProgress.SERIAL_NUMBER_FAILED:
                    {
                        XtraMessageBox.Show(this, Strings.SRCel62x.SerialNumberFailed, Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        performSetSerialNumber.Enabled = true;
                        break;
                    }
                case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
                    {
                        XtraMessageBox.Show(this, Strings.SRCel62x.SerialNumberSuccess, Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        upgradePerformed = true;
                        performSetSerialNumber.Enabled = true;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        private void performUpgrade_Click(object sender, EventArgs e)
        {
            // Disabling the button at once stops a second click before OnIdle sees the mode
            // change.
            performUpgrade.Enabled = false;
            communicationMode = ECommunicationMode.UPGRADE;
        }

        /// <summary>
        /// Recomputed on every idle pass. With no serial number shown, the model, password and
        /// serial-number groups are disabled and any typed code is wiped. The upgrade and set
        /// buttons are enabled only while communicationMode is DETECT.
        /// </summary>
        public override void OnIdle()
        {
            int serialNumberLen = serialNumber.Text.Length;
            int setSerialNumberLen = setSerialNumber.Text.Length;

            modelGroup.Enabled = serialNumberLen != 0;
            passwordGroup.Enabled = serialNumberLen != 0;

            if ((serialNumberLen == 0) & (password.Text.Length > 0))
            {
                password.Text = string.Empty;
            }

            if (MainForm.Ignore_Security_Mode_Active)
            {
                manualUpgradeSelection.Enabled = serialNumberLen != 0;

                upgradeGroup.Enabled = serialNumberLen != 0;

                // In ignore-security mode the upgrade needs a real model chosen, meaning index
                // above the prompt, instead of a password-derived newModelAllowed.
                performUpgrade.Enabled = (manualUpgradeSelection.SelectedIndex > 0) & (communicationMode == ECommunicationMode.DETECT);
            }
            else
            {
                upgradeGroup.Enabled = newModelAllowed != null;

                performUpgrade.Enabled = communicationMode == ECommunicationMode.DETECT;
            }

            setSerialNumberGroup.Enabled = (serialNumberLen != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active);

            // The set button needs exactly SERIAL_NUMBER_LENGTH characters; this is the only
            // length check before the text goes into the SETSER command.
            performSetSerialNumber.Enabled = (setSerialNumberLen == SERIAL_NUMBER_LENGTH) & (communicationMode == ECommunicationMode.DETECT);
        }

        private void manualUpgradeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 is the prompt and -1 means nothing is selected; both leave newModelAllowed
            // as it was.
            if (manualUpgradeSelection.SelectedIndex < 1)
            {
                // do nothing because just the prompt "Please select..." is displayed
                return;
            }

            Model newModel = manualUpgradeSelection.SelectedItem as Model;
            if (newModel != null)
            {
                newModelAllowed = newModel.ModelText;
            }
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base class
        /// release its own controls.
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
        /// Creates the four controls declared in this class and adds the combo box to the inherited
        /// upgrade group. It also hooks the password, upgrade, combo box and set-button events to
        /// the handlers above.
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
            this.manualUpgradeSelection.SelectedIndexChanged += new System.EventHandler(this.manualUpgradeSelection_SelectedIndexChanged);
            // 
            // setSerialNumberGroup
            // 
            this.setSerialNumberGroup.Controls.Add(this.performSetSerialNumber);
            this.setSerialNumberGroup.Controls.Add(this.setSerialNumber);
            this.setSerialNumberGroup.Location = new System.Drawing.Point(3, 262);
            this.setSerialNumberGroup.Name = "setSerialNumberGroup";
            this.setSerialNumberGroup.Size = new System.Drawing.Size(138, 83);
            this.setSerialNumberGroup.TabIndex = 14;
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
            // Cel62xUpdateControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.setSerialNumberGroup);
            this.Name = "Cel62xUpdateControl";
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

        // delegates
        private delegate bool LocateHidDelegate();
    }
}
