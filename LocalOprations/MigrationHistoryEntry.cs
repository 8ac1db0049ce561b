/*
 * Plain serializable record of one migration run: type, source and destination paths, status text,
 * item counts that start at zero, and start and completion times.
 */
using System;

namespace LocalOprations
{
    [Serializable]
    public class MigrationHistoryEntry
    {
        public string Type { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string Status { get; set; }
        public int TotalItems { get; set; } = 0;
        public int ProcessedItems { get; set; } = 0;
        public int FailedItems { get; set; } = 0;
        public DateTime StartedOn { get; set; }
        public DateTime CompletedOn { get; set; }
    }
}
