/*
 * Enumerations for the Google contacts replicator: GData rel kinds whose StringValue attribute
 * carries the rel URI, the five parts of a postal address, a success or failure result, and the
 * state of the connection to Google.
 */
namespace EGoogleContactsReplicator
{
    /// <summary>
    /// The GData rel values that phone numbers and postal addresses are matched by.
    /// </summary>
    internal enum EGoogleRelSchema
    {
        [StringValue("http://schemas.google.com/g/2005#work")]
        eRelSchemaWork,
        [StringValue("http://schemas.google.com/g/2005#home")]
        eRelSchemaHome,
        [StringValue("http://schemas.google.com/g/2005#other")]
        eRelSchemaOther,
        [StringValue("http://schemas.google.com/g/2005#mobile")]
        eRelSchemaMobile,
        [StringValue("http://schemas.google.com/g/2005#pager")]
        eRelSchemaPager,
        [StringValue("http://schemas.google.com/g/2005#work_fax")]
        eRelSchemaWorkFax,
        [StringValue("http://schemas.google.com/g/2005#home_fax")]
        eRelSchemaHomeFax
    }

    internal enum EGoogleAddressPart
    {
        eAddressPartStreet,
        eAddressPartCity,
        eAddressPartRegion,
        eAddressPartPostcode,
        eAddressPartCountry
    }

    internal enum EGoogleReplicatorResult
    {
        /// <summary>
        /// eSuccess is 0 and eFailed 1, the default numbering.
        /// </summary>
        eSuccess,
        eFailed
    }

    internal enum EGoogleConnectorState
    {
        /// <summary>
        /// Unknown is 0, so a field of this type that was never set reads as Unknown.
        /// </summary>
        Unknown,
        Available,
        UserDeclined
    }
}
