// Stand-in for the contact server's COM type library EICOMContactLib (the host's interop assembly,
// which is not in this repository). It holds only the types and members that the plug-ins
// EGoogleContactsReplicator (001) and ESwissCom (002) implement, hand back or read.
using System.Collections;

namespace EICOMContactLib
{
    public enum E_RESULT_CODES { eOK, eFAILED, eWAITTIMEOUT, eFILENOTEXISTS }

    public enum etvSearchType { Default, Like, Automatic }

    public interface IECOMContact
    {
        string AssistantTelephoneNumber { get; set; }
        string Body { get; set; }
        string BusinessAddressCity { get; set; }
        string BusinessAddressCountry { get; set; }
        string BusinessAddressPostalCode { get; set; }
        string BusinessAddressState { get; set; }
        string BusinessAddressStreet { get; set; }
        string CallbackTelephoneNumber { get; set; }
        string CarTelephoneNumber { get; set; }
        string Company { get; set; }
        string CompanyMainTelephoneNumber { get; set; }
        string CtiServerUserName { get; set; }
        string CustomerID { get; set; }
        string DatabaseName { get; set; }
        string Department { get; set; }
        string DirectWebLink { get; set; }
        string DisplayName { get; set; }
        string EMail { get; set; }
        string EMail2 { get; set; }
        string EMail3 { get; set; }
        string EntryID { get; set; }
        string EntryIDDB { get; set; }
        string EntryIDStore { get; set; }
        string FaxBusiness { get; set; }
        string FaxHome { get; set; }
        string FirstName { get; set; }
        string ISDNTelephoneNumber { get; set; }
        string JobTitle { get; set; }
        string LastName { get; set; }
        string OfficeRoomNumber { get; set; }
        string OtherAddressCity { get; set; }
        string OtherAddressCountry { get; set; }
        string OtherAddressPostalCode { get; set; }
        string OtherAddressState { get; set; }
        string OtherAddressStreet { get; set; }
        string OtherTelephoneNumber { get; set; }
        string PagerTelephoneNumber { get; set; }
        string PhoneBusiness { get; set; }
        string PhoneBusiness2 { get; set; }
        string PhoneHome { get; set; }
        string PhoneHome2 { get; set; }
        string PhoneMobile { get; set; }
        string PrimaryTelephoneNumber { get; set; }
        string PrivateAddressCity { get; set; }
        string PrivateAddressCountry { get; set; }
        string PrivateAddressPostalCode { get; set; }
        string PrivateAddressState { get; set; }
        string PrivateAddressStreet { get; set; }
        string RadioTelephoneNumber { get; set; }
        string SIPAddress { get; set; }
        string TTYTTDTelephoneNumber { get; set; }
        string WebPageURL { get; set; }
        string GetFieldValue(string bstrKey);
        object GetBinaryFieldValue(string bstrKey);
        void SetFieldValue(string bstrKey, string bstrValue);
        void SetBinaryFieldValue(string bstrKey, object varValue);
    }

    public interface IECOMContacts : IEnumerable
    {
        int Count { get; }
        object this[int Index] { get; }
        new IEnumerator GetEnumerator();
    }

    public interface IDatabaseFindOptions
    {
        string FirstName { get; set; }
        string LastName { get; set; }
        string StreetAddress { get; set; }
        string AreaCode { get; set; }
        string Location { get; set; }
        string PhoneNo { get; set; }
        string EMail { get; set; }
        string Url { get; set; }
        int CountryCode { get; set; }
    }

    public interface ISwissCom
    {
        bool Init(string sUser, string sPass, etvSearchType etv);
        void Exit();
        object SearchContact(IDatabaseFindOptions pFindOptions);
        object SearchNumber(IDatabaseFindOptions pFindOptions);
        string GetLastError();
        int GetLastErrorDetailed(out string sError, out string sErrorTranslated);
    }

    public interface IContactSrv
    {
        E_RESULT_CODES OpenSourceDatabase(string bParam0, string bParam1);
        E_RESULT_CODES CloseSourceDatabase();
        E_RESULT_CODES GetContactFirst(out IECOMContact ppContact);
        E_RESULT_CODES GetContactNext(out IECOMContact ppContact);
        E_RESULT_CODES GetContactAt(int nIndex, out IECOMContact ppContact);
        void GetLastError(out string sError);
        void RegisterProgressCallback(object pCallBack);
    }
}
