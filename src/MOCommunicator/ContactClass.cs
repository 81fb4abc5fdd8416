/*
 * Describes the JSON shape of a contact record so that System.Text.Json can read it into a Contact
 * and write it back out. Contact maps each JSON key to a property through JsonPropertyName. Its
 * phones, email addresses, websites and postal addresses are held as instances of the four small
 * classes below it. Every member is nullable, so a key missing from the JSON leaves its property
 * null instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MOCommunicator
{
    public class Contact
    {
        /// <summary>
        /// The attribute is required here because the key contains '@' and '.', which no C#
        /// identifier can hold; the value is kept as an opaque string.
        /// </summary>
        [JsonPropertyName("@odata.etag")]
        public string? ODataEtag { get; set; }
        [JsonPropertyName("id")]
        public string? Id { get; set; }
        /// <summary>
        /// Properties typed DateTime? must hold ISO 8601 text such as 2020-01-31T08:00:00Z. JSON
        /// null gives null, and any other text format makes deserialization throw a JsonException.
        /// </summary>
        [JsonPropertyName("createdDateTime")]
        public DateTime? createdDateTime { get; set; }
        [JsonPropertyName("gender")]
        public string? gender { get; set; }
        [JsonPropertyName("lastModifiedDateTime")]
        public DateTime? lastModifiedDateTime { get; set; }
        [JsonPropertyName("changeKey")]
        public string? changeKey { get; set; }
        /// <summary>
        /// A list is null when its key is absent or null, and an empty list when the JSON has [],
        /// so code reading it should handle both.
        /// </summary>
        [JsonPropertyName("categories")]
        public List<string>? categories { get; set; }
        [JsonPropertyName("parentFolderId")]
        public string? parentFolderId { get; set; }
        [JsonPropertyName("birthday")]
        public DateTime? birthday { get; set; }
        [JsonPropertyName("fileAs")]
        public string? fileAs { get; set; }
        [JsonPropertyName("displayName")]
        public string? displayName { get; set; }
        [JsonPropertyName("givenName")]
        public string? givenName { get; set; }
        [JsonPropertyName("initials")]
        public string? initials { get; set; }
        [JsonPropertyName("middleName")]
        public string? middleName { get; set; }
        [JsonPropertyName("postalAddresses")]
        public List<physicalAddress>? postalAddresses { get; set; }
        [JsonPropertyName("nickName")]
        public string? nickName { get; set; }
        [JsonPropertyName("title")]
        public string? title { get; set; }
        [JsonPropertyName("jobTitle")]
        public string? jobTitle { get; set; }
        [JsonPropertyName("yomiGivenName")]
        public string? yomiGivenName { get; set; }
        [JsonPropertyName("yomiSurname")]
        public string? yomiSurname { get; set; }
        [JsonPropertyName("yomiCompanyName")]
        public string? yomiCompanyName { get; set; }
        [JsonPropertyName("generation")]
        public string? generation { get; set; }
        [JsonPropertyName("imAddresses")]
        public List<string>? imAddresses { get; set; }
        [JsonPropertyName("companyName")]
        public string? companyName { get; set; }
        [JsonPropertyName("department")]
        public string? department { get; set; }
        [JsonPropertyName("officeLocation")]
        public string? officeLocation { get; set; }
        [JsonPropertyName("profession")]
        public string? profession { get; set; }
        [JsonPropertyName("assistantName")]
        public string? assistantName { get; set; }
        [JsonPropertyName("manager")]
        public string? manager { get; set; }
        [JsonPropertyName("surname")]
        public string? surname { get; set; }
        [JsonPropertyName("mobilePhone")]
        public string? mobilePhone { get; set; }
        [JsonPropertyName("businessPhones")]
        public List<string>? businessPhones { get; set; }
        [JsonPropertyName("spouseName")]
        public string? spouseName { get; set; }
        [JsonPropertyName("personalNotes")]
        public string? personalNotes { get; set; }
        [JsonPropertyName("children")]
        public List<string>? children { get; set; }
        /// <summary>
        /// The three email slots are single objects, not a list, so each can be null independently
        /// of the others.
        /// </summary>
        [JsonPropertyName("primaryEmailAddress")]
        public EmailAddress? primaryEmailAddress { get; set; }
        [JsonPropertyName("tertiaryEmailAddress")]
        public EmailAddress? tertiaryEmailAddress { get; set; }
        [JsonPropertyName("secondaryEmailAddress")]
        public EmailAddress? secondaryEmailAddress { get; set; }
        [JsonPropertyName("phones")]
        public List<Phone>? phones { get; set; }
        [JsonPropertyName("websites")]
        public List<website>? websites { get; set; }
        /// <summary>
        /// Unlike birthday, this date is a plain string, so any text is accepted as it stands
        /// without date parsing.
        /// </summary>
        [JsonPropertyName("weddingAnniversary")]
        public string? weddingAnniversary { get; set; }
    }

    /// <summary>
    /// This class and the three below have no JsonPropertyName, so each property matches a JSON key
    /// by its own spelling here. That matching is case-sensitive unless the serializer options set
    /// PropertyNameCaseInsensitive.
    /// </summary>
    public class website
    {
        public string? type { get; set; }
        public string? address { get; set; }
        public string? displayName { get; set; }
    }

    public class Phone
    {
        /// <summary>
        /// With default options, only keys spelled Type and Number, capitalised as here, fill these
        /// two properties.
        /// </summary>
        public string? Type { get; set; }
        public string? Number { get; set; }
    }

    public class EmailAddress
    {
        public string? name { get; set; }
        public string? address { get; set; }
    }

    public class physicalAddress
    {
        public string? type { get; set; }
        public string? street { get; set; }
        public string? city { get; set; }
        public string? state { get; set; }
        public string? countryOrRegion { get; set; }
        public string? postalCode { get; set; }
    }
}
