// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), for local runs and tests;
// not the real library. Enumerations: only the values the callers use or the wire protocol
// (served by stubs/M365/Ews.cs) can carry.

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>Server version asked for; kept, never sent.</summary>
    public enum ExchangeVersion
    {
        Exchange2013_SP1
    }

    /// <summary>Kind of id in an ImpersonatedUserId; the protocol carries an SMTP address only.</summary>
    public enum ConnectingIdType
    {
        SmtpAddress
    }

    /// <summary>The two folder roots the protocol knows.</summary>
    public enum WellKnownFolderName
    {
        Calendar,
        Tasks
    }

    /// <summary>Base of a PropertySet; not sent (GetItem answers every stored field).</summary>
    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties
    }

    /// <summary>Format of a MessageBody; sent as its name.</summary>
    public enum BodyType
    {
        HTML,
        Text
    }

    /// <summary>FindFolder lists direct children only.</summary>
    public enum FolderTraversal
    {
        Shallow
    }

    /// <summary>Items are only stored; no invitation is ever mailed.</summary>
    public enum SendInvitationsMode
    {
        SendToNone
    }

    public enum Importance
    {
        Low,
        Normal,
        High
    }

    public enum Sensitivity
    {
        Normal,
        Personal,
        Private,
        Confidential
    }

    public enum TaskStatus
    {
        NotStarted,
        InProgress,
        Completed,
        WaitingOnOthers,
        Deferred
    }
}
