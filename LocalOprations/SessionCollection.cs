/*
 * Root object for the sessions XML file: a Sessions element holding one Session element per
 * SessionInfo.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CommonAPI;


namespace LocalOprations
{
    [Serializable]
    [XmlRoot("Sessions")]
    public class SessionCollection
    {
        [XmlElement("Session")]
        public List<SessionInfo> Sessions { get; set; } = new List<SessionInfo>();
    }
}
