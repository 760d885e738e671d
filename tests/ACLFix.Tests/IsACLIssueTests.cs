/*
 * Checks that IsACLIssue returns PATH_NOT_SET with a fixed message for an empty path, and
 * EXCEPTION_WHILE_FETCHING for a folder that doesn't exist.
 */
using System;
using System.IO;
using Xunit;

namespace ACLFix.Tests
{
    public class IsACLIssueTests
    {
        [Fact]
        public void IsACLIssue_ReportsAnUnsetPathAndAFailedRead()
        {
            VerifyFixACL unset = new VerifyFixACL(string.Empty);
            Assert.Equal(VerifyFixACL.ErrorCodes.PATH_NOT_SET, unset.IsACLIssue());
            Assert.Equal("Path is not correctly or set path does not exist", unset.DetailedErrorMessage);

            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Reads the missing folder's access control directly so the test knows which exception
            // message IsACLIssue should pass on as DetailedErrorMessage.
            Exception expected = Record.Exception(() => new DirectoryInfo(missing).GetAccessControl());
            VerifyFixACL check = new VerifyFixACL(missing);
            Assert.Equal(VerifyFixACL.ErrorCodes.EXCEPTION_WHILE_FETCHING, check.IsACLIssue());
            Assert.Equal(expected.Message, check.DetailedErrorMessage);
        }
    }
}
