// Stand-in for the Windows certificate picker (X509Certificate2UI in System.Security.dll), whose
// dialog Mono does not have: it offers the certificates on the console and reads the choice from
// standard input.
using System;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection
    }

    public static class X509Certificate2UI
    {
        /// <summary>
        /// Lists the certificates numbered from 1; an empty or unknown answer selects none.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
            {
                X509Certificate2 c = certificates[i];
                Console.WriteLine("{0}. {1} | {2} | {3:yyyy-MM-dd}", i + 1, c.Subject, c.Issuer, c.NotAfter);
            }

            X509Certificate2Collection selected = new X509Certificate2Collection();
            int choice;
            if (int.TryParse(Console.ReadLine(), out choice) && choice >= 1 && choice <= certificates.Count)
            {
                selected.Add(certificates[choice - 1]);
            }
            return selected;
        }
    }
}
