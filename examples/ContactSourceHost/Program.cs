// Example host: does the contact server's part for the contact source plug-ins (the server
// itself is not in this repository). The first argument names the plug-in; each has its own file.
using EICOMContactLib;
using System;
using System.Linq;

namespace ContactSourceHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "swisscom": return SwissComHost.Run(args.Skip(1).ToArray());
                case "google": return GoogleSource.Run(args.Skip(1).ToArray());
                default:
                    Console.Error.WriteLine("usage: ContactSourceHost swisscom <user> <pass> <Default|Like|Automatic> [contact key=value...] [number <phone>] [sleep <seconds>]...");
                    Console.Error.WriteLine("       ContactSourceHost google <client_secret.json> [user-defined field key...]");
                    return 2;
            }
        }

        /// <summary>Prints every field of the contact that is set.</summary>
        public static void PrintContact(IECOMContact contact)
        {
            foreach (var p in typeof(IECOMContact).GetProperties())
            {
                string value = (string)p.GetValue(contact);
                if (!string.IsNullOrEmpty(value)) Console.WriteLine("  {0}: {1}", p.Name, value);
            }
        }
    }
}
