/*
 * Plain data shapes shared by the migration code: a job's settings and credentials, user and group
 * mappings, and status records for jobs, users, files and sessions. Nothing here has behavior
 * beyond default values, so the types serve as containers passed between layers and written to
 * files. XmlSerializer picks up both public fields and public properties, and the Xml attributes
 * on some members fix how those members appear in the written document.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>
    /// PathHelper.GetO365CredFactoryPath uses the member's name, "Source" or "Destination", as a
    /// folder name, so renaming a member moves where credentials are stored.
    /// </summary>
    public enum EnumDomainRole
    {
        Source, Destination
    }
    public enum StatusEnum
    {
        /// <summary>
        /// Members take the int values 0 to 9 in this order, so inserting or reordering members
        /// changes the number behind each name.
        /// </summary>
        Ready, Waiting, Paused, Pausing, Stopping, Running, Completed, Failed, Stopped, Unknown
    }
    public enum TypeEnum
    {
        /// <summary>
        /// PathHelper turns these names into folder names for database and migration-detail paths,
        /// so renaming a member points to a different directory tree.
        /// </summary>
        Drive, Mailbox, Contacts, Calendar, Tasks, User, EnumeratedItem
    }
    public class Job
    {
        /// <summary>
        /// XmlSerializer writes this as an attribute of the Job element rather than as a child
        /// element.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string Id { get; set; }
        public string SessionId { get; set; }
        [System.Xml.Serialization.XmlAttribute]
        public string Name { get; set; }
        public Credential SourceCredential { get; set; }
        public Credential DestinationCredential { get; set; }
        /// <summary>
        /// A new Job runs immediately unless this is set to Scheduled.
        /// </summary>
        public ScheduleType EnumScheduleType = ScheduleType.Immediate;
        public string ScheduleStatus = "";
        public bool isDriveSelected=false;
        public bool isMailBoxSelected=false;
        public bool isContactsSelected=false;
        public bool isEmailSelected=false;
        public bool isCalendarSelected=false;
        public bool isTasksSelected=false;
        public string DesDomainName;
        public bool isDrivePermissions = false;

        public bool isMailFolExe = false;
        public bool isMailFolInc = false;
        public bool isDateFilter = false;
        public bool isModifiedFileSelectedD = false;
        /// <summary>
        /// Read together with isMailFolExe and isMailFolInc; it starts empty rather than null, so
        /// names can be added without a null check.
        /// </summary>
        public List<string> ListExeIncMailFolder = new List<string>();
        /// <summary>
        /// Dates are held as strings, and both start empty.
        /// </summary>
        public string StartDateForM = "";
        public string EndDateForM = "";
        /// <summary>
        /// These lists have no initializer, so they are null on a new Job until they are assigned
        /// or deserialized.
        /// </summary>
        public List<UserMapping> UserMappingList { get; set; }
        public List<UserMapping> GroupMappingList { get; set; }
        public List<User> DestinationGroupList { get; set; }
        public List<User> ListDestinationUsers { get; set; }
        public string Remark { get; set; }

    }
    public class Credential
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Domain { get; set; }
        public string Id { get; set; }
        public bool isAddedLocally { get; set; } = false;
    }
    public enum ScheduleType
    {
        Scheduled, Immediate
    }
    public class JobCredentialWrapper
    {
        public Credential Source { get; set; }
        public Credential Destination { get; set; }
    }
    public class User
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public bool isDrive { get; set; }
        public bool isMail { get; set; }
    }
    public enum MatchingStatusEnum
    {
        Matching, Matched, Unmatched
    }

    public class UserMapping
    {
        /// <summary>
        /// A new mapping starts unselected, Unmatched and Ready, with an empty Type and Remark.
        /// </summary>
        public bool isSelected = false;
        public MatchingStatusEnum MatchStatus = MatchingStatusEnum.Unmatched;
        public User SourceUser { get; set; }
        public User DestinationUser { get; set; }
        public StatusEnum status = StatusEnum.Ready;
        public string Type = "";
        public string Remark = "";
    }

    public class EntireUsersMappingModel
    {
        public List<UserMapping> UserMappings { get; set; } = new List<UserMapping>();
    }
    /// <summary>
    /// The root element is named UserMappings and each entry is written as a Mapping element,
    /// instead of the default class and property names.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("UserMappings")]
    public class MappingCollection
    {
        [System.Xml.Serialization.XmlElement("Mapping")]
        public List<UserMapping> Mappings { get; set; } = new List<UserMapping>();
    }

    // DTO for execution status
    public class ExecutionStatus
    {
        public string JobId { get; set; }
        public StatusEnum Status { get; set; }

        public DateTime LastUpdated { get; set; }
    }
    // DTO for user progress status
    public class UserProgressStatus
    {
        public string JobId { get; set; }
        public string UserId { get; set; }
        public string Type { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string Status { get; set; }
        public int TotalItems { get; set; }
        public int ProcessedItems { get; set; }
        public int FailedItems { get; set; }
        public DateTime LastUpdated { get; set; }
    }
    public class FileProgressStatus
    {
        public string JobId { get; set; }
        public string UserId { get; set; }
        public string FileId { get; set; }
        public string FileName { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Sizes and counts here are strings, unlike the int counters in UserProgressStatus, so
        /// callers must format and parse them.
        /// </summary>
        public string FileSize { get; set; }
        public string UploadedBytes { get; set; }
        public string Failed { get; set; }
        public string Skipped { get; set; }
        public DateTime LastUpdated { get; set; }
        public string Type { get; set; }
        public string Remark { get; set; }
    }
    [System.Serializable]
    public class SessionInfo
    {
        public string SessionId { get; set; }       // GUID
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }      // null → unfinished
        public string Status { get; set; }          // Completed, Failed, Stopped, Running
        public string Remark { get; set; }
    }

    public class PermissionModel
    {
        public string Id { get; set; }
        public List<string> Roles { get; set; }
        public string UserId { get; set; }
        public bool IsInherited { get; set; }
    }
    
    public class MigrationStats
    {
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Counts are long, so totals beyond the int range do not overflow.
        /// </summary>
        public long Migrated { get; set; }
        public long Failed { get; set; }
        public long Skipped { get; set; }
        public long Total { get; set; }
    }
}
