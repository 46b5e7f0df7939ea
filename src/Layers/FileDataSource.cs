/*
 * Describes a file used as a data source through the IDataSource contract. It carries the file
 * name in SourceName, a start and end position, a flag to keep the file open, and a callback that
 * takes two long values.
 */
using System;

namespace ZWave.Layers
{
    public class FileDataSource : IDataSource
    {
        #region IDataSource Members

        public string SourceName { get; set; }

        #endregion

        #region Properties

        public bool IsKeepOpened { get; set; }

        public Action<long, long> ProgressCallback { get; set; }

        public long FromPosition { get; set; }

        public long ToPosition { get; set; }

        #endregion
    }
}
