using System;
using System.Text;

namespace MelreRen.ConversionModel
{
	/// <summary>
	/// Summary description for Conversion.
	/// </summary>
	public class Conversion
	{
		public static byte[] StringToByteArray(string str)
		{
			System.Text.ASCIIEncoding encoding=new System.Text.ASCIIEncoding();
			return encoding.GetBytes(str);
		}

		public static string ByteArrayToString(byte[] bytes)
		{
			System.Text.ASCIIEncoding encoding=new System.Text.ASCIIEncoding();
			// Trailing zero bytes from fixed-width fields are dropped, and non-ASCII bytes decode
			// as '?'.
			return encoding.GetString(bytes).TrimEnd('\0');
		}

		public static double RoundToOne(double d)
		{
			// Sign

			double s = (d < 0) ? -1 : 1;
			
			// Remove a sign

			d = Math.Abs(d);
			
			// Halves round away from zero: 2.5 gives 3 and -2.5 gives -3.
			d = d + 0.5;

			d = (long)d;
			
			d = d * s;

			return d;
		}

		public static double RoundToPointFive(double d)
		{
			// Sign

			double s = (d < 0) ? -1 : 1;
			
			// Remove a sign

			d = Math.Abs(d);
			
			// Get the whole number
			double n = (long)d;

			// Get the decimals
			// We can subtract from a double because d and n are of the same type! 
			double decs = d - n;

			// Only an exact .5 is kept: 2.3 gives 2, 2.5 stays 2.5 and 2.7 gives 3.
			if (decs < 0.5)
			{
				decs = 0;
			}
			if (decs > 0.5)
			{
				n = n + 1;
				decs = 0;
			}

			d = (n + decs) * s;

			return d;
		}

		public static double RoundToPointOne(double d)
		{
			// Sign

			double s = (d < 0) ? -1 : 1;
			
			// Remove a sign

			d = Math.Abs(d);
			
			// For example, 1.26 becomes 13.1, truncates to 13 and gives 1.3.
			d = d * 10 + 0.5;

			d = (long)d/10.0;

			d = d * s;

			return d;
		}

		public static double RoundToPointZeroOne(double d)
		{
			// Sign

			double s = (d < 0) ? -1 : 1;
			
			// Remove a sign

			d = Math.Abs(d);
			
			d = d * 100 + 0.5;

			d = (long)d/100.0;

			d = d * s;

			return d;
		}

		// Convert a string of digits to BCD
		public static byte[] Str2BCD(string s)
		{
			return Str2BCD(s,true,false);
		}
		public static byte[] Str2BCD(string s, bool padLeft)
		{
			return Str2BCD(s, padLeft, false);
		}
		public static byte[] Str2BCD(string s, bool padLeft, bool padWithF)
		{
			int slen = s.Length;
			byte[] buf = new byte[(slen + 1)/2];
			
			if( padWithF && (slen%2==1) )
			{
				if( padLeft )
					buf[0] = 0xf0;
				else
					buf[buf.Length -1] = 0x0f;
			}


			int i;
			// An odd-length string gets a pad nibble. "123" gives 0x01 0x23, or 0xF1 0x23 with
			// padWithF. With padLeft false it gives 0x12 0x30, or 0x12 0x3F with padWithF.
			int offset = (slen%2==1 && padLeft) ? 1 : 0;
		
			for( i = offset; i < slen + offset; i++)
				buf[i/2] |= (byte)( (s[i - offset] - '0') * ((i%2==1)? 1 : 16));
			return buf;
		}

		// Convert a BCD encoded string to text
		public static string BCD2Str(byte[] buf, int offset, int len)
		{
			return BCD2Str(buf, offset, len, true);
		}
		public static string BCD2Str(byte[] buf, int offset, int len, bool padLeft)
		{
			System.Text.StringBuilder sb = new StringBuilder(len);
		
			// len counts digits, not bytes, and the pad nibble is skipped the same way Str2BCD
			// adds it.
			int padOffset = (len%2==1 && padLeft) ? 1 : 0;
			for( int i = padOffset; i < len + padOffset; i++)
			{
				int shiftAmount = (i%2==1) ? 0 : 4;
				int c = (buf[offset + i/2] >> shiftAmount) & 0x0F;
				// Nibble 13 reads as '=', and other values above 9 read as 'A' to 'F'.
				if( c == 13)
					sb.Append('=');
				else if(c >=0 && c <=9)
					sb.Append(c);
				else
					sb.Append((char)('A' + c-10));
			}

			// Trailing F pad nibbles are removed.
			return sb.ToString().TrimEnd('F');
		}

	}
}
