/*
 * Copies each given oem file from its old number to its new number, along with its .pnf and
 * catalog companions when the gatherer saw them. It then deletes companion files under the old
 * number that the file now owning that number does not have.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
	public class OemFileMover : IOemFileMover
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

		private readonly IFileService _fileService;

		public OemFileMover(IFileService fileService)
		{
			_fileService = fileService;
		}

		public void MoveOemFiles(string srcRootPath, string targetRootPath, IEnumerable<OemFileInfo> infFiles, IReadOnlyDictionary<int, OemFileInfo> collection)
		{
			var srcInfDir = Path.Combine(srcRootPath, OemFileGatherer.OemInfPath);
			var targetInfDir = Path.Combine(targetRootPath, OemFileGatherer.OemInfPath);

			foreach (var infFile in infFiles)
			{
				// Only copies are made; the inf under the old number is not deleted. Catalog paths
				// below are built by concatenation, so both roots must end with a separator.
				var source = $@"{srcInfDir}oem{infFile.Number}.inf";
				var target = $@"{targetInfDir}oem{infFile.NewNumber}.inf";

				// This is the entry currently registered under the old number, and its companion
				// flags decide which old-number files are deleted below.
				var originalFile = collection[infFile.Number];
				
				Log.InfoFormat("Copying {0} to {1}", source, target);
				_fileService.FileCopy(source, target);

				if (infFile.PnfFileExists)
				{
					source = $@"{srcInfDir}oem{infFile.Number}.pnf";
					target = $@"{targetInfDir}oem{infFile.NewNumber}.pnf";
					Log.InfoFormat("Copying {0} to {1}", source, target);
					_fileService.FileCopy(source, target);
				}

				if (infFile.CatFileExists)
				{
					source = $@"{srcRootPath}{OemFileGatherer.OemCatPath}oem{infFile.Number}.cat";
					target = $@"{targetRootPath}{OemFileGatherer.OemCatPath}oem{infFile.NewNumber}.cat";
					Log.InfoFormat("Copying {0} to {1}", source, target);
					_fileService.FileCopy(source, target);
				}

				// The current owner of the old number has no .pnf of its own, so the one under
				// that number is removed rather than left beside the owner's inf.
				if (!originalFile.PnfFileExists)
				{
					source = $@"{srcInfDir}oem{infFile.Number}.pnf";
					Log.InfoFormat("Deleting {0}", source);
					_fileService.DeleteFile(source);
				}

				if (!originalFile.CatFileExists)
				{
					source = $@"{srcRootPath}{OemFileGatherer.OemCatPath}oem{infFile.Number}.cat";
					Log.InfoFormat("Deleting {0}", source);
					_fileService.DeleteFile(source);
				}
			}
		}
	}
}
