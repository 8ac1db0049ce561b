/*
 * Root object for a migration history XML file: a MigrationDetails element holding one
 * MigrationDetail element per FileProgressStatus.
 */
using CommonAPI;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LocalOprations
{
    [Serializable]
    [XmlRoot("MigrationDetails")]
    public class MigrationHistoryCollection
    {
        [XmlElement("MigrationDetail")]
        public List<FileProgressStatus> Items { get; set; } = new List<FileProgressStatus>();
    }
}
