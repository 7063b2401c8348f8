/*
 * Holds one oem*.inf file seen by the gatherer: its number, content hash, source package and
 * companion-file flags. It also carries a state that the gatherer and resolver change as conflicts
 * are decided.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
	[ExcludeFromCodeCoverage]
	public class OemFileInfo
	{
		public enum OemFileInfoState
		{
			DoNothing,
			CopyToBoot,
			ReservedOemNumber,
			NeedToDecide
		}

		public OemFileInfoState State { get; set; }
		public int Number { get; set; }
		public byte[] Hash { get; set; }
		public int PackageId { get; set; }
		/// <summary>
		/// NewNumber stays -1 until ResolveUnclaimedDrivers assigns a free number; OemFileMover
		/// uses it as the copy target.
		/// </summary>
		public int NewNumber { get; set; }
		public bool PnfFileExists { get; set; }
		public bool CatFileExists { get; set; }

		public OemFileInfo(OemFileInfoState state, int oemNumber, byte[] crc, int packageId, int newNumber = -1, bool pnfFileExists = false, bool catFileExists = false)
		{
			State = state;
			Number = oemNumber;
			Hash = crc;
			PackageId = packageId;
			NewNumber = newNumber;
			PnfFileExists = pnfFileExists;
			CatFileExists = catFileExists;
		}
	}
}
