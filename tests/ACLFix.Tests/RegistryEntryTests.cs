/*
 * Checks the values Add_RegistryEntry leaves under a key in HKEY_LOCAL_MACHINE: FixResult is 0, 1
 * or 2 for FIX_APPLIED, NO_ACL_ISSUE and ACL_NOT_APPLIED. Version and DisplayName are written for
 * FIX_APPLIED but not for ACL_NOT_APPLIED.
 */
using Microsoft.Win32;
using Xunit;

namespace ACLFix.Tests
{
    public class RegistryEntryTests
    {
        const string OSRI_KEY = @"SOFTWARE\TORRITIX\ManageableUpdatePackage\OSRI";

        /// <summary>
        /// Writes the code through a VerifyFixACL on "/" and requires a return of 0. It then
        /// reopens the key so the caller can read the new values, and the caller disposes that key.
        /// </summary>
        static RegistryKey Record(VerifyFixACL.ErrorCodes code)
        {
            Assert.Equal(0, new VerifyFixACL("/").Add_RegistryEntry(code));
            return Registry.LocalMachine.OpenSubKey(OSRI_KEY);
        }

        [Fact]
        public void Add_RegistryEntry_RecordsTheOutcome()
        {
            using (RegistryKey key = Record(VerifyFixACL.ErrorCodes.FIX_APPLIED))
            {
                Assert.Equal("1.0.0.0", key.GetValue("Version"));
                Assert.Equal("Torritix Security Advisory Update - DSA-2020-059", key.GetValue("DisplayName"));
                Assert.Equal(0, key.GetValue("FixResult"));
            }
            using (RegistryKey key = Record(VerifyFixACL.ErrorCodes.NO_ACL_ISSUE))
            {
                Assert.Equal(1, key.GetValue("FixResult"));
            }

            // Without this delete, the Version left by FIX_APPLIED would still be there, and the
            // null check below could not show that ACL_NOT_APPLIED skips it.
            Registry.LocalMachine.DeleteSubKeyTree(OSRI_KEY);
            using (RegistryKey key = Record(VerifyFixACL.ErrorCodes.ACL_NOT_APPLIED))
            {
                Assert.Equal(2, key.GetValue("FixResult"));
                Assert.Null(key.GetValue("Version"));
            }
        }
    }
}
