/*
 * Gates additions against a file-count cap and a per-item size cap, starting from the count
 * persisted by DemoUserTrack. Callers check with CanAddItem, then call AddItem, which increments
 * the count and persists it.
 */
using System.Collections.Concurrent;

namespace LocalOprations
{

    public class DemoLimitManager
    {
        private readonly int _maxFiles;
        private readonly long _maxFileSize;
        private int _currentFileCount;

        public DemoLimitManager(int maxFiles, long maxFileSize)
        {
            _maxFiles = maxFiles;
            _maxFileSize = maxFileSize;

            _currentFileCount = DemoUserTrack.DemoFileCRetrive();
        }

        public DemoLimitResult CanAddItem(long itemSize)
        {
            // The count check comes first: at 10 of 10 files, even a small item gets
            // MaxFileLimitReached. A size equal to the cap is allowed.
            if (_currentFileCount >= _maxFiles)
                return DemoLimitResult.MaxFileLimitReached;

            if (itemSize > _maxFileSize)
                return DemoLimitResult.FileSizeExceeded;

            return DemoLimitResult.Allowed;
        }
        public void AddItem()
        {
            _currentFileCount++;
            DemoUserTrack.DemoFileCSave(_currentFileCount);
        }
    }
}
