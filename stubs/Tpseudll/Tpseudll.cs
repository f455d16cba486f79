// Stand-in for the maker's authorisation-code library. Its code generator is not available, so
// every generator refuses every code: no 6-digit authorisation code can equal what it returns.
namespace MelreRen.SecurityModel.Tpseudll
{
	/// <summary>
	/// Shared by the generators of every instrument family.
	/// </summary>
	public class CodeGenerator
	{
		/// <summary>
		/// Above 999999, so no 6-digit code matches.
		/// </summary>
		public const uint NO_CODE = uint.MaxValue;

		/// <summary>
		/// Code that upgrades the instrument with this serial number from currentLevel to newLevel.
		/// </summary>
		public static uint GeneratePassword(uint serialNumber, int newLevel, int currentLevel)
		{
			return NO_CODE;
		}
	}

	public class ApexPump : CodeGenerator { }
	public class VapexPump : CodeGenerator { }
	public class Vortex3Pump : CodeGenerator { }
	public class Cel24x : CodeGenerator { }
	public class Cel35x : CodeGenerator { }
	public class Cel62x : CodeGenerator { }
	public class Cel63x : CodeGenerator { }
}
