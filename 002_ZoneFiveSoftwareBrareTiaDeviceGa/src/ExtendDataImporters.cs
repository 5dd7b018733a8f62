/*
 * Supplies the host with this plug-in's file importers. The first read of FileImporters builds a
 * static list holding one FileImporter_FIT. Every later read, from any instance, returns that same
 * list.
 */
using System.Collections.Generic;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI
{
	class ExtendDataImporters : IExtendDataImporters
	{
		private static IList<IFileImporter> fileImporters = null;

		#region IExtendDataImporters Members

		public IList<IFileImporter> FileImporters
		{
			get
			{
				if (fileImporters == null)
				{
					fileImporters = new List<IFileImporter>();
					fileImporters.Add(new FileImporter_FIT());
				}
				return fileImporters;
			}
		}

		#endregion
	}
}
