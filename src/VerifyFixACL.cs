/*
 * Checks whether a folder, by default the root of the system drive, carries two specific inherited
 * Allow rules for the Authenticated Users group, and if so replaces its security descriptor by
 * running an external helper executable with a fixed SDDL string. Each instance holds the target
 * path and the last error text; IsACLIssue and StartProcess write DetailedErrorMessage, so a
 * caller reads it right after the failing call. Add_RegistryEntry then stores the outcome as
 * integer codes under a key in HKEY_LOCAL_MACHINE. Program calls IsACLIssue first and calls
 * RestoreACL only when it reports ACL_ISSUE_FOUND.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Security.Principal;

namespace ACLFix
{
    public class VerifyFixACL
    {
        /// <summary>
        /// The surrounding double quotes are part of the value, so the whole descriptor reaches the
        /// helper as one command-line argument.
        /// </summary>
        const string MS_SDDL = "\"O:S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" +
                    "D:PAI(A;OICI;FA;;;BA)(A;OICI;FA;;;SY)(A;OICI;0x1200a9;;;BU)(A;OICIIO;SDGXGWGR;;;AU)" +
                    "(A;;LC;;;AU)S:P(ML;OINPIO;NW;;;HI)\"";
        const string SPACE = " ";

        const string FILE_PARAM = "FILE";
        const string MS_OBJECT_SECURITY_BINARY = "SetObjectSecurity.exe";
        const string TRUSTED_INSTALLER = " \"NT SERVICE\\TrustedInstaller\"";
        const string AUTHENTICATED_USERS = "NT AUTHORITY\\Authenticated Users";

        /// <summary>
        /// Matched against FileSystemRights.ToString(), which yields a plain number when the value
        /// has no named flag combination, so this is compared as text.
        /// </summary>
        const string MODIFY_SYNCH_FS_RULE = "-536805376";

        const string OSRIPATCH_REG_KEY = @"SOFTWARE\TORRITIX\ManageableUpdatePackage\OSRI";
        const string VERSION = "Version";
        const string VERSION_VALUE = "1.0.0.0";
        const string DISPLAYNAME_KEY = "DisplayName";
        const string DISPLAYNAME_VALUE = "Torritix Security Advisory Update - DSA-2020-059";
        const string FIX_RESULT = "FixResult";

        /// <summary>
        /// FixResult registry codes; they do not follow ErrorCodes numbering, e.g. FIX_APPLIED (1)
        /// is stored as 0.
        /// </summary>
        const int FIX_VALUE_ISSUE_NOT_PRESENT = 1;
        const int FIX_VALUE_FIX_APPLIED_SUCCESSFULLY = 0;
        const int FIX_VALUE_ISSUEPRESENT_FIXNOTAPPLIED = 2;


        /// <summary>
        /// Negative values are failures; only FIX_APPLIED and NO_ACL_ISSUE count as a good outcome
        /// when writing the registry.
        /// </summary>
        public enum ErrorCodes
        {
            FIX_APPLIED = 1,
            NO_ACL_ISSUE = 0,
            ACL_ISSUE_FOUND = -1,
            EXCEPTION_WHILE_FETCHING = -2,
            PATH_NOT_SET =-3,
            EXCEPTION_WHILE_APPLYING_FIX = -4,
            ACL_NOT_APPLIED = -5
        }

        public string DetailedErrorMessage { get; set; }
        /// <summary>
        /// Folder whose ACL is checked and rewritten; empty makes IsACLIssue return PATH_NOT_SET.
        /// </summary>
        string m_path = string.Empty;
        public VerifyFixACL()
        {
            
            // Root of the system directory, e.g. C:\Windows\System32 gives C:\.
            m_path = Path.GetPathRoot(Environment.SystemDirectory);
            DetailedErrorMessage = "No Error";
        }

        public VerifyFixACL(string path)
        {
            // An empty argument leaves m_path empty; a null argument is stored, and DirectoryInfo
            // then throws, giving EXCEPTION_WHILE_FETCHING.
            if (path != string.Empty)
                m_path = path;
            DetailedErrorMessage = "No Error";
        }

        ~VerifyFixACL()
        {

        }

        public ErrorCodes IsACLIssue()
        {
            ErrorCodes result = ErrorCodes.NO_ACL_ISSUE;
            // The well-known SID for Authenticated Users is translated to its local account name,
            // because the rules below are fetched as NTAccount names and compared as strings.
            string authenticatedUserGroup = new SecurityIdentifier("S-1-5-11").Translate(typeof(NTAccount)).ToString();
            int countExpectedRules = 0;
            try
            {
                if (m_path != string.Empty)
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(m_path);
                    // Both explicit and inherited rules are returned, but only inherited ones are
                    // counted below.
                    foreach (var rule in directoryInfo.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount)))
                    {
                        var fileRule = rule as FileSystemAccessRule;
                        if (fileRule.IsInherited && fileRule.IdentityReference.Value == authenticatedUserGroup)
                        {
                            // First expected shape: an Allow rule that applies to the folder only,
                            // with exactly this set of read, write, execute and delete rights.
                            if(fileRule.PropagationFlags == PropagationFlags.None &&
                                fileRule.InheritanceFlags == InheritanceFlags.None &&
                                fileRule.AccessControlType == AccessControlType.Allow &&
                                fileRule.FileSystemRights == (FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.AppendData |
                                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile |
                                FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions |
                                FileSystemRights.Synchronize))
                            {
                                countExpectedRules += 1;
                            }

                            // Second expected shape: an inherit-only Allow rule for child files
                            // and folders.
                            if (fileRule.PropagationFlags == PropagationFlags.InheritOnly &&
                                fileRule.InheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) &&
                                fileRule.AccessControlType == AccessControlType.Allow)
                            {
                                if (fileRule.FileSystemRights.ToString() == MODIFY_SYNCH_FS_RULE)
                                {
                                    countExpectedRules += 1;
                                }
                            }
                        }
                        
                    }
                }
                else
                {
                    result = ErrorCodes.PATH_NOT_SET;
                    DetailedErrorMessage = "Path is not correctly or set path does not exist";
                }
            }
            catch (Exception ex)
            {
                result = ErrorCodes.EXCEPTION_WHILE_FETCHING;
                DetailedErrorMessage = ex.Message;
            }
            // Checked after the try/catch, so two matches override any other result. Exactly two
            // matches are needed, from either shape: two rules of the first shape also give 2,
            // while three matches give NO_ACL_ISSUE.
            if (countExpectedRules == 2)
            {
                result = ErrorCodes.ACL_ISSUE_FOUND;
            }
            return result;
        }

        private int StartProcess(string param, string executable)
        {
            // Stays -1 when the process cannot be started, which RestoreACL treats as failure.
            int processExitCode = -1;
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.Arguments = param;
                    process.StartInfo.FileName = executable;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardError = true;
                    // Runs on a reader thread; each non-null stderr line overwrites the message,
                    // so the last line written remains.
                    process.ErrorDataReceived += (sender, args) => { if (args.Data != null) DetailedErrorMessage = args.Data; };
                    process.Start();
                    // Asynchronous reading is only allowed after Start, and WaitForExit must
                    // finish before ExitCode can be read.
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    process.CancelErrorRead();
                    
                    processExitCode = process.ExitCode;
                    
                    
                }
            }
            catch (Exception ex)
            {
                DetailedErrorMessage = ex.Message;
            }
            return processExitCode;
        }

        public ErrorCodes RestoreACL()
        {
            ErrorCodes result = ErrorCodes.ACL_NOT_APPLIED ;
            // The helper is looked up in this program's own folder, not the current working
            // directory. If it is missing, nothing runs and ACL_NOT_APPLIED is returned.
            string objectSecurityBinary = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MS_OBJECT_SECURITY_BINARY);
            // Arguments are "FILE", the path and the quoted SDDL, e.g. FILE C:\ "O:...". Only exit
            // code 0 counts as success.
            if (File.Exists(objectSecurityBinary) && StartProcess(FILE_PARAM + SPACE + m_path + SPACE + MS_SDDL,objectSecurityBinary) == 0)
            {
                result = ErrorCodes.FIX_APPLIED;
            }
            return result;
        }

        public int Add_RegistryEntry(ErrorCodes e)
        {
            
            // Opens the key or creates it if absent; writing under HKEY_LOCAL_MACHINE needs
            // administrative rights, otherwise this throws to the caller.
            RegistryKey rk = Registry.LocalMachine.CreateSubKey(OSRIPATCH_REG_KEY);
            if (ErrorCodes.FIX_APPLIED == e || e == ErrorCodes.NO_ACL_ISSUE)
            {
                rk.SetValue(VERSION, VERSION_VALUE);
                rk.SetValue(DISPLAYNAME_KEY, DISPLAYNAME_VALUE);
                if (e == ErrorCodes.FIX_APPLIED)
                {
                    rk.SetValue(FIX_RESULT, FIX_VALUE_FIX_APPLIED_SUCCESSFULLY);

                }
                else if (e == ErrorCodes.NO_ACL_ISSUE)
                {
                    rk.SetValue(FIX_RESULT, FIX_VALUE_ISSUE_NOT_PRESENT);
                }
            }
            else
            {
                // Any failure code writes only FixResult = 2, leaving Version and DisplayName as
                // they were.
                rk.SetValue(FIX_RESULT, FIX_VALUE_ISSUEPRESENT_FIXNOTAPPLIED);
            }

            rk.Close();
            return 0;
        }



    }
}
