/*
 * Runs the AttachMe client once: it checks the API, prints the user's quota, then uploads every
 * file after the third argument as one attachment and prints its URL and expiry.
 */
using System;
using System.Linq;
using taldario.AttachMe;

namespace Example
{
    public class Program
    {
        // dotnet run --project example -- <endpoint> <key> <secret> <file>...
        public static void Main(String[] args)
        {
            // The arguments are reordered because the constructor takes the key and secret before
            // the endpoint.
            var attachMe = new AttachMe(args[1], args[2], args[0]);
            Console.WriteLine("TestApi: " + attachMe.TestApi());
            var quota = attachMe.GetUserQuotas();
            Console.WriteLine("Quota: " + quota.UploadSize + " bytes, attachments expire after " + quota.ExpireDays + " days");
            var attachment = attachMe.UploadAttachment(args.Skip(3).ToArray());
            Console.WriteLine("Attachment: " + attachment.Url + " (expires " + attachment.Expires + ")");
        }
    }
}
