// The host's part for 002 ESwissCom: create ESwissCom, Init, then run the searches given on the
// command line in order:
//   contact last=.. first=.. street=.. zip=.. location=.. phone=..   SearchContact
//   number <phone>                                                    SearchNumber
//   sleep <seconds>                                                   wait (e.g. for the token to expire)
using EICOMContactLib;
using System;
using System.Threading;

namespace ContactSourceHost
{
    internal static class SwissComHost
    {
        /// <summary>
        /// Returns 0 when every search returned a result list, 1 when Init fails or any search
        /// returned null, and 2 for too few arguments or an unknown step.
        /// </summary>
        public static int Run(string[] args)
        {
            if (args.Length < 3) { Program.Main(new string[0]); return 2; }
            ISwissCom source = new ESwissCom.ESwissCom();
            // Enum.Parse ignores case here, so like and Like both select Like. A name that is not
            // in the enum throws ArgumentException.
            if (!source.Init(args[0], args[1], (etvSearchType)Enum.Parse(typeof(etvSearchType), args[2], true)))
            {
                PrintError(source, "Init");
                return 1;
            }
            Console.WriteLine("Init: ok");
            int failed = 0;
            // Steps start after user, password and search type. A step consumes its own operands
            // by advancing i, so the loop continues at the next step word.
            for (int i = 3; i < args.Length; i++)
            {
                // The value is in seconds: sleep 70 waits 70 000 ms. A missing number throws
                // IndexOutOfRangeException.
                if (args[i] == "sleep") { Thread.Sleep(int.Parse(args[++i]) * 1000); continue; }
                // Fresh options for each step keep criteria from an earlier search out of the next
                // one.
                IDatabaseFindOptions options = new ESwissCom.EFindOptions();
                object result;
                if (args[i] == "number")
                {
                    options.PhoneNo = args[++i];
                    Console.WriteLine("SearchNumber {0}", options.PhoneNo);
                    result = source.SearchNumber(options);
                }
                else if (args[i] == "contact")
                {
                    // This takes arguments while the next one contains an equals sign. Each is
                    // split at its first one, so street=a=b sets the street to a=b.
                    for (; i + 1 < args.Length && args[i + 1].Contains("="); i++)
                        SetOption(options, args[i + 1].Substring(0, args[i + 1].IndexOf('=')), args[i + 1].Substring(args[i + 1].IndexOf('=') + 1));
                    Console.WriteLine("SearchContact last={0} first={1} street={2} zip={3} location={4} phone={5}",
                        options.LastName, options.FirstName, options.StreetAddress, options.AreaCode, options.Location, options.PhoneNo);
                    result = source.SearchContact(options);
                }
                else { Console.Error.WriteLine("unknown step: " + args[i]); return 2; }
                // A null result counts as a failure, but the remaining steps still run.
                if (result == null) { PrintError(source, "Search"); failed++; continue; }
                var contacts = (IECOMContacts)result;
                Console.WriteLine("{0} contact(s)", contacts.Count);
                int n = 0;
                foreach (IECOMContact contact in contacts)
                {
                    Console.WriteLine("contact {0}:", ++n);
                    Program.PrintContact(contact);
                }
            }
            source.Exit();
            Console.WriteLine("Exit: ok");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Maps a command-line key onto the find options; zip fills AreaCode. An unknown key throws
        /// ArgumentException, which nothing here catches, so the run ends with it.
        /// </summary>
        private static void SetOption(IDatabaseFindOptions options, string key, string value)
        {
            switch (key)
            {
                case "last": options.LastName = value; break;
                case "first": options.FirstName = value; break;
                case "street": options.StreetAddress = value; break;
                case "zip": options.AreaCode = value; break;
                case "location": options.Location = value; break;
                case "phone": options.PhoneNo = value; break;
                default: throw new ArgumentException("unknown field: " + key);
            }
        }

        /// <summary>
        /// Prints the text from GetLastError and the second out value of GetLastErrorDetailed as
        /// the detail line.
        /// </summary>
        private static void PrintError(ISwissCom source, string what)
        {
            string error, detail;
            source.GetLastErrorDetailed(out error, out detail);
            Console.WriteLine("{0} failed: {1}", what, source.GetLastError());
            Console.WriteLine("  detail: {0}", detail);
        }
    }
}
