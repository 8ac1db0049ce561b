/*
 * Holds a job's user mapping list with its source and destination credentials as read-only
 * properties, set once by the constructor.
 */
using CommonAPI;
using System.Collections.Generic;

namespace Backend
{
    internal class MigrationServices
    {
        public List<UserMapping> UserMappingData { get; }
        public Credential SourceCredential { get; }
        public Credential DestinationCredential { get; }
        /// <summary>
        /// Stores the given references as they are; no null checks or copies are made.
        /// </summary>
        public MigrationServices(List<UserMapping> userMappingData, Credential sourceCredential, Credential destinationCredential)
        {
            UserMappingData = userMappingData;
            SourceCredential = sourceCredential;
            DestinationCredential = destinationCredential;
        }
    }
}
