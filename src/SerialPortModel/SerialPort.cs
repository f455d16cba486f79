using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace MelreRen.SerialPortModel
{
	/// <summary>
	/// Serial line to one instrument. The pages open it around each exchange, and the calls nest:
	/// only the Close that matches the outermost Open really closes the port. Reads never block
	/// beyond the time asked for, and no method throws on a failed transfer.
	/// </summary>
	public class SerialPort
	{
		#region Private fields

		/// <summary>
		/// The open port, or null while closed. It is made at each outermost Open, so PortName may
		/// change at any time and is used from the next Open on.
		/// </summary>
		private System.IO.Ports.SerialPort port = null;
		/// <summary>
		/// Number of Open calls not yet matched by a Close.
		/// </summary>
		private int openCount = 0;

		private string portName = "COM1";
		private string autoDetectUsb = "Y";

		// Line settings, the same for infra-red and USB links
		private const int BAUD_RATE =		9600;
		private const int DATA_BITS =		8;
		private const int WRITE_TIMEOUT =	1000;

		// Where Windows records the port of each USB CDC device, under HKEY_LOCAL_MACHINE
		private const string USB_ENUM_KEY =			@"SYSTEM\CurrentControlSet\Enum\USB";
		private const string DEVICE_PARAMETERS =	"Device Parameters";
		private const string PORT_NAME_VALUE =		"PortName";

		#endregion

		#region Public fields

		/// <summary>
		/// True for an infra-red link (Apex and CEL-35X). It is held for the pages; the line
		/// settings are the same either way.
		/// </summary>
		public bool infraRed = false;

		#endregion

		#region Public properties

		/// <summary>
		/// Name of the port, such as COM1 or /dev/ttyACM0.
		/// </summary>
		public string PortName
		{
			get { return portName; }
			set { portName = value; }
		}

		/// <summary>
		/// "Y" or "N", held and saved with the page's communication settings.
		/// </summary>
		public string AutoDetectUsb
		{
			get { return autoDetectUsb; }
			set { autoDetectUsb = value; }
		}

		public bool IsOpen
		{
			get { return (port != null) && port.IsOpen; }
		}

		/// <summary>
		/// Bytes written but not yet sent; 0 when closed.
		/// </summary>
		public int BytesUsedTQ
		{
			get
			{
				try
				{
					return IsOpen ? port.BytesToWrite : 0;
				}
				catch (Exception)
				{
					return 0;
				}
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Opens the port at 9600 baud, 8 data bits, no parity, one stop bit. Returns true when it
		/// is open, including when it was open already; false when it can't be opened.
		/// </summary>
		public bool Open()
		{
			if (openCount > 0)
			{
				openCount++;
				return true;
			}

			try
			{
				port = new System.IO.Ports.SerialPort(portName, BAUD_RATE, Parity.None, DATA_BITS, StopBits.One);
				port.WriteTimeout = WRITE_TIMEOUT;
				port.Open();
			}
			catch (Exception)
			{
				port = null;
				return false;
			}

			openCount = 1;
			return true;
		}

		/// <summary>
		/// Matches one Open; the port closes when the outermost Open is matched. Does nothing when
		/// closed.
		/// </summary>
		public void Close()
		{
			if (openCount == 0)
			{
				return;
			}

			openCount--;
			if (openCount == 0)
			{
				try
				{
					port.Close();
				}
				catch (Exception)
				{
					// The device has gone; there is nothing left to close
				}
				port = null;
			}
		}

		/// <summary>
		/// Sends the text as ASCII.
		/// </summary>
		public void WriteString(string text)
		{
			WriteBinary(Encoding.ASCII.GetBytes(text));
		}

		/// <summary>
		/// Returns the text that has arrived, as ASCII, without waiting; empty when nothing has.
		/// </summary>
		public string ReadString()
		{
			byte[] data = ReadBinary();

			return (data == null) ? string.Empty : Encoding.ASCII.GetString(data);
		}

		public void WriteBinary(byte[] data)
		{
			WriteBinary(data, data.Length);
		}

		/// <summary>
		/// Sends the first size bytes. A closed port or a failed write sends nothing.
		/// </summary>
		public void WriteBinary(byte[] data, int size)
		{
			if (!IsOpen)
			{
				return;
			}

			try
			{
				port.Write(data, 0, size);
			}
			catch (Exception)
			{
				// Nothing was sent; the reply that never comes tells the caller
			}
		}

		/// <summary>
		/// Returns the bytes that have arrived, without waiting; null when there are none.
		/// </summary>
		public byte[] ReadBinary()
		{
			if (!IsOpen)
			{
				return null;
			}

			try
			{
				int count = port.BytesToRead;
				if (count <= 0)
				{
					return null;
				}

				byte[] data = new byte[count];
				count = port.Read(data, 0, count);
				Array.Resize(ref data, count);

				return (count > 0) ? data : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Waits up to timeoutMs for size bytes and returns exactly those. Returns null when they
		/// have not all arrived in time (the part that did is dropped) or the port is closed.
		/// </summary>
		public byte[] ReadBinary(int size, int timeoutMs)
		{
			if (!IsOpen)
			{
				return null;
			}

			byte[] data = new byte[size];
			int received = 0;
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);

			try
			{
				while (received < size)
				{
					int count = Math.Min(port.BytesToRead, size - received);
					if (count > 0)
					{
						received += port.Read(data, received, count);
					}
					else if (DateTime.Now >= end)
					{
						return null;
					}
					else
					{
						Thread.Sleep(1);
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			return data;
		}

		/// <summary>
		/// Reads the CTS, DSR and RLSD (carrier detect) lines, which the pages look at after a
		/// failed transfer. All are false when the port is closed or the lines can't be read.
		/// </summary>
		public void GetErrorStatus(out bool cts, out bool dsr, out bool rlsd)
		{
			cts = false;
			dsr = false;
			rlsd = false;

			if (!IsOpen)
			{
				return;
			}

			try
			{
				cts = port.CtsHolding;
				dsr = port.DsrHolding;
				rlsd = port.CDHolding;
			}
			catch (Exception)
			{
				// Left false
			}
		}

		/// <summary>
		/// Finds the ports of the USB CDC devices with this vendor and product ID (4 hex digits
		/// each) from where Windows records them:
		/// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\VID_vvvv&amp;PID_pppp\instance\Device Parameters\PortName.
		/// Only ports present now are returned, in the order of the instance names.
		/// </summary>
		public static List<string> GetCDCPortNames(string vid, string pid)
		{
			List<string> names = new List<string>();
			string[] present = System.IO.Ports.SerialPort.GetPortNames();

			using (RegistryKey device = Registry.LocalMachine.OpenSubKey(USB_ENUM_KEY + @"\VID_" + vid + "&PID_" + pid))
			{
				if (device == null)
				{
					return names;
				}

				string[] instances = device.GetSubKeyNames();
				Array.Sort(instances, StringComparer.OrdinalIgnoreCase);

				foreach (string instance in instances)
				{
					using (RegistryKey parameters = device.OpenSubKey(instance + @"\" + DEVICE_PARAMETERS))
					{
						string name = (parameters == null) ? null : parameters.GetValue(PORT_NAME_VALUE) as string;

						if ((name != null) && (Array.IndexOf(present, name) >= 0) && !names.Contains(name))
						{
							names.Add(name);
						}
					}
				}
			}

			return names;
		}

		#endregion
	}
}
