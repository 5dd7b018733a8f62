// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.Common.Visuals.Fitness
{
    public interface IDataImporter
    {
        Image Image { get; }
        bool Import(string configuration, IJobMonitor monitor, IImportResults importResults);
        bool Import(Stream stream, IJobMonitor monitor, IImportResults importResults);
    }

    /// <summary>
    /// An importer of one kind of file; the host picks it by FileExtension.
    /// Import(configuration, ...) is called with the file name as configuration.
    /// </summary>
    public interface IFileImporter : IDataImporter
    {
        Guid Id { get; }
        string Name { get; }
        string FileExtension { get; }
    }

    /// <summary>
    /// Where an importer puts what it reads.
    /// </summary>
    public interface IImportResults
    {
        IActivity AddActivity(DateTime startTime);
    }

    public interface IExtendDataImporters
    {
        IList<IFileImporter> FileImporters { get; }
    }
}
