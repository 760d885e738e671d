/*
 * Checks the target folder's access rules and, when the issue pattern is found, runs the repair
 * and records the outcome in the registry. The process exits with 0, or with 5 when the repair
 * fails. A result other than ACL_ISSUE_FOUND, including PATH_NOT_SET or a fetch exception, takes
 * the "not present" branch, so fixerror keeps NO_ACL_ISSUE and that value is recorded.
 */
using System;

namespace ACLFix
{

    class Program
    {
        const int SUCCESS = 0;
        const int ERROR = 1;
        const int ERROR_INSTALL_PLATFORM_UNSUPPORTED = 3;
        const int SYSTEM_ERROR = 5;

        static int Main(string[] args)
        {
            VerifyFixACL.ErrorCodes fixerror = VerifyFixACL.ErrorCodes.NO_ACL_ISSUE;
            VerifyFixACL aclFix = new VerifyFixACL();
            if (VerifyFixACL.ErrorCodes.ACL_ISSUE_FOUND == aclFix.IsACLIssue())
            {
                Console.WriteLine("ACL issue is present, Applying the fix...");
                fixerror = aclFix.RestoreACL();
                if (VerifyFixACL.ErrorCodes.FIX_APPLIED == fixerror)
                {
                    Console.WriteLine("Fix is applied");
                    aclFix.Add_RegistryEntry(fixerror);
                }
                else
                {
                    Console.WriteLine("Exception occured while fix is applied:"+ aclFix.DetailedErrorMessage);
                    aclFix.Add_RegistryEntry(fixerror);
                    return SYSTEM_ERROR;
                }
            }
            else
            {
                Console.WriteLine("ACL issue is not present");
            }
            aclFix.Add_RegistryEntry(fixerror);
            return SUCCESS;

        }
    }
}
