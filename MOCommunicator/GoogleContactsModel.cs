/*
 * Defines the shapes that OData-style contact JSON is deserialized into: a folder list, a page of
 * contacts, and a contact with nested address, email, phone and website objects. The list
 * responses carry a value array and an @odata.nextLink URL for the next page. The types mix
 * attributes from two serializers. JsonPropertyName is read only by System.Text.Json and
 * JsonProperty only by Newtonsoft.Json, so which properties map to special names depends on the
 * serializer used. Properties without an attribute match JSON by their own names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace MOCommunicator
{
    /// <summary>
    /// The counts are ints, so absent JSON fields leave them at 0.
    /// </summary>
    public class GraphContactFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public int totalItemCount { get; set; }
        public int childFolderCount { get; set; }
    }
    public class GraphContactFolderResponse
    {
        public List<GraphContactFolder> value { get; set; }
        /// <summary>
        /// Filled only under Newtonsoft.Json. It holds the full URL of the next page and stays null
        /// on the last page, where OData omits the link.
        /// </summary>
        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }
    /// <summary>
    /// System.Text.Json fills ODataContext and Value through their attributes, but not NextLink,
    /// which only a Newtonsoft attribute names. Newtonsoft.Json fills NextLink and matches Value to
    /// value case-insensitively, but leaves ODataContext unset.
    /// </summary>
    public class GraphContactsResponse
    {
        [JsonPropertyName("@odata.context")]
        public string ODataContext { get; set; }

        [JsonPropertyName("value")]
        public List<Contact> Value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    /// <summary>
    /// The nullable DateTime properties stay null when the JSON omits them or holds null, where a
    /// non-nullable DateTime would not accept null.
    /// </summary>
    public class Contact
    {
        [JsonPropertyName("@odata.etag")]
        public string ODataEtag { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonPropertyName("createdDateTime")]
        public DateTime? createdDateTime { get; set; }
        [JsonPropertyName("gender")]
        public string gender { get; set; }
        [JsonPropertyName("lastModifiedDateTime")]
        public DateTime? lastModifiedDateTime { get; set; }
        [JsonPropertyName("changeKey")]
        public string changeKey { get; set; }
        [JsonPropertyName("categories")]
        public List<string> categories { get; set; } // null
        [JsonPropertyName("parentFolderId")]
        public string parentFolderId { get; set; }
        [JsonPropertyName("birthday")]
        public DateTime? birthday { get; set; } // 1754-01-01T00:00:00Z
        [JsonPropertyName("fileAs")]
        public string fileAs { get; set; }
        [JsonPropertyName("displayName")]
        public string displayName { get; set; }
        [JsonPropertyName("givenName")]
        public string givenName { get; set; }
        [JsonPropertyName("initials")]
        public string initials { get; set; } // null
        [JsonPropertyName("middleName")]
        public string middleName { get; set; } // null
        [JsonPropertyName("postalAddresses")]
        public List<physicalAddress> postalAddresses { get; set; } // null or list of addresses
        [JsonPropertyName("nickName")]
        public string nickName { get; set; } // null
        [JsonPropertyName("title")]
        public string title { get; set; }
        [JsonPropertyName("jobTitle")]
        public string jobTitle { get; set; }
        [JsonPropertyName("yomiGivenName")]
        public string yomiGivenName { get; set; } // null
        [JsonPropertyName("yomiSurname")]
        public string yomiSurname { get; set; }
        [JsonPropertyName("yomiCompanyName")]
        public string yomiCompanyName { get; set; } // null
        [JsonPropertyName("generation")]
        public string generation { get; set; } // null
        [JsonPropertyName("imAddresses")]
        public List<string> imAddresses { get; set; }

        [JsonPropertyName("companyName")]
        public string companyName { get; set; } // null
        [JsonPropertyName("department")]
        public string department { get; set; } // null
        [JsonPropertyName("officeLocation")]
        public string officeLocation { get; set; } // null
        [JsonPropertyName("profession")]
        public string profession { get; set; } // null
        [JsonPropertyName("assistantName")]
        public string assistantName { get; set; } // null
        [JsonPropertyName("manager")]
        public string manager { get; set; } // null
        [JsonPropertyName("surname")]
        public string surname { get; set; }
        [JsonPropertyName("mobilePhone")]
        public string mobilePhone { get; set; }
        [JsonPropertyName("businessPhones")]
        public List<string> businessPhones { get; set; } // null or list
        [JsonPropertyName("spouseName")]
        public string spouseName { get; set; } // null
        [JsonPropertyName("personalNotes")]
        public string personalNotes { get; set; } // null
        [JsonPropertyName("children")]
        public List<string> children { get; set; } // null or list

        /// <summary>
        /// Three fixed email slots instead of a list, each an object with a name and an address.
        /// </summary>
        [JsonPropertyName("primaryEmailAddress")]
        public EmailAddress primaryEmailAddress { get; set; }

        [JsonPropertyName("tertiaryEmailAddress")]
        public EmailAddress tertiaryEmailAddress { get; set; }

        [JsonPropertyName("secondaryEmailAddress")]
        public EmailAddress secondaryEmailAddress { get; set; }
        [JsonPropertyName("phones")]
        public List<Phone> phones { get; set; } // null or list

        [JsonPropertyName("websites")]
        public List<website> websites { get; set; } // null or list
        /// <summary>
        /// Kept as a string rather than a DateTime, so any text in the JSON is accepted without
        /// date parsing.
        /// </summary>
        [JsonPropertyName("weddingAnniversary")]
        public string weddingAnniversary { get; set; } // null
    }

    //  physicalAddressess 
    public class physicalAddress
    {
        /// <summary>
        /// The lower-case names match the JSON keys exactly, so this type maps without attributes
        /// under either serializer.
        /// </summary>
        public string city { get; set; }
        public string countryOrRegion { get; set; }
        public string postalCode { get; set; }
        public string postOfficeBox { get; set; }
        public string state { get; set; }
        public string street { get; set; }
        public string type { get; set; } // "home" / "work"
    }

    //  EmailAddress object used inside Contact
    public class EmailAddress
    {
        /// <summary>
        /// These attributes serve System.Text.Json. Newtonsoft.Json still fills Name and Address
        /// from name and address by case-insensitive matching.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("address")]
        public string Address { get; set; }
    }
    // Contact Website

    public class website
    {
        public string type { get; set; } // "profile"
        public string address { get; set; }
        public string displayName { get; set; }
    }

    //  Phone 
    public class Phone
    {
        /// <summary>
        /// These capitalised names have no attributes. System.Text.Json with default options
        /// matches only keys spelled exactly Type and Number, while Newtonsoft.Json also accepts
        /// type and number.
        /// </summary>
        public string Type { get; set; } // "mobile", "home", "work"
        public string Number { get; set; }
    }
    //  Address object used in AUG (refactored)
    public class ContactAddress
    {
        /// <summary>
        /// Holds the same address fields as physicalAddress, apart from postOfficeBox and type.
        /// </summary>
        public string street { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postalCode { get; set; }
        public string countryOrRegion { get; set; }
    }
}
