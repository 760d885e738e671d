// Stand-in for SetObjectSecurity.exe, an outside Windows tool that sets an object's security
// descriptor. It can't set a Windows descriptor here, so it only checks what ACLFix passes it
// (FILE <path> "<SDDL>") and exits 0 when that holds; otherwise it writes the reason as one line
// on standard error and exits 1.
using System;
using System.IO;

namespace SetObjectSecurity
{
    class Program
    {
        const int SUCCESS = 0;
        const int ERROR = 1;

        static int Main(string[] args)
        {
            string reason = null;
            if (args.Length != 3)
                reason = "Usage: SetObjectSecurity.exe FILE <path> <SDDL>";
            else if (args[0] != "FILE")
                reason = "Unsupported object type: " + args[0];
            else if (!Directory.Exists(args[1]) && !File.Exists(args[1]))
                reason = "Path does not exist: " + args[1];
            else if (!args[2].StartsWith("O:") || !args[2].Contains("D:"))
                reason = "Not a security descriptor with owner and DACL: " + args[2];

            if (reason == null)
                return SUCCESS;
            Console.Error.WriteLine(reason);
            return ERROR;
        }
    }
}
