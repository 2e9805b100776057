// The host's part for 001 EGoogleContactsReplicator: check the client-secret file, encrypt it and check the
// encrypted copy, list the attributes, open the source with the client id, read contact 0 by index, walk all contacts
// (printing their fields, the user-defined fields named on the command line and the photo size), close.
using EGoogleContactsReplicator;
using EICOMContactLib;
using System;
using System.IO;

namespace ContactSourceHost
{
    /// <summary>
    /// Runs the Google contact source end to end on the console. It returns 0 after the walk, 1
    /// when the configuration cannot be read or the source does not open, and 2 with the usage text
    /// when no file is given.
    /// </summary>
    internal static class GoogleSource
    {
        public static int Run(string[] args)
        {
            // The plug-in name has already been removed from args, so args[0] is the client-secret
            // file and any later entries are user-defined field keys.
            if (args.Length < 1) { Program.Main(new string[0]); return 2; }
            // One server object is used through two views: the configuration calls and the contact
            // calls.
            var source = new EGoogleContactsServer();
            IEGoogleContactsConfig config = source;
            IContactSrv contacts = source;
            // A full path is needed because the encrypted copy's name is built from the directory
            // part. For secret.json in C:\x, the copy is looked for as C:\x\enc_secret.json.
            string path = Path.GetFullPath(args[0]);

            Console.WriteLine("SetConfigurationData: {0}", (E_RESULT_CODES)config.SetConfigurationData(path));
            var result = (E_RESULT_CODES)config.ReadConfigurationData(path, out string clientId, out string clientSecret);
            Console.WriteLine("ReadConfigurationData: {0} client id '{1}' secret '{2}'", result, clientId, clientSecret);
            // The client id read here is what OpenSourceDatabase receives, so a failed read ends
            // the run.
            if (result != E_RESULT_CODES.eOK) return 1;

            Console.WriteLine("EncodeConfigurationData: {0}", (E_RESULT_CODES)config.EncodeConfigurationData(path));
            string encPath = Path.Combine(Path.GetDirectoryName(path), "enc_" + Path.GetFileName(path));
            // The copy is read back only if it exists. The result code of EncodeConfigurationData
            // does not decide this.
            if (File.Exists(encPath))
            {
                result = (E_RESULT_CODES)config.ReadConfigurationData(encPath, out string encId, out string encSecret);
                Console.WriteLine("ReadConfigurationData({0}): {1} client id '{2}' secret '{3}'", Path.GetFileName(encPath), result, encId, encSecret);
            }

            config.GetConfigurationData(out string attributes);
            Console.WriteLine("GetConfigurationData: {0}", attributes);

            // The second argument carries empty user-name and password elements. Only the client
            // id identifies the account.
            result = contacts.OpenSourceDatabase(clientId, "<GoogleContactsRoot><SourceUserName/><SourceUserPass/></GoogleContactsRoot>");
            Console.WriteLine("OpenSourceDatabase: {0}", result);
            if (result != E_RESULT_CODES.eOK)
            {
                // The error text is read before closing, while the failed open's state is still
                // there.
                contacts.GetLastError(out string error);
                Console.WriteLine("GetLastError: {0}", error);
                contacts.CloseSourceDatabase();
                return 1;
            }

            // Index 0 is read on its own, apart from the walk. On failure first can be null, hence
            // the null-conditional.
            result = contacts.GetContactAt(0, out IECOMContact first);
            Console.WriteLine("GetContactAt(0): {0} {1}", result, first?.DisplayName);
            int n = 0;
            // The walk ends at the first result other than eOK, and that code is printed
            // afterwards as the reason it stopped.
            for (result = contacts.GetContactFirst(out IECOMContact contact); result == E_RESULT_CODES.eOK; result = contacts.GetContactNext(out contact))
            {
                Console.WriteLine("contact {0}:", ++n);
                Program.PrintContact(contact);
                for (int i = 1; i < args.Length; i++)
                    Console.WriteLine("  GetFieldValue({0}): {1}", args[i], contact.GetFieldValue(args[i]));
                // A value that is not a byte array becomes null through as and is printed as none.
                var photo = contact.GetBinaryFieldValue("jpegPhoto") as byte[];
                Console.WriteLine("  jpegPhoto: {0}", photo == null ? "none" : photo.Length + " bytes");
            }
            Console.WriteLine("end of walk: {0} after {1} contacts", result, n);

            Console.WriteLine("CloseSourceDatabase: {0}", contacts.CloseSourceDatabase());
            return 0;
        }
    }
}
