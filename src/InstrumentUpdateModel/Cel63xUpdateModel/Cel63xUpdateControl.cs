/*
 * A Windows Forms control, built on the DevExpress editors, that talks to a USB HID instrument: it
 * reads the serial number and model, and writes either a new model or a new serial number. Each
 * exchange goes through SendCommand. SendCommand sends the command string through the Hid object,
 * turns the reply bytes into a string, and ExtractReplyText takes out the text between the
 * parentheses, checking an optional checksum. DetectInstrument keeps the serial and model it reads
 * in lastSerialNumberDetected and lastModelDetected. A six-character authorisation code then lets
 * DetermineNewModel set newModelAllowed, and the ignore-security combo box can set it too.
 * UpgradeInstrument and SerialNumberUpdate write only when the serial read at that moment still
 * equals the stored one. The button handlers do no I/O themselves: they only set
 * communicationMode. Results come back through CommunicationProgressChanged, and OnIdle recomputes
 * which controls are enabled.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using MelreRen;
using MelreRen.ConversionModel;
using MelreRen.InstrumentUpdateModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.ResourceModel;
using MelreRen.SecurityModel;
using MelreRen.UsbModel;

using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraTreeList;

namespace MelreRen.InstrumentUpdateModel.Cel63xUpdateModel {
/// <summary>
/// CEL-63X instrument control.
/// </summary>
public class Cel63xUpdateControl : BaseInstrumentUpdateControl {

	////////////////////////////////////////////////////////////////////////////
	// CONSTANTS
	////////////////////////////////////////////////////////////////////////////

	public const int	PASSWORD_LENGTH							= 6 ;
	/// <summary>
	/// ReadSerialNumber keeps only the last 7 characters of a longer reply, and OnIdle enables the
	/// Set button only when the new serial text is exactly this long.
	/// </summary>
	public const int	SERIAL_NUMBER_LENGTH					= 7 ;

	/// <summary>
	/// These framing characters are what ExtractReplyText searches for, using the first occurrence
	/// of each. In a reply "&lt;SERIAL(0012345)&gt;", '&lt;' is at 0, '(' at 7, ')' at 15 and
	/// '&gt;' at 16.
	/// </summary>
	public const string	COMMAND_START							= "<" ;
	public const string	COMMAND_END								= ">" ;
	public const string	VALUE_START								= "(" ;
	public const string	VALUE_END								= ")" ;
	public const string	SET_SERIAL_COMMAND						= "SETSER" ;
	/// <summary>
	/// Read commands are complete literal strings and are sent verbatim, because BuildCommand
	/// returns its input unchanged.
	/// </summary>
	public const string	READ_SERIAL_COMMAND						= "<SERIAL(?)>" ;
	public const string	READ_MODEL_COMMAND						= "<MODEL(?)>" ;
	/// <summary>
	/// WriteModel fills {0} with newModelAllowed minus its first four characters, so "CEL-631B"
	/// becomes "&lt;MODEL(631B)&gt;".
	/// </summary>
	public const string	WRITE_MODEL_COMMAND						= "<MODEL({0})>" ;
	/// <summary>
	/// WriteSerialNumber sends the first of these two commands and WriteModel sends the second.
	/// Each is sent just before its write, and the write goes ahead only if the reply is exactly
	/// REPLY_OK.
	/// </summary>
	public const string	COMMAND_ZPASS_8441167					= "<ZPASS(8441167)>" ;
	public const string	COMMAND_ZPASS_7405143					= "<ZPASS(7405143)>" ;

	/// <summary>
	/// This is compared by exact string equality with the text ExtractReplyText pulls out of the
	/// reply.
	/// </summary>
	public const string	REPLY_OK								= "OK" ;
	public const string	REPLY_ERR								= "ERR" ;

	/// <summary>
	/// These names are the values held in newModelAllowed and MODELS and matched by
	/// ConvertModelToLevel and by the second switch in UpgradePath.
	/// </summary>
	public const string	MODEL_CEL_63X							= "CEL-63X" ;
	public const string	MODEL_CEL_630A							= "CEL-630A" ;
	public const string	MODEL_CEL_630B							= "CEL-630B" ;
	public const string	MODEL_CEL_630C							= "CEL-630C" ;
	public const string	MODEL_CEL_631A							= "CEL-631A" ;
	public const string	MODEL_CEL_631B							= "CEL-631B" ;
	public const string	MODEL_CEL_631C							= "CEL-631C" ;
	public const string	MODEL_CEL_632A							= "CEL-632A" ;
	public const string	MODEL_CEL_632B							= "CEL-632B" ;
	public const string	MODEL_CEL_632C							= "CEL-632C" ;
	public const string	MODEL_CEL_633A							= "CEL-633A" ;
	public const string	MODEL_CEL_633B							= "CEL-633B" ;
	public const string	MODEL_CEL_633C							= "CEL-633C" ;

	/// <summary>
	/// DetermineNewModel passes positions in this array to GeneratePassword as the current and
	/// target model indexes, so reordering or inserting entries changes which code unlocks which
	/// upgrade. The 13 entries are indexed 0 to 12, with 10 to 12 shown in the trailing comments as
	/// hex digits.
	/// </summary>
	private static string[] MODELS = new string[] { 
	MODEL_CEL_63X, 											// 0
	MODEL_CEL_630A, 										// 1
	MODEL_CEL_630B, 										// 2
	MODEL_CEL_630C, 										// 3
	MODEL_CEL_631A, 										// 4
	MODEL_CEL_631B, 										// 5
	MODEL_CEL_631C, 										// 6
	MODEL_CEL_632A, 										// 7
	MODEL_CEL_632B, 										// 8
	MODEL_CEL_632C, 										// 9
	MODEL_CEL_633A, 										// A
	MODEL_CEL_633B, 										// B
	MODEL_CEL_633C 											// C
	} ;

	/// <summary>
	/// These hold the same text as the MODEL_ constants. GetModelText and the first switch in
	/// UpgradePath use them to match lastModelDetected, the raw text returned by ReadModel.
	/// </summary>
	private const string	MODEL_ID_CEL_63X						= "CEL-63X" ;
	private const string	MODEL_ID_CEL_630A						= "CEL-630A" ;
	private const string	MODEL_ID_CEL_630B						= "CEL-630B" ;
	private const string	MODEL_ID_CEL_630C						= "CEL-630C" ;
	private const string	MODEL_ID_CEL_631A						= "CEL-631A" ;
	private const string	MODEL_ID_CEL_631B						= "CEL-631B" ;
	private const string	MODEL_ID_CEL_631C						= "CEL-631C" ;
	private const string	MODEL_ID_CEL_632A						= "CEL-632A" ;
	private const string	MODEL_ID_CEL_632B						= "CEL-632B" ;
	private const string	MODEL_ID_CEL_632C						= "CEL-632C" ;
	private const string	MODEL_ID_CEL_633A						= "CEL-633A" ;
	private const string	MODEL_ID_CEL_633B						= "CEL-633B" ;
	private const string	MODEL_ID_CEL_633C						= "CEL-633C" ;

	/// <summary>
	/// Each level number equals that model's index in MODELS. ConvertModelToLevel and the manual
	/// selection items use these numbers.
	/// </summary>
	private const int		LEVEL_NUMBER_CEL_63X					= 0 ;
	private const int		LEVEL_NUMBER_CEL_630A					= 1 ;
	private const int		LEVEL_NUMBER_CEL_630B					= 2 ;
	private const int		LEVEL_NUMBER_CEL_630C					= 3 ;
	private const int		LEVEL_NUMBER_CEL_631A					= 4 ;
	private const int		LEVEL_NUMBER_CEL_631B					= 5 ;
	private const int		LEVEL_NUMBER_CEL_631C					= 6 ;
	private const int		LEVEL_NUMBER_CEL_632A					= 7 ;
	private const int		LEVEL_NUMBER_CEL_632B					= 8 ;
	private const int		LEVEL_NUMBER_CEL_632C					= 9 ;
	private const int		LEVEL_NUMBER_CEL_633A					= 10 ;
	private const int		LEVEL_NUMBER_CEL_633B					= 11 ;
	private const int		LEVEL_NUMBER_CEL_633C					= 12 ;

	/// <summary>
	/// These are the controls this class adds on top of the ones the base control provides;
	/// InitializeComponent creates them.
	/// </summary>
	private IContainer					components ;
	private ComboBoxEdit				manualUpgradeSelection ;
	private GroupControl				setSerialNumberGroup ;
	private SimpleButton				performSetSerialNumber ;
	private TextEdit					setSerialNumber ;

	////////////////////////////////////////////////////////////////////////////
	// DATA
	////////////////////////////////////////////////////////////////////////////

	protected Hid hid = new Hid() ;
	
	////////////////////////////////////////////////////////////////////////////
	// INIT
	////////////////////////////////////////////////////////////////////////////
 
	public Cel63xUpdateControl() {
		// This must run first, because the statements below use manualUpgradeSelection and
		// setSerialNumberGroup, which it creates.
		InitializeComponent() ;

		// Engineering and distributor modes share the taller height; they are also the only modes
		// in which the serial number group stays visible (see below).
		if (MainForm.Engineering_Mode_Active) {
			defaultHeight = 435 ;
		} else if (MainForm.Distributor_Mode_Active) {
			defaultHeight = 435 ;
		} else {
			defaultHeight = 345 ;
		}

		instrumentType = EInstrument.CEL_63X ;
		instrumentTitle.Text = Strings.SRCel63x.InstrumentTitle ;
		instrumentSubTitle.Text = Strings.SRCel63x.InstrumentSubTitle ;

		// If the resource is not found, the image control keeps whatever image it already had.
		Bitmap instrumentBitmap = Resource.GetBitmap("Bitmaps.Cel63x_64x64.gif") ;
		if (instrumentBitmap != null) {
			instrumentImage.Image = instrumentBitmap ;
		}

		// The set-serial group is hidden unless either engineering or distributor mode is on;
		// OnIdle applies the same mode test to its enabled state.
		if ((!MainForm.Engineering_Mode_Active) & (!MainForm.Distributor_Mode_Active)) {
			setSerialNumberGroup.Visible = false ;
		}

		// ignore security mode
		if (MainForm.Ignore_Security_Mode_Active) {
			// The combo box takes the location and size of the upgrade path text, so the two share
			// one spot and only one is visible.
			upgradePath.Visible = false ;
 			manualUpgradeSelection.Visible = true ;
 			manualUpgradeSelection.Location = upgradePath.Location ;
 			manualUpgradeSelection.Size = upgradePath.Size ;
			PopulateManualSelection();
		} else {
			manualUpgradeSelection.Visible = false ;
 		}

		// clear status
		serialNumber.Text = String.Empty ;
		// Both groups start disabled; OnIdle enables the password group once a serial number is
		// shown, and enables the upgrade group according to the mode.
		passwordGroup.Enabled = false ;
		upgradeGroup.Enabled = false ;

		// These are set at the end of construction, before anything in this class calls LocateHid,
		// because that call only happens later from SendCommand, DetectInstrument or
		// UpgradeInstrument.
		hid.vid = 0x1781 ;
		hid.pid = 0x0F1E ;
	}

	////////////////////////////////////////////////////////////////////////////
	// HID
	////////////////////////////////////////////////////////////////////////////

	private delegate bool LocateHidDelegate() ;
	/// <summary>
	/// hid.LocateHID needs the control's window Handle. From a non-UI thread the call is
	/// re-dispatched through Invoke, which blocks until the UI thread has run it and then returns
	/// its bool. The callers here ignore that bool and test hid.hidDetected instead.
	/// </summary>
	public bool LocateHid() {
		// are we allowed to access the components?
		if (!InvokeRequired) {
			// yes
			return hid.LocateHID(Handle, false) ;
		} else {
			// no, but we can call the function on the threads behalf
			LocateHidDelegate M = new LocateHidDelegate(this.LocateHid) ;
			// The cast unboxes the bool that the delegate returned on the UI thread.
			return (bool) Invoke(M) ;
		}
	}

	////////////////////////////////////////////////////////////////////////////
	// COMMS
	////////////////////////////////////////////////////////////////////////////

	public string ExtractReplyText(string inText) {
		// Every failure path, including null input, missing framing characters and a checksum
		// mismatch, returns String.Empty rather than null.
		string result = String.Empty ;

		if (inText == null) {
			return String.Empty ;
		}

		try {
			int startIndex = inText.IndexOf(COMMAND_START) ;
			int endIndex = inText.IndexOf(COMMAND_END) ;
			int valueStartIndex = inText.IndexOf(VALUE_START) ;
			int valueEndIndex = inText.IndexOf(VALUE_END) ;

			// All four characters must be present; their order is not checked here. An
			// out-of-order reply makes a Substring length negative, which throws and is caught
			// below.
			if ((startIndex < 0) | (endIndex < 0) | (valueStartIndex < 0) | (valueEndIndex < 0)) {
				return String.Empty ;
			}

			// For "<SERIAL(0012345)>" this is Substring(8, 15 - 7 - 1 = 7), giving "0012345".
			result = inText.Substring(valueStartIndex + 1, valueEndIndex - valueStartIndex - 1) ;

			// Any text between ')' and '>' is taken as a hex checksum; in the SERIAL example above
			// it has length 0, so no check is made.
			string checkText = inText.Substring(valueEndIndex + 1, endIndex - valueEndIndex - 1) ;
			if (checkText.Length > 0) {
				int checksum = 0 ;
				// The sum covers every character from index 0 through ')' inclusive, and only its
				// low 8 bits are kept. For "<A(1)FF>": 60 + 65 + 40 + 49 + 41 = 255 = 0xFF, so the
				// reply passes and yields "1".
				for (int i = 0 ; i <= valueEndIndex ; i++) {
					checksum += Convert.ToInt32(inText[i]) ;
				}
				checksum = checksum & 0xFF ;
				// Non-hex checksum text makes int.Parse throw, and the catch below turns that into
				// String.Empty.
				int checkvalue = int.Parse(checkText, NumberStyles.HexNumber) ;

				if ((checksum - checkvalue) != 0) {
					return String.Empty ;
				}
			}
		} catch (Exception) {
			return String.Empty ;
		}

		return result ;
	}

	/// <summary>
	/// The result is null only when no device is found or SwapReports returns null. A reply that
	/// fails parsing comes back as String.Empty, which callers testing only for null treat as a
	/// value.
	/// </summary>
	public string SendCommand(string command) {
		string result = null ;

		// The device is located lazily, on the first command after it has not been detected.
		if (!hid.hidDetected) {
			LocateHid();
		}

		if (hid.hidDetected) {
			byte[] inBytes = Conversion.StringToByteArray(BuildCommand(command)) ;
			// The returned bytes are treated as the reply; a null return leaves result null.
			byte[] outBytes = hid.SwapReports(inBytes) ;

			if (outBytes != null) {
				result = Conversion.ByteArrayToString(outBytes) ;
				result = ExtractReplyText(result) ;
			}
		}
		return result ;
	}

	/// <summary>
	/// Trailing carriage returns are removed, then only the last SERIAL_NUMBER_LENGTH characters
	/// are kept. A 9-character value "120012345" becomes "0012345", and values of 7 characters or
	/// fewer pass through unchanged.
	/// </summary>
	public string ReadSerialNumber() {
		string result = SendCommand(READ_SERIAL_COMMAND) ;

		if (result != null) {
			result = result.TrimEnd(new char[] {'\r'}) ;
			if (result.Length > SERIAL_NUMBER_LENGTH) {
				result = result.Substring(result.Length - SERIAL_NUMBER_LENGTH) ;
			}
		}

		return result ;
	}

	/// <summary>
	/// This is a two-step write: the password command must be answered with OK before the serial
	/// number is sent. The serial number is taken straight from the setSerialNumber text box, whose
	/// length OnIdle has required to be 7 before enabling Set. The method stops at the first null
	/// or non-OK reply.
	/// </summary>
	public bool WriteSerialNumber() {
		// write password
		string result = SendCommand(COMMAND_ZPASS_8441167) ;
		if (result == null) {
			return false ;
		}
		if (result != REPLY_OK) {
			return false ;
		}

		// write serial number
		result = SendCommand("<SETSER(" + this.setSerialNumber.Text + ")>");
		
		// A null here means the device was lost or gave no reply bytes; any other reply, including
		// an empty parse result, fails the comparison below.
		if (result == null) {
			return false ;
		}
		if (result != REPLY_OK) {
			return false ;
		}

		return true ;
	}

	/// <summary>
	/// This handler only changes the mode; the write itself happens when SerialNumberUpdate runs.
	/// </summary>
	private void performSetSerialNumber_Click(object sender, EventArgs e) {
		communicationMode = ECommunicationMode.SERIAL_NUMBER_UPDATE ;
	}

	/// <summary>
	/// The write goes ahead only if the serial read now equals lastSerialNumberDetected, so a
	/// device swapped since detection, or a failed read, gives FAILURE without writing. The method
	/// does not update lastSerialNumberDetected after a successful write.
	/// </summary>
	protected override EUpgrade SerialNumberUpdate() {
		EDetection detectResult = EDetection.FOUND_NO ;
		EUpgrade result = EUpgrade.FAILURE ;

		string serialString = ReadSerialNumber() ;
		if (serialString != null) {
			if (serialString != lastSerialNumberDetected) {
				detectResult = EDetection.FOUND_DIFFERENT ;
			} else {
				detectResult = EDetection.FOUND_SAME ;
			}
		} else {
			detectResult = EDetection.FOUND_NO ;
		}
        if(detectResult == EDetection.FOUND_SAME) {
			if (WriteSerialNumber()) {
				result = EUpgrade.SUCCESS ; 
			}
        }
		return result ;
	}

	/// <summary>
	/// The raw extracted text is returned; DetectInstrument stores it in lastModelDetected, where
	/// it is matched against the MODEL_ID constants.
	/// </summary>
	public string ReadModel() {
		return SendCommand(READ_MODEL_COMMAND) ;
	}

	/// <summary>
	/// This follows the same two-step pattern as WriteSerialNumber: a password command, then the
	/// model command built from newModelAllowed. It stops at the first null or non-OK reply.
	/// </summary>
	public bool WriteModel() {
		// write password
		string result = SendCommand(COMMAND_ZPASS_7405143) ;
		if (result == null) {
			return false ;
		}
		if (result != REPLY_OK) {
			return false ;
		}

		// write model
		string strippedNewModelAllowed ;
		// The first four characters are dropped, turning "CEL-633C" into "633C"; a value of four
		// characters or fewer is sent whole.
		if (newModelAllowed.Length > 4) {
			strippedNewModelAllowed = newModelAllowed.Substring(4, newModelAllowed.Length - 4) ;
		} else {
			strippedNewModelAllowed = newModelAllowed ;
		}
		string command = String.Format(WRITE_MODEL_COMMAND, strippedNewModelAllowed) ;
		result = SendCommand(command) ;
		if (result == null) {
			return false ;
		}
		if (result != REPLY_OK) {
			return false ;
		}

		return true ;
	}

	////////////////////////////////////////////////////////////////////////////
	// HELPER FUNCTIONS
	////////////////////////////////////////////////////////////////////////////

	private string BuildCommand(string command) {
		return command ;
	}

	/// <summary>
	/// A null ID gives an empty string, while an unrecognised ID gives the general Unknown text, so
	/// the model box can tell "nothing read" apart from "read but not recognised".
	/// </summary>
	protected override string GetModelText(string modelID) {
		if (modelID == null) {
			return String.Empty ;
		}

		string result = String.Empty;
		// result should be nothing unless recognised below
        switch (modelID) {
		case MODEL_ID_CEL_63X:
			result = Strings.SRCel63x.Model63X ;
			break ;
		case MODEL_ID_CEL_630A:
			result = Strings.SRCel63x.Model630A ;
			break ;
		case MODEL_ID_CEL_630B:
			result = Strings.SRCel63x.Model630B ;
			break ;
		case MODEL_ID_CEL_630C:
			result = Strings.SRCel63x.Model630C ;
			break ;
		case MODEL_ID_CEL_631A:
			result = Strings.SRCel63x.Model631A ;
			break ;
		case MODEL_ID_CEL_631B:
			result = Strings.SRCel63x.Model631B ;
			break ;
		case MODEL_ID_CEL_631C:
			result = Strings.SRCel63x.Model631C ;
			break ;
		case MODEL_ID_CEL_632A:
			result = Strings.SRCel63x.Model632A ;
			break ;
		case MODEL_ID_CEL_632B:
			result = Strings.SRCel63x.Model632B ;
			break ;
		case MODEL_ID_CEL_632C:
			result = Strings.SRCel63x.Model632C ;
			break ;
		case MODEL_ID_CEL_633A:
			result = Strings.SRCel63x.Model633A ;
			break ;
		case MODEL_ID_CEL_633B:
			result = Strings.SRCel63x.Model633B ;
			break ;
		case MODEL_ID_CEL_633C:
			result = Strings.SRCel63x.Model633C ;
			break ;
		default:
			result = Strings.SRGeneral.Unknown ;
			break ;
		}
		return result ;
	}

	/// <summary>
	/// Instrument model to level
	/// </summary>
	/// <param name="model">The model name as a string</param>
	/// <param name="oldModel">Out the level associated with the model</param>
	/// <returns>true if a valid level, false otherwise</returns>
	protected bool ConvertModelToLevel(string model, out int oldModel) {
		// level associated with model; 0 is the lowest level.
		bool correctType = true ;
		// "CEL-631B" maps to level 5 and returns true. Any other value, including null, reaches
		// the default case, which sets 0 and returns false, so a false result must not be read as
		// level 0.
		switch (model) {
		case MODEL_CEL_63X:
			oldModel = LEVEL_NUMBER_CEL_63X ;
			break ;
		case MODEL_CEL_630A:
			oldModel = LEVEL_NUMBER_CEL_630A ;
			break ;
		case MODEL_CEL_630B:
			oldModel = LEVEL_NUMBER_CEL_630B ;
			break ;
		case MODEL_CEL_630C:
			oldModel = LEVEL_NUMBER_CEL_630C ;
			break ;
		case MODEL_CEL_631A:
			oldModel = LEVEL_NUMBER_CEL_631A ;
			break ;
		case MODEL_CEL_631B:
			oldModel = LEVEL_NUMBER_CEL_631B ;
			break ;
		case MODEL_CEL_631C:
			oldModel = LEVEL_NUMBER_CEL_631C ;
			break ;
		case MODEL_CEL_632A:
			oldModel = LEVEL_NUMBER_CEL_632A ;
			break ;
		case MODEL_CEL_632B:
			oldModel = LEVEL_NUMBER_CEL_632B ;
			break ;
		case MODEL_CEL_632C:
			oldModel = LEVEL_NUMBER_CEL_632C ;
			break ;
		case MODEL_CEL_633A:
			oldModel = LEVEL_NUMBER_CEL_633A ;
			break ;
		case MODEL_CEL_633B:
			oldModel = LEVEL_NUMBER_CEL_633B ;
			break ;
		case MODEL_CEL_633C:
			oldModel = LEVEL_NUMBER_CEL_633C ;
			break ;
		default:
			oldModel = 0 ;
			correctType = false ;
			break ;
		}
		return correctType ;
	}

	/// <summary>
	/// This builds the text "&lt;current model&gt; &lt;delimiter&gt; &lt;new model&gt;". The left
	/// side is matched against the MODEL_ID constants, the right side against the MODEL constants,
	/// and either side can fall back to Unknown. If either stored value is null, the whole text is
	/// empty.
	/// </summary>
	protected override string UpgradePath {
		get {
			if ((lastModelDetected == null) | (newModelAllowed == null)) {
				return String.Empty ;
			}
			string result = String.Empty ;

            switch (lastModelDetected) {
			case MODEL_ID_CEL_63X:
				result = Strings.SRCel63x.Model63X ;
				break ;
			case MODEL_ID_CEL_630A:
				result = Strings.SRCel63x.Model630A ;
				break ;
			case MODEL_ID_CEL_630B:
				result = Strings.SRCel63x.Model630B ;
				break ;
			case MODEL_ID_CEL_630C:
				result = Strings.SRCel63x.Model630C ;
				break ;
			case MODEL_ID_CEL_631A:
				result = Strings.SRCel63x.Model631A ;
				break ;
			case MODEL_ID_CEL_631B:
				result = Strings.SRCel63x.Model631B ;
				break ;
			case MODEL_ID_CEL_631C:
				result = Strings.SRCel63x.Model631C ;
				break ;
			case MODEL_ID_CEL_632A:
				result = Strings.SRCel63x.Model632A ;
				break ;
			case MODEL_ID_CEL_632B:
				result = Strings.SRCel63x.Model632B ;
				break ;
			case MODEL_ID_CEL_632C:
				result = Strings.SRCel63x.Model632C ;
				break ;
			case MODEL_ID_CEL_633A:
				result = Strings.SRCel63x.Model633A ;
				break ;
			case MODEL_ID_CEL_633B:
				result = Strings.SRCel63x.Model633B ;
				break ;
			case MODEL_ID_CEL_633C:
				result = Strings.SRCel63x.Model633C ;
				break ;
			default:
				result = Strings.SRGeneral.Unknown ;
				break ;
			}
			// The delimiter is always inserted, even when one side is Unknown.
			result += " " + Strings.SRGeneral.UpgradeDelimiter + " " ;

			switch (newModelAllowed) {
			case MODEL_CEL_63X:
				result += Strings.SRCel63x.Model63X ;
				break ;
			case MODEL_CEL_630A:
				result += Strings.SRCel63x.Model630A ;
				break ;
			case MODEL_CEL_630B:
				result += Strings.SRCel63x.Model630B ;
				break ;
			case MODEL_CEL_630C:
				result += Strings.SRCel63x.Model630C ;
				break ;
			case MODEL_CEL_631A:
				result += Strings.SRCel63x.Model631A ;
				break ;
			case MODEL_CEL_631B:
				result += Strings.SRCel63x.Model631B ;
				break ;
			case MODEL_CEL_631C:
				result += Strings.SRCel63x.Model631C ;
				break ;
			case MODEL_CEL_632A:
				result += Strings.SRCel63x.Model632A ;
				break ;
			case MODEL_CEL_632B:
				result += Strings.SRCel63x.Model632B ;
				break ;
			case MODEL_CEL_632C:
				result += Strings.SRCel63x.Model632C ;
				break ;
			case MODEL_CEL_633A:
				result += Strings.SRCel63x.Model633A ;
				break ;
			case MODEL_CEL_633B:
				result += Strings.SRCel63x.Model633B ;
				break ;
			case MODEL_CEL_633C:
				result += Strings.SRCel63x.Model633C ;
				break ;
			default:
				result += Strings.SRGeneral.Unknown ;
				break ;
			}
			
			return result ;
		}
	}

	////////////////////////////////////////////////////////////////////////////
	// PURE VIRTUAL FUNCTION IMPLEMENTATIONS
	////////////////////////////////////////////////////////////////////////////

	protected override string DetermineNewModel() {
		uint snum;
		// The serial is parsed as hex, so "0012345" becomes 0x12345.
		if (!uint.TryParse(lastSerialNumberDetected, NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out snum)) {
			return null;
		}
		string modelType = lastModelDetected;
		uint iPassword;
		// This is a plain decimal parse. password_EditValueChanged only calls this method once the
		// text is exactly PASSWORD_LENGTH characters long.
		if (!uint.TryParse(password.Text, out iPassword)) {
			// Invalid password
			return null;
		}
		// All 13 × 12 = 156 ordered pairs are tried. The generator is called as (serial, target j,
		// current i), so swapping the two indexes would reverse the direction of the upgrade.
		for (int i = 0; i < MODELS.Length; i++) {
			for (int j = 0; j < MODELS.Length; j++) {
				// Pairs with the same current and target model are skipped, so no code ever yields
				// the model already fitted.
				if (i == j) {
				} else {
					if (SecurityModel.Tpseudll.Cel63x.GeneratePassword(snum, j, i) == iPassword) {
						if (modelType == MODELS[i]) {
							// The first target whose generated code matches, and whose current
							// index equals the detected model, is returned.
							return MODELS[j].ToString();
						}
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Item 0 is a placeholder with level -1. manualUpgradeSelection_SelectedIndexChanged ignores
	/// indexes below 1, and OnIdle enables upgrade only when the index is above 0, so choosing the
	/// placeholder never sets a model.
	/// </summary>
	private void PopulateManualSelection() {
		ComboBoxItemCollection comboItems = manualUpgradeSelection.Properties.Items ;
		comboItems.Clear() ;

		// Exceptions while adding items are swallowed. EndUpdate runs in finally so the list is
		// never left in update mode, and any items already added remain.
		try {
			comboItems.BeginUpdate() ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRGeneral.SelectRequiredModel, string.Empty, string.Empty, -1))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model63X, Cel63xUpdateControl.MODEL_CEL_63X, Cel63xUpdateControl.MODEL_CEL_63X, LEVEL_NUMBER_CEL_63X))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model630A, Cel63xUpdateControl.MODEL_CEL_630A, Cel63xUpdateControl.MODEL_CEL_630A, LEVEL_NUMBER_CEL_630A))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model630B, Cel63xUpdateControl.MODEL_CEL_630B, Cel63xUpdateControl.MODEL_CEL_630B, LEVEL_NUMBER_CEL_630B))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model630C, Cel63xUpdateControl.MODEL_CEL_630C, Cel63xUpdateControl.MODEL_CEL_630C, LEVEL_NUMBER_CEL_630C))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model631A, Cel63xUpdateControl.MODEL_CEL_631A, Cel63xUpdateControl.MODEL_CEL_631A, LEVEL_NUMBER_CEL_631A))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model631B, Cel63xUpdateControl.MODEL_CEL_631B, Cel63xUpdateControl.MODEL_CEL_631B, LEVEL_NUMBER_CEL_631B))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model631C, Cel63xUpdateControl.MODEL_CEL_631C, Cel63xUpdateControl.MODEL_CEL_631C, LEVEL_NUMBER_CEL_631C))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model632A, Cel63xUpdateControl.MODEL_CEL_632A, Cel63xUpdateControl.MODEL_CEL_632A, LEVEL_NUMBER_CEL_632A))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model632B, Cel63xUpdateControl.MODEL_CEL_632B, Cel63xUpdateControl.MODEL_CEL_632B, LEVEL_NUMBER_CEL_632B))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model632C, Cel63xUpdateControl.MODEL_CEL_632C, Cel63xUpdateControl.MODEL_CEL_632C, LEVEL_NUMBER_CEL_632C))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model633A, Cel63xUpdateControl.MODEL_CEL_633A, Cel63xUpdateControl.MODEL_CEL_633A, LEVEL_NUMBER_CEL_633A))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model633B, Cel63xUpdateControl.MODEL_CEL_633B, Cel63xUpdateControl.MODEL_CEL_633B, LEVEL_NUMBER_CEL_633B))) ;
			comboItems.Add(new ComboBoxItem(new Model(Strings.SRCel63x.Model633C, Cel63xUpdateControl.MODEL_CEL_633C, Cel63xUpdateControl.MODEL_CEL_633C, LEVEL_NUMBER_CEL_633C))) ;
		} catch (Exception) {
			 
		} finally {
			comboItems.EndUpdate() ;
		}

		// DropDownRows is set to the item count, 14 when everything is added, so the whole list
		// opens without scrolling.
		if (comboItems.Count > 0) {
			manualUpgradeSelection.SelectedIndex = 0 ;
			manualUpgradeSelection.Properties.DropDownRows = comboItems.Count ;
		}
 	}

	/// <summary>
	/// Only text exactly PASSWORD_LENGTH long is checked; any other length, including the empty
	/// text OnIdle sets when no instrument is present, clears newModelAllowed. The upgrade group
	/// and the subtitle are then updated to match.
	/// </summary>
	private void password_EditValueChanged(object sender, System.EventArgs e) {
		if (password.Text.Length == PASSWORD_LENGTH) {
			// determine the upgrade required based on the email info supplied
			newModelAllowed = DetermineNewModel() ;
		} else {
			// invalidate the new model
			newModelAllowed = null ;
		}

		if (newModelAllowed != null) {
			// enable upgrade button
			upgradeGroup.Enabled = true ;
			upgradePath.Text = UpgradePath ;
			instrumentSubTitle.Text = Strings.SRGeneral.ClickUpgradeButton ;
		} else {
			// disable upgrade button
			upgradePath.Text = String.Empty ;
			upgradeGroup.Enabled = false ;
			instrumentSubTitle.Text = Strings.SRGeneral.EnterAuthorisationCode ;
		}
	}

	////////////////////////////////////////////////////////////////////////////
	// VIRTUAL FUNCTION IMPLEMENTATIONS
	////////////////////////////////////////////////////////////////////////////

	protected override EDetection DetectInstrument() {
		if (!hid.hidDetected) {
			LocateHid();
		}
		
		if (hid.hidDetected) {
			string serialString = ReadSerialNumber() ;
			if (serialString != null) {
				if (serialString != lastSerialNumberDetected) {
					lastSerialNumberDetected = serialString ;
					lastModelDetected = ReadModel() ;
					return EDetection.FOUND_DIFFERENT ;
				} else {
					return EDetection.FOUND_SAME ;
				}
			} else {
				lastSerialNumberDetected = null ;
				lastModelDetected = null ;
				return EDetection.FOUND_NO ;
			}
		} else {
			return EDetection.FOUND_NO ;
		}
	}

	/// <summary>
	/// This uses the same check as SerialNumberUpdate: the model is written only if the serial read
	/// now matches the one stored at detection. lastModelDetected is not re-read here after a
	/// successful write.
	/// </summary>
	protected override EUpgrade UpgradeInstrument() {
		EDetection detectResult = EDetection.FOUND_NO ;
		EUpgrade result = EUpgrade.FAILURE ;

		if (!hid.hidDetected) {
			LocateHid();
		}

		if (hid.hidDetected) {
			string serialString = ReadSerialNumber() ;
			if (serialString != null) {
				if (serialString != lastSerialNumberDetected) {
					detectResult = EDetection.FOUND_DIFFERENT ;
				} else {
					detectResult = EDetection.FOUND_SAME ;
				}
			} else {
				detectResult = EDetection.FOUND_NO ;
			}
			if (detectResult == EDetection.FOUND_SAME) {
				if (WriteModel()) {
					result = EUpgrade.SUCCESS ; 
				}
			}
		}
		return result ;
	}

	/// <summary>
	/// UserState is cast to ECommunicationProgress, so it must carry one of those values. The
	/// upgrade and set-serial cases re-enable their buttons, and the success cases set
	/// upgradePerformed.
	/// </summary>
	protected override void CommunicationProgressChanged(System.ComponentModel.ProgressChangedEventArgs e) {
		switch ((ECommunicationProgress) e.UserState) {
		case ECommunicationProgress.FOUND_NO:
			serialNumber.Text = String.Empty ;
			model.Text = String.Empty ;
			upgradePerformed = false ;
			break ;
		case ECommunicationProgress.FOUND_DIFFERENT:
			serialNumber.Text = lastSerialNumberDetected ;
			model.Text = GetModelText(lastModelDetected) ;
			break ;
		case ECommunicationProgress.UPGRADE_FAILED:
			// UpgradePath is evaluated when the message is shown, so it reflects the stored models
			// and newModelAllowed at that moment.
			XtraMessageBox.Show(this, string.Format(MelreRen.Strings.SRCel63x.UpgradeFailed, UpgradePath), Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error) ;

			performUpgrade.Enabled = true ;
			break ;
		case ECommunicationProgress.UPGRADE_SUCCEEDED:
			XtraMessageBox.Show(this, string.Format(Strings.SRCel63x.UpgradeSuccess, UpgradePath), Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information) ;

			upgradePerformed = true ;
			performUpgrade.Enabled = true ;
			break;
		case ECommunicationProgress.SERIAL_NUMBER_FAILED:
			XtraMessageBox.Show(this, Strings.SRCel63x.SerialNumberFailed, Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Error, MessageBoxButtons.OK, MessageBoxIcon.Error) ;

			performSetSerialNumber.Enabled = true ;
			break ;

		case ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED:
			XtraMessageBox.Show(this, Strings.SRCel63x.SerialNumberSuccess, Strings.SRApplication.AppPrettyName + " - " + Strings.SRGeneral.Information, MessageBoxButtons.OK, MessageBoxIcon.Information) ;

			upgradePerformed = true ;
			performSetSerialNumber.Enabled = true ;
			break;
		}
	}

	/// <summary>
	/// The button is disabled at once to block a second click; the upgrade result cases in
	/// CommunicationProgressChanged enable it again.
	/// </summary>
	private void performUpgrade_Click(object sender, System.EventArgs e) {
		performUpgrade.Enabled = false ;
		communicationMode = ECommunicationMode.UPGRADE ;
	}

	////////////////////////////////////////////////////////////////////////////
	// MAIN WINDOW PROCESSING
	////////////////////////////////////////////////////////////////////////////

	public override void OnIdle() {
		int snSize = this.serialNumber.Text.Length ;
		int setSnSize = this.setSerialNumber.Text.Length ;
		modelGroup.Enabled = (snSize != 0) ;
		passwordGroup.Enabled = (snSize != 0) ;
		if ((snSize == 0) & (password.Text.Length > 0)) {
			password.Text = String.Empty ;
		}

		// In this mode no authorisation code is needed. Upgrade is allowed once a real model
		// (index above 0) is chosen and the control is back in DETECT mode.
		if (MainForm.Ignore_Security_Mode_Active) {
			// in a mode where upgrading can be to any model regardless of serial number or password
			manualUpgradeSelection.Enabled = (snSize != 0) ;
			upgradeGroup.Enabled = (snSize != 0) ;
			performUpgrade.Enabled = (manualUpgradeSelection.SelectedIndex > 0) & (communicationMode == ECommunicationMode.DETECT) ;
		} else {
			// normal mode
			upgradeGroup.Enabled = (newModelAllowed != null) ;
			performUpgrade.Enabled = (communicationMode == ECommunicationMode.DETECT) ;
		}

		// The non-short-circuit operators evaluate both sides; the group needs a detected serial
		// as well as engineering or distributor mode.
		setSerialNumberGroup.Enabled = (snSize != 0) & (MainForm.Engineering_Mode_Active | MainForm.Distributor_Mode_Active);
		// Set is allowed only for a new serial of exactly SERIAL_NUMBER_LENGTH characters while
		// idle in DETECT mode.
		performSetSerialNumber.Enabled = (setSnSize == SERIAL_NUMBER_LENGTH) & (communicationMode == ECommunicationMode.DETECT) ;
	}

	/// <summary>
	/// Index 0, the placeholder, and -1, no selection, return early, leaving newModelAllowed
	/// unchanged.
	/// </summary>
	private void manualUpgradeSelection_SelectedIndexChanged(object sender, System.EventArgs e) {
		if (manualUpgradeSelection.SelectedIndex < 1) {
			return ;
		}
		Model model = manualUpgradeSelection.SelectedItem as Model ;
		if (model != null) {
			newModelAllowed = model.ModelText ;
		}
	}

	/// <summary>
	/// Only the container built by the designer is disposed here; the base class handles the rest.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code
	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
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
		// Cel63xUpdateControl
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this.setSerialNumberGroup);
		this.Name = "Cel63xUpdateControl";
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

}

}
