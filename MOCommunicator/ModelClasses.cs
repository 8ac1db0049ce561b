/*
 * Plain data classes that mirror the JSON of Microsoft Graph mail resources (messages, folders,
 * attachments, flags, extended properties), plus small result wrappers that report success
 * together with a payload or an error message and exception. Response classes hold a value list
 * for one page of results, and each item type nests the smaller types below it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace MOCommunicator
{
    public class GraphMessageResponse
    {
        /// <summary>
        /// Lower-case names match Graph's camelCase keys directly, so no mapping attribute is
        /// needed.
        /// </summary>
        public List<GraphMessage> value { set; get; }
    }
    public class MimeOperationResult
    {
        public bool IsSuccess { get; set; }
        public byte[] MimeBytes { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
    }

    public class GraphFileAttachment
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }

        /// <summary>
        /// Graph carries attachment content as a base64 string, so it stays a string here.
        /// </summary>
        public string ContentBytes { get; set; }
    }
    public class MailMessageInfo
    {
        public string MessageId { set; get; }

        public DateTime CreatedDateTime { set; get; }
    }

    public class MessageOperationResult
    {
        public bool IsSuccess { set; get; }
        public List<MailMessageInfo> Data { set; get; }

        public string ErrorMessage { set; get; }

        public Exception Exception { get; set; }
    }

    public class GraphMailFolderResponse
    {
        public List<GraphMailFolder> value { set; get; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { set; get; }
    }
    public class GraphMailFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public long totalItemCount { get; set; }
        public long unreadItemCount { get; set; }
        public long childFolderCount { get; set; }
        public long sizeInBytes { get; set; }
    }
    public class GraphMessage
    {
        public string id { get; set; }
        public Recipient sender { get; set; }
        public DateTime? sentDateTime { get; set; }
        public DateTime? receivedDateTime { get; set; }
        public string subject { get; set; }
        public Recipient from { get; set; }
        public ItemBody body { get; set; }
        public List<Recipient> toRecipients { get; set; }
        public List<Recipient> ccRecipients { get; set; }
        public List<Recipient> bccRecipients { get; set; }
        /// <summary>
        /// These three are fields rather than properties: Newtonsoft.Json includes public fields by
        /// default, while System.Text.Json skips them unless told otherwise.
        /// </summary>
        public bool isLast;
        public long TotalDuplicateFalg=0;
        [JsonProperty("flag")]
        public Flag flag { set; get; }
        public List<Attachment> attachments { set; get; }
        public List<SingleValueExtendedProperty> singleValueExtendedProperties { set; get; }
        public string ErrorForThisMessage = "";
    }

    public class Flag
    {
        [JsonProperty("completedDateTime")]
        public DateTimeTimeZone completedDateTime { get; set; }

        [JsonProperty("dueDateTime")]
        public DateTimeTimeZone dueDateTime { get; set; }

        [JsonProperty("flagStatus")]
        public string flagStatus { get; set; }

        [JsonProperty("startDateTime")]
        public DateTimeTimeZone startDateTime { get; set; }


    }

    public class DateTimeTimeZone
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        [JsonProperty("dateTime")]
        public string dateTime { get; set; }

        [JsonProperty("timeZone")]
        public string timeZone { get; set; }
    }


    public class Recipient
    {
        public EmailAddress emailAddress { get; set; }
    }
    public class MailAddress
    {
        public string name { get; set; }
        public string address { get; set; }
    }


    public class ItemBody
    {
        public string contentType { get; set; }
        public string content { get; set; }
    }

    public class Attachment
    {
        [JsonPropertyName("@odata.type")]
        public string ODataType { set; get; } = "#microsoft.graph.fileAttachment";
        public string contentBytes { get; set; }
        public string name { get; set; }
    }
    public class SingleValueExtendedProperty
    {
        /// <summary>
        /// Graph names an extended property by an id string that encodes its property set and tag.
        /// </summary>
        public string id { get; set; }
        public string value { get; set; }
    }

    public class UploadResult
    {
        public bool IsUploaded { get; set; }
        public string FileId { get; set; }
    }

}
