// P/Invoke declarations of the Windows HID API (hid.dll) that Hid.cs calls. Device handles are
// passed as int, as Hid.cs holds them.
using System;
using System.Runtime.InteropServices;

namespace MelreRen.UsbModel
{
  internal sealed class HidApiDeclarations
  {
    #region Constants
    // Usage page 0x01 (generic desktop) in the high byte and the usage in the low byte, as
    // GetHIDUsage combines them.
    public const int HID_USAGE_GENERIC_MOUSE = 0x0102;
    public const int HID_USAGE_GENERIC_KEYBOARD = 0x0106;

    public enum HIDP_REPORT_TYPE
    {
      HidP_Input = 0
    }
    #endregion

    #region Structures
    [StructLayout(LayoutKind.Sequential)]
    internal struct HIDD_ATTRIBUTES
    {
      public int Size;
      public ushort VendorID;
      public ushort ProductID;
      public ushort VersionNumber;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HIDP_CAPS
    {
      public ushort Usage;
      public ushort UsagePage;
      public ushort InputReportByteLength;
      public ushort OutputReportByteLength;
      public ushort FeatureReportByteLength;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
      public ushort[] Reserved;
      public ushort NumberLinkCollectionNodes;
      public ushort NumberInputButtonCaps;
      public ushort NumberInputValueCaps;
      public ushort NumberInputDataIndices;
      public ushort NumberOutputButtonCaps;
      public ushort NumberOutputValueCaps;
      public ushort NumberOutputDataIndices;
      public ushort NumberFeatureButtonCaps;
      public ushort NumberFeatureValueCaps;
      public ushort NumberFeatureDataIndices;
    }
    #endregion

    #region Functions
    [DllImport("hid.dll")]
    public static extern bool HidD_FlushQueue(int HidDeviceObject);

    // Takes the preparsed data pointer itself.
    [DllImport("hid.dll")]
    public static extern bool HidD_FreePreparsedData(IntPtr PreparsedData);

    [DllImport("hid.dll")]
    public static extern int HidD_GetAttributes(int HidDeviceObject, ref HIDD_ATTRIBUTES Attributes);

    [DllImport("hid.dll")]
    public static extern bool HidD_GetFeature(int HidDeviceObject, ref byte lpReportBuffer, int ReportBufferLength);

    [DllImport("hid.dll")]
    public static extern bool HidD_GetInputReport(int HidDeviceObject, ref byte lpReportBuffer, int ReportBufferLength);

    [DllImport("hid.dll")]
    public static extern void HidD_GetHidGuid(ref System.Guid HidGuid);

    [DllImport("hid.dll")]
    public static extern bool HidD_GetNumInputBuffers(int HidDeviceObject, ref int NumberBuffers);

    [DllImport("hid.dll")]
    public static extern bool HidD_GetPreparsedData(int HidDeviceObject, ref IntPtr PreparsedData);

    [DllImport("hid.dll")]
    public static extern bool HidD_SetFeature(int HidDeviceObject, ref byte lpReportBuffer, int ReportBufferLength);

    [DllImport("hid.dll")]
    public static extern bool HidD_SetNumInputBuffers(int HidDeviceObject, int NumberBuffers);

    [DllImport("hid.dll")]
    public static extern bool HidD_SetOutputReport(int HidDeviceObject, ref byte lpReportBuffer, int ReportBufferLength);

    [DllImport("hid.dll")]
    public static extern int HidP_GetCaps(IntPtr PreparsedData, ref HIDP_CAPS Capabilities);

    // ValueCaps receives an array of HIDP_VALUE_CAPS (72 bytes each); ValueCapsLength holds the
    // number of entries it has room for, and then the number written.
    [DllImport("hid.dll")]
    public static extern int HidP_GetValueCaps(int ReportType, ref byte ValueCaps, ref ushort ValueCapsLength, IntPtr PreparsedData);
    #endregion
  }
}
