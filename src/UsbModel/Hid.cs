using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Runtime.InteropServices;
 
namespace MelreRen.UsbModel
{
  /// <summary>
  /// Finds one HID by vendor and product ID, keeps a read handle, a write handle and a query handle
  /// to it, and swaps fixed-size reports with a timeout. The handle fields start at -1, which is
  /// INVALID_HANDLE_VALUE, so SwapReports does nothing until LocateHID has opened both channels.
  /// </summary>
  public class Hid
  {
    #region Vendor ID and Product ID
    public const uint DEFAULT_VID = 0x1781;
    public const uint DEFAULT_PID = 0x0F14;

    public uint vid = DEFAULT_VID;
    public uint pid = DEFAULT_PID;
    #endregion

    #region Global variables
    public string hidPath = string.Empty;
    public int hidHandle = -1;
    public int hidReadHandle = -1;      // Read device handle
    public int hidWriteHandle = -1;     // Write device handle 
    public bool hidDetected = false;
    public IntPtr hidNotificationHandle;
    public string hidUsage;
    public bool hidExclusiveAccess = false;
    private const string ModuleName = "HidItem";
    private static Debugging MyDebugging = new Debugging();

    internal HidApiDeclarations.HIDP_CAPS Capabilities;
    internal HidApiDeclarations.HIDD_ATTRIBUTES DeviceAttributes;
    #endregion

    /// <summary>
    /// Static, so one value governs every instance. It bounds the overlapped read wait in
    /// InputReport, and SwapReports waits 500 ms longer so that the read can cancel itself first.
    /// </summary>
    public static int swapReportTimeoutMs = READ_REPORT_TIMEOUT_MS;

    public const int READ_REPORT_TIMEOUT_MS = 6000;

    private delegate void ReadInputReportDelegate(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] readBuffer, ref bool success);

    /// <summary>
    /// Reading and ReadBuffer are written by the read callback's thread and read by the thread
    /// running SwapReports, so every access takes the lock.
    /// </summary>
    public class ReadingState
    {
      private bool reading;
      private byte[] readBuffer;
      private object locker = new object();

      public ReadingState()
      { }
      ~ReadingState()
      { }
      public bool Reading
      {
        get
        {
          lock (locker)
          { return reading; }
        }
        set
        {
          lock (locker)
          { reading = value; }
        }
      }

      public byte[] ReadBuffer
      {
        get
        {
          lock (locker)
          { return readBuffer; }
        }
        set
        {
          lock (locker)
          { readBuffer = value; }
        }
      }
    }

    public ReadingState readingStatus = new ReadingState();

    /// <summary>
    /// The hex round trip gives back the same number, e.g. 0x1781 -&gt; "1781" -&gt; 0x1781, so vid
    /// and pid keep the defaults unless callers assign them later.
    /// </summary>
    public Hid()
    {
      uint value;
      if (uint.TryParse(String.Format("{0:X04}", DEFAULT_VID), NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out value))
        vid = value;
      if (uint.TryParse(String.Format("{0:X04}", DEFAULT_PID), NumberStyles.HexNumber, Thread.CurrentThread.CurrentCulture, out value))
        pid = value;
    }

    /// <summary>
    /// Read reports any exception in a message box and leaves success as the subclass last set it.
    /// </summary>
    internal abstract class DeviceReport
    {
      internal int Result;

      protected abstract void ProtectedRead(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] readBuffer, ref bool success);

      internal void Read(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] readBuffer, ref bool success)
      {
        try
        {
          ProtectedRead(readHandle, hidHandle, writeHandle, ref myDeviceDetected, ref readBuffer, ref success);
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
      }
    }
    internal class InFeatureReport : DeviceReport
    {
      protected override void ProtectedRead(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] inFeatureReportBuffer, ref bool success)
      {
        try
        {
          // buffer[0] must hold the report ID before the call, and an empty buffer throws at the
          // index.
          success = HidApiDeclarations.HidD_GetFeature(hidHandle, ref (inFeatureReportBuffer[0]), inFeatureReportBuffer.Length);
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
      }

    }
    internal class InputReport : DeviceReport
    {
      bool ReadyForOverlappedTransfer = false;

      internal void CancelTransfer(int readHandle, int hidHandle)
      {
        try
        {
          Result = FileIOApiDeclarations.CancelIo(readHandle);
          // A timed-out or failed read closes both the device handle and the read handle, so
          // LocateHID must run again before the next swap.
          if (hidHandle != 0)
            FileIOApiDeclarations.CloseHandle(hidHandle);
          if (readHandle != 0)
            FileIOApiDeclarations.CloseHandle(readHandle);
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
      }

      internal void PrepareForOverlappedTransfer(ref FileIOApiDeclarations.OVERLAPPED hidOverlapped, ref int eventObject)
      {
        FileIOApiDeclarations.SECURITY_ATTRIBUTES security = new FileIOApiDeclarations.SECURITY_ATTRIBUTES();

        try
        {
          security.lpSecurityDescriptor = 0;
          security.bInheritHandle = Convert.ToInt32(true);
          security.nLength = Marshal.SizeOf(security);

          // Auto-reset event created nonsignaled, so a read that fails to start never signals
          // it. An overlapped ReadFile signals it when the read completes.
          eventObject = FileIOApiDeclarations.CreateEvent(ref security, Convert.ToInt32(false), Convert.ToInt32(false), "");

          //Initialize the overlapped structure.

          hidOverlapped.Offset = 0;
          hidOverlapped.OffsetHigh = 0;
          hidOverlapped.hEvent = eventObject;

          ReadyForOverlappedTransfer = true;
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }

      }

      protected override void ProtectedRead(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] inputReportBuffer, ref bool success)
      {
        int eventObject = 0;
        FileIOApiDeclarations.OVERLAPPED hidOverlapped = new FileIOApiDeclarations.OVERLAPPED();
        int bytesRead = 0;
        long status = 0;

        try
        {
          // SwapReports creates a new InputReport for every swap, so this always runs and
          // hidOverlapped always carries the new event.
          if (!ReadyForOverlappedTransfer)
            PrepareForOverlappedTransfer(ref hidOverlapped, ref eventObject);


          // Read the input report buffer.
          // ReadFile will block the current thread until read completes, so we
          // put this code in a separate thread.
          // eventobject is initialized by API call FileIOApiDeclarations.CreateEvent

          status = FileIOApiDeclarations.ReadFile(readHandle, ref (inputReportBuffer[0]), inputReportBuffer.Length, ref bytesRead, ref hidOverlapped);

          // Any result other than WAIT_OBJECT_0 cancels the pending read and clears
          // myDeviceDetected. EndInvoke copies that flag back into hidDetected.
          status = FileIOApiDeclarations.WaitForSingleObject(eventObject, swapReportTimeoutMs);
          if (status == FileIOApiDeclarations.WAIT_TIMEOUT)
          {
            CancelTransfer(readHandle, hidHandle);
            success = false;
            myDeviceDetected = false;
          }
          else if ((status != FileIOApiDeclarations.WAIT_OBJECT_0))
          {
            CancelTransfer(readHandle, hidHandle);
            success = false;
            myDeviceDetected = false;
          }
          else
          {
            success = true;
          }
          FileIOApiDeclarations.CloseHandle(eventObject);
          // Cleared so the next read on this instance creates a fresh event, because the current
          // one is closed just above.
          ReadyForOverlappedTransfer = false;
          // This overrides the branch results: success is true only when the event fired within
          // the timeout.
          success = status == FileIOApiDeclarations.WAIT_OBJECT_0;
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
      }
    }
    internal class InputReportViaControlTransfer : DeviceReport
    {
      protected override void ProtectedRead(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] inputReportBuffer, ref bool success)
      {
        try
        {
          success = HidApiDeclarations.HidD_GetInputReport(hidHandle, ref (inputReportBuffer[0]), inputReportBuffer.Length);
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
      }
    }


    // Separate thread for monitoring Input report 

    private void GetInputReportData(IAsyncResult ar)
    {
      byte[] readBuffer = new byte[0];
      bool success = false;

      // Cleared first, so a failed or thrown read never leaves the previous reply visible.
      readingStatus.ReadBuffer = null;
      try
      {
        ((ReadInputReportDelegate)ar.AsyncState).EndInvoke(ref hidDetected, ref readBuffer,
          ref success, ar);
        // A failed read has closed the device and read handles, so no later swap may use them.
        if (!hidDetected)
        {
          hidHandle = hidReadHandle = FileIOApiDeclarations.INVALID_HANDLE_VALUE;
        }

        // EndInvoke hands back the ref arguments, so success and readBuffer are known only here.
        // The event is set only on success; otherwise SwapReports waits out its full timeout and
        // returns null.
        if ((ar.IsCompleted && success))
        {
          readingStatus.ReadBuffer = readBuffer;
          readingStatus.Reading = false;
          readReportEvent.Set();
        }
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      // Runs on every path, so Reading cannot stay true after a failed read.
      readingStatus.Reading = false;
    }

    private object locker = new object();

    internal abstract class HostReport
    {
      protected abstract bool ProtectedWrite(int deviceHandle, byte[] reportBuffer);

      /// <summary>
      /// Returns false when the subclass throws.
      /// </summary>
      internal bool Write(byte[] reportBuffer, int deviceHandle)
      {
        bool success = false;
        try
        {
          success = ProtectedWrite(deviceHandle, reportBuffer);
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
        return success;
      }
    }

    internal class OutFeatureReport : HostReport
    {
      protected override bool ProtectedWrite(int hidHandle, byte[] outFeatureReportBuffer)
      {
        bool success = false;

        try
        {
          success = HidApiDeclarations.HidD_SetFeature(hidHandle, ref (outFeatureReportBuffer[0]), outFeatureReportBuffer.Length);
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
        return success;
      }
    }

    internal class OutputReport : HostReport
    {
      protected override bool ProtectedWrite(int hidHandle, byte[] outputReportBuffer)
      {
        int bytesWritten = 0;
        bool success = false;

        try
        {
          success = FileIOApiDeclarations.WriteFile(hidHandle, ref (outputReportBuffer[0]), outputReportBuffer.Length, ref bytesWritten, 0) != 0;
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
        return success;
      }
    }

    internal class OutputReportViaControlTransfer : HostReport
    {
      protected override bool ProtectedWrite(int hidHandle, byte[] outputReportBuffer)
      {
        bool success = false;

        try
        {
          success = HidApiDeclarations.HidD_SetOutputReport(hidHandle, ref (outputReportBuffer[0]), outputReportBuffer.Length);
        }
        catch (Exception e)
        {
          HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
        }
        return success;
      }
    }

    // Event monitoring Input report

    readonly ManualResetEvent readReportEvent = new ManualResetEvent(false);

    public void SaveChanges()
    {
      // Update changes.
      string hexVid = String.Format("{0:X04}", vid);
      string hexPid = String.Format("{0:X04}", pid);
    }
    public bool LocateHid(IntPtr handle)
    {
      return LocateHID(handle, true);
    }


    public bool LocateHID(IntPtr handle, bool registerForNotification)
    {
      string[] devicePathName = new string[128];
      System.Guid hidGuid = new System.Guid();           // Contains the Hid class GUID
      int memberIndex = 0;             // Step through the devices found
      FileIOApiDeclarations.SECURITY_ATTRIBUTES security = new FileIOApiDeclarations.SECURITY_ATTRIBUTES();
      bool success = false;

      try
      {
        hidGuid = System.Guid.Empty;

        hidDetected = false;

        // Handles and the registration left from an earlier call are released first.
        if (hidReadHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE)
          FileIOApiDeclarations.CloseHandle(hidReadHandle);
        if (hidWriteHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE)
          FileIOApiDeclarations.CloseHandle(hidWriteHandle);
        if (hidNotificationHandle != IntPtr.Zero)
          StopReceivingDeviceNotifications(hidNotificationHandle);
        hidReadHandle = hidWriteHandle = FileIOApiDeclarations.INVALID_HANDLE_VALUE;
        hidNotificationHandle = IntPtr.Zero;

        // Get the GUID of the Hid class (for human interface devices)

        security.lpSecurityDescriptor = 0;
        security.bInheritHandle = Convert.ToInt32(true);
        security.nLength = Marshal.SizeOf(security);

        HidApiDeclarations.HidD_GetHidGuid(ref hidGuid);

        hidGuid.ToString();

        // Obtain the information for the device of devices in the Hid
        // class.
        // The information is placed in structures that are stored in an array,
        // devicePathname[128], which is a member of a structure that is passed as
        // a parameter.
        if (FindDeviceFromGuid(hidGuid, ref devicePathName))
        {
          memberIndex = 0;
          do
          {

            // Open the file to see if it's our device.
            hidHandle = FileIOApiDeclarations.CreateFile(devicePathName[memberIndex],
              // Using FileIOApiDeclarations.FILE_SHARE_READ_Renamed Or FileIOApiDeclarations.FILE_SHARE_WRITE_Renamed 
              // in the share mode allows us to read/write to the device no matter who else has it open. 

                  // To enable exclusive-mode access to the device, set the ShareMode parameter 
                  // of CreateFile and CreateFile2 to zero, which disables sharing. If the device 
                  // is already open, CreateFile returns INVALID_HANDLE_VALUE.

                  0, 3, ref security, FileIOApiDeclarations.OPEN_EXISTING, 0, 0);

            if (hidHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE)
            {
              DeviceAttributes.Size = Marshal.SizeOf(DeviceAttributes);

              // An API function to get attributes 
              // of a Hid associated with its Path Name given by a
              // Handle, hHandle, gotten by calling CreateFile().

              success = HidApiDeclarations.HidD_GetAttributes(hidHandle, ref DeviceAttributes) != 0;
              if (success)
              {
                // On a match the loop stops and this handle stays open for capabilities and
                // flushing; every non-matching handle is closed.
                if (DeviceAttributes.VendorID == vid && DeviceAttributes.ProductID == pid)
                {
                  hidDetected = true;
                  hidPath = devicePathName[memberIndex];
                }
                else
                {
                  // It's not a match, so close the handle.
                  hidDetected = false;
                  FileIOApiDeclarations.CloseHandle(hidHandle);
                }

              }
              else
              {
                // We couldn't retrieve the attributes, probably the device has been removed, so close and ignore.
                hidDetected = false;
                FileIOApiDeclarations.CloseHandle(hidHandle);
              }
            }
            memberIndex = memberIndex + 1;
          }
          while (!(hidDetected || memberIndex == devicePathName.Length));

        }


        if (hidDetected)
        {
          // initiate registration of device notification
          // Hid.RegisterForDeviceNotifications returns the notification handle

          if (registerForNotification)
          {
            // Done only after a match, using the matched path. Capabilities are read whether or
            // not registration succeeded, but the read and write handles are opened only if it
            // did.
            success = RegisterForDeviceNotifications(hidPath, handle, hidGuid, ref hidNotificationHandle);
          }
          else
            success = true;
          // Get the device capabilities.

          Capabilities = GetDeviceCapabilities(hidHandle);

          if (success)// check to see the registration suceeded
          {
            // 
            // Got all we need to communicate with device now
            hidUsage = GetHIDUsage(Capabilities);

            // The read handle is overlapped so a read can be waited on and cancelled. The write
            // handle is opened without that flag, so WriteFile blocks until the write finishes.
            hidReadHandle = FileIOApiDeclarations.CreateFile(hidPath, FileIOApiDeclarations.GENERIC_READ, 3, ref security, FileIOApiDeclarations.OPEN_EXISTING,
            FileIOApiDeclarations.FILE_FLAG_OVERLAPPED, 0);

            // Treated as exclusive access held elsewhere; hidWriteHandle then stays invalid.
            if (hidReadHandle == FileIOApiDeclarations.INVALID_HANDLE_VALUE)
            {
              hidExclusiveAccess = true;
            }
            else
            {
              hidWriteHandle = FileIOApiDeclarations.CreateFile(hidPath, FileIOApiDeclarations.GENERIC_WRITE, 3, ref security, FileIOApiDeclarations.OPEN_EXISTING,
              0, 0);
            }

            FlushQueue(hidReadHandle);
          }
        }
      }
      catch (Exception e)
      {
        // Do nothing
      }
      // Reports only whether a matching device was found, not whether the handles or the
      // notification were set up.
      return hidDetected;
    }

    public byte[] SwapReports(byte[] outData)
    {
      byte[] readBuffer;
      bool success;
      byte[] inputReport = null;

      // Discards input reports queued before this request, so the read that follows gets the reply
      // to this write.
      FlushQueue(hidReadHandle);

      try
      {

        success = false;
        // Both channels must be open. If opening the read handle failed, the write handle was
        // never opened and no swap happens.
        if ((hidReadHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE && hidWriteHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE))
        {

          if (Capabilities.OutputReportByteLength > 0)
          {
            byte[] outputReportBuffer = new byte[Capabilities.OutputReportByteLength];
            // Byte 0 carries report ID 0 and the payload starts at byte 1. With
            // OutputReportByteLength 65, at most 64 bytes of outData are sent and the rest is
            // dropped; a shorter outData leaves the tail zero.
            outputReportBuffer[0] = 0x0;

            OutputReport outputReport = new OutputReport();

            int dataLength = Math.Min(outputReportBuffer.Length - 1, outData.Length);
            Array.Copy(outData, 0, outputReportBuffer, 1, dataLength);

            success = outputReport.Write(outputReportBuffer, hidWriteHandle);
          }

          if (Capabilities.InputReportByteLength > 0)
          {
            readBuffer = new byte[Capabilities.InputReportByteLength];

            // Invoke the InputReport delegation method asynchronously
            //

            ReadInputReportDelegate myDelegate = new ReadInputReportDelegate(new InputReport().Read);

            // Reset before starting the read, so a signal left over from an earlier swap cannot
            // end this wait early.
            readingStatus.Reading = true;
            readReportEvent.Reset();

            myDelegate.BeginInvoke(hidReadHandle, hidHandle, hidWriteHandle, ref hidDetected, ref readBuffer, ref success,
                new AsyncCallback(GetInputReportData), myDelegate);

            // Wait for event set by GetInputReportData thread to signal data received or timeout

            if (readReportEvent.WaitOne(swapReportTimeoutMs + 500, false))
            {
              // The report ID byte is stripped from the reply, e.g. InputReportByteLength 65 gives
              // a 64-byte result.
              inputReport = new byte[Capabilities.InputReportByteLength - 1];

              int dataLength = Math.Min(readBuffer.Length - 1, inputReport.Length);

              Array.Copy(readBuffer, 1, inputReport, 0, dataLength);
            }
            else
            {
              inputReport = null;
            }
          }
        }
      }
      catch (Exception e)
      {
        // Do nothing
      }
      return inputReport;
    }
    public static bool DeviceNameMatch(Message m, string mydevicePathName)
    {
      // ---------------------------------------------------------------
      // PURPOSE:  See if a device's name matches with our device name
      //
      // ACTIONS:  See if there is a match
      //           (work w/ byte streams instead of strings!)
      // ---------------------------------------------------------------
      try
      {
        DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE_1 devBroadcastDeviceInterface = new DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE_1();
        DeviceManagementApiDeclarations.DEV_BROADCAST_HDR devBroadcastHeader = new DeviceManagementApiDeclarations.DEV_BROADCAST_HDR();


        Marshal.PtrToStructure(m.LParam, devBroadcastHeader);
        if (devBroadcastHeader.dbch_devicetype == DeviceManagementApiDeclarations.DBT_DEVTYP_DEVICEINTERFACE)
        {
          // 28 bytes is the fixed part of DEV_BROADCAST_DEVICEINTERFACE: size, type and reserved
          // take 4 bytes each and the class GUID takes 16. The name that follows is in UTF-16,
          // e.g. dbch_size 128 -> (128 - 28) / 2 = 50 chars.
          int stringSize = (devBroadcastHeader.dbch_size - 28) / 2;
          devBroadcastDeviceInterface.dbcc_name = new Char[stringSize + 1];
          Marshal.PtrToStructure(m.LParam, devBroadcastDeviceInterface);

          String udevicePathName = new string(devBroadcastDeviceInterface.dbcc_name, 0, stringSize);
          int nullIndex = udevicePathName.IndexOf('\0');

          // The path is cut at its first terminating null before it is compared.
          if (nullIndex >= 0)
            udevicePathName = udevicePathName.Substring(0, nullIndex);

          // Case-insensitive compare against the path stored by LocateHID.
          if (string.Compare(udevicePathName, mydevicePathName, true) == 0)
          {
            return true; //this is the event for my device					
          }
        }

      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return false;
    }

    public static bool FindDeviceFromGuid(Guid myGuid, ref string[] devicePathName)
    {
      // ---------------------------------------------------------------
      // PURPOSE:  Retrieves an array of strings containing
      //	         information about all installed devices of
      //	         a specified class.			
      //
      // ACTIONS:  Uses SetupAPI fuctions 
      //           GetClassDevs(), EnumDeviceInterfaces(),
      //           and GetDeviceInterface.
      //
      // ACCEPTS:  a numeric guid representing the class of interest
      //	
      //
      // RETURNS:  True on success, False on failure
      //           string array containing information about each device
      //           
      // ---------------------------------------------------------------
      bool deviceFound = false;
      IntPtr myHandle;
      bool lastDevice = false;
      int sizeOfBuffer = 0;
      int memberIndex = 0;
      DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DETAIL_DATA deviceInfoData = new DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DETAIL_DATA();
      DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA deviceInfo = new DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA();
      // ---------------------------------------------------------------

      try
      {
        // Get a handle to the Class information for all
        // present and installed devices that support the interface.
        //using DIGCF_PRESENT  Or DIGCF_DEVICEINTERFACE
        myHandle = DeviceManagementApiDeclarations.SetupDiGetClassDevs(ref myGuid, null, 0, DeviceManagementApiDeclarations.DIGCF_DEVICEINTERFACE | DeviceManagementApiDeclarations.DIGCF_PRESENT);
        deviceFound = false;
        memberIndex = 0;
        do
        {
          // 28 is the size of SP_DEVICE_INTERFACE_DATA with 4-byte pointers.
          deviceInfo.cbSize = 28;
          // Enumeration stops at the first failed call, which includes running past the last
          // interface.
          int result = DeviceManagementApiDeclarations.SetupDiEnumDeviceInterfaces(myHandle, 0, ref myGuid, memberIndex, ref deviceInfo);

          if (result == 0)
          {
            // Something went wrong 
            lastDevice = true;
          }
          else
          {
            // Successful call to SetupDiEnumDeviceInterfaces

            // Now get we need to get file Name of the device. 
            // To get the the file name we need to send in a storage 
            // pointer to get the filename.  SetupDiGetDeviceInterfaceDetail is just used to get the size for us

            int BufferSize = 0;
            // The first call only reports the required size in BufferSize; no data is returned
            // yet.
            DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail(myHandle, ref deviceInfo, IntPtr.Zero, 0, ref BufferSize, IntPtr.Zero);

            deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            String s;

            // Store the device's information in a buffer.
            // Start by allocating the buffer.

            IntPtr detailDataBuffer = Marshal.AllocHGlobal(BufferSize);
            // cbSize must be the size of the fixed part of the structure, not of the buffer: 4 + 2
            // = 6 when chars are UTF-16.
            Marshal.WriteInt32(detailDataBuffer, 4 + Marshal.SystemDefaultCharSize);

            // Call SetupDiGetDeviceInterfaceDetail a 2nd time to get the file name
            // and other needed information. We pass in the
            // the buffer where that information will be stored.

            DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail(myHandle, ref deviceInfo, detailDataBuffer, BufferSize, ref BufferSize, IntPtr.Zero);

            // Get the devicepath name from the structure.
            // It starts at the 4th byte in the structure.
            s = Marshal.PtrToStringAuto(new IntPtr(detailDataBuffer.ToInt64() + 4));
            // The index follows the enumeration index, and the caller's array caps the count, 128
            // in LocateHID.
            devicePathName[memberIndex] = s;

            // Free the buffer.
            Marshal.FreeHGlobal(detailDataBuffer);
            deviceFound = true;
          }
          memberIndex = memberIndex + 1;
        }
        while (!lastDevice);

        // Free the resource that the Class information.
        DeviceManagementApiDeclarations.SetupDiDestroyDeviceInfoList(myHandle);
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return deviceFound;
      // ---------------------------------------------------------------------
    }
    public static bool RegisterForDeviceNotifications(string devicePathName, IntPtr formHandle, Guid classGuid, ref IntPtr deviceNotificationHandle)
    {
      // ---------------------------------------------------------------------
      // PURPOSE:  Asks to the OS to notify to the device
      //           about Power Management events like a plug and play device is connect or disconneted.
      //
      // ACTIONS:  Fills out a data structure with information to identify the device.
      //           Asks the OS to associate this handle with this device.
      //
      // IMPORTANT: This function should only be called once per device on a handle.
      // ---------------------------------------------------------------------
      DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE devicePathInterface = new DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE();
      try
      {
        // The data structures passed to the function must be initialized with the
        // correct data to let WDM know what handle we require notifications for and
        // what type of device we're asking for notifications about.

        //setup the device broadcast interface and class guid
        int dbi_size = Marshal.SizeOf(devicePathInterface);
        devicePathInterface.dbcc_size = dbi_size;
        devicePathInterface.dbcc_devicetype = DeviceManagementApiDeclarations.DBT_DEVTYP_DEVICEINTERFACE;
        devicePathInterface.dbcc_reserved = 0;
        devicePathInterface.dbcc_classguid = classGuid;

        IntPtr devicePathInterfaceBuffer = Marshal.AllocHGlobal(dbi_size);
        Marshal.StructureToPtr(devicePathInterface, devicePathInterfaceBuffer, true);

        // Registers the device for notification

        deviceNotificationHandle = DeviceManagementApiDeclarations.RegisterDeviceNotification(
          formHandle, devicePathInterfaceBuffer,0);

        // Marshal the data from unmanaged memory block to a 
        // DEV_BROADCAST_DEVICEINTERFACE managed object.
        Marshal.PtrToStructure(devicePathInterfaceBuffer, devicePathInterface);

        // Free the memory allocated previously by AllocHGlobal.
        Marshal.FreeHGlobal(devicePathInterfaceBuffer);

        // A zero handle means registration failed. An exception is reported by HandleException and
        // still yields true.
        if (deviceNotificationHandle.ToInt32() == System.IntPtr.Zero.ToInt32())
        {
          return false;
        }
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return true;
      // ---------------------------------------------------------------------
    }
    /// <summary>
    /// Takes the handle that RegisterForDeviceNotifications stored in hidNotificationHandle.
    /// </summary>
    public static void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle)
    {
      // ---------------------------------------------------------------------
      // PURPOSE:   Unregister our request for the OS to notify us about device
      //            power management events
      // ACTIONS:  Asks the OS to unregister the notification handle
      //
      // ---------------------------------------------------------------------
      try
      {
        DeviceManagementApiDeclarations.UnregisterDeviceNotification(deviceNotificationHandle);
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
    }
    /// <summary>
    /// The message box is modal and blocks whichever thread raised the exception, including the
    /// read callback thread, until it is dismissed.
    /// </summary>
    public static void HandleException(string moduleName, Exception e)
    {
      // ---------------------------------------------------------------
      // PURPOSE:  Provide error handling for when unhandled exceptions
      //           are encountered in our code
      //
      // ---------------------------------------------------------------

      string errorMessage = "Exception: " + e.Message + Environment.NewLine + "Module: " + moduleName + Environment.NewLine + "Method: " + e.TargetSite.Name;
      const string caption = "Unexpected Exception";

      // msg box is modal, so code execution stops while this is up
      MessageBox.Show(errorMessage, caption, MessageBoxButtons.OK);
    }
    internal bool FlushQueue(int hidHandle)
    {
      // ---------------------------------------------------------------
      bool success = false;
      try
      {
        success = HidApiDeclarations.HidD_FlushQueue(hidHandle);
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return success;
    }
    /// <summary>
    /// Fills the Capabilities field and returns a copy of it. Report byte lengths include the
    /// report ID byte, which SwapReports accounts for.
    /// </summary>
    internal HidApiDeclarations.HIDP_CAPS GetDeviceCapabilities(int hidHandle)
    {
      // ---------------------------------------------------------------
      byte[] preparsedData = new byte[30];
      IntPtr ppData;
      ppData = new IntPtr();
      byte[] valueCaps = new byte[1024];

      try
      {
        HidApiDeclarations.HidD_GetPreparsedData(hidHandle, ref ppData);

        string base64solution = Convert.ToBase64String(preparsedData);
        int success = HidApiDeclarations.HidP_GetCaps(ppData, ref Capabilities);

        // Value caps and the freeing of the preparsed data both depend on HidP_GetCaps returning
        // nonzero.
        if ((success != 0))
        {
          // Get details for buttons and values. Each HIDP_VALUE_CAPS takes 72 bytes, and the
          // array must hold every one the device reports.
          valueCaps = new byte[Math.Max(valueCaps.Length, Capabilities.NumberInputValueCaps * 72)];
          HidApiDeclarations.HidP_GetValueCaps((int)HidApiDeclarations.HIDP_REPORT_TYPE.HidP_Input, ref valueCaps[0], ref Capabilities.NumberInputValueCaps, ppData);
          // All the capabilities that we care about are retrieved.

          // Free resources.
          HidApiDeclarations.HidD_FreePreparsedData(ppData);

        }
      }

      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return Capabilities;
      // ---------------------------------------------------------------
    }

    internal string GetHIDUsage(HidApiDeclarations.HIDP_CAPS MyCapabilities)
    {
      // ----------------------------------------------------------------------
      string MyHIDUsageStr = "";

      try
      {
        // The usage page is put in the high byte, e.g. UsagePage 0x01 and Usage 0x06 give 0x0106.
        // Any value matching neither constant gives "".
        int MyDeviceUsageValue = MyCapabilities.UsagePage * 256 + MyCapabilities.Usage;
        if ((MyDeviceUsageValue == HidApiDeclarations.HID_USAGE_GENERIC_MOUSE))
        {
          MyHIDUsageStr = "mouse";
        }
        if ((MyDeviceUsageValue == HidApiDeclarations.HID_USAGE_GENERIC_KEYBOARD))
        {
          MyHIDUsageStr = "keyboard";
        }
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return MyHIDUsageStr;
    }
    internal bool GetNumberOfInputBuffers(int hidDeviceObject, ref int numberOfInputBuffers)
    {
      bool success = false;
      try
      {
        // Versions below 4.10.2183 take the fixed value of two buffers instead of querying the
        // driver.
        if (!IsWindows98Gold())
          success = HidApiDeclarations.HidD_GetNumInputBuffers(hidDeviceObject, ref numberOfInputBuffers);
        else
        {
          numberOfInputBuffers = 2; // 98 gold has two buffers
          success = true;
        }
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return success;
    }
    internal bool SetNumberOfInputBuffers(int hidDeviceObject, int numberBuffers)
    {
      bool success = false;
      try
      {
        if (!IsWindows98Gold())
          success = HidApiDeclarations.HidD_SetNumInputBuffers(hidDeviceObject, numberBuffers);
        else
        {
          // Setting the buffer count is never attempted on those versions.
          success = false;
        }
      }

      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return success;
    }
    internal bool IsWindowsXpOrLater()
    {
      bool success = false;
      try
      {
        OperatingSystem OSInfo = System.Environment.OSVersion;
        Version WindowsXpPlatform = new Version(5, 1);
        // 5.1 is the Windows XP version number.
        if (OSInfo.Version >= WindowsXpPlatform)
        {
          success = true;
        }
        else
        {
          success = false;
        }
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }
      return success;
    }
    internal bool IsWindows98Gold()
    {
      bool success = false;
      try
      {
        OperatingSystem OSInfo = System.Environment.OSVersion;
        Version Windows98Platform = new Version(4, 10, 2183);
        if (OSInfo.Version < Windows98Platform)
        {
          success = true;
        }
        else
        {
          success = false;
        }
      }
      catch (Exception e)
      {
        HandleException("HidItem:" + System.Reflection.MethodBase.GetCurrentMethod(), e);
      }

      return success;
    }
  }
}
