using System;
using System.IO;
using Xunit;

namespace ACLFix.Tests
{
    // Changes the current folder; tests that do so stay in this one class so xunit doesn't run
    // them in parallel.
    public class RestoreACLTests
    {
        [Fact]
        public void RestoreACL_RunsTheHelperFromTheProgramsFolder()
        {
            string startFolder = Directory.GetCurrentDirectory();
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                // The stand-in from stubs/ is copied beside the test assembly, not into the
                // current folder.
                Assert.Equal(VerifyFixACL.ErrorCodes.FIX_APPLIED, new VerifyFixACL(Path.GetTempPath()).RestoreACL());

                VerifyFixACL failed = new VerifyFixACL(missing);
                Assert.Equal(VerifyFixACL.ErrorCodes.ACL_NOT_APPLIED, failed.RestoreACL());
                Assert.Equal("Path does not exist: " + missing, failed.DetailedErrorMessage);

                Directory.SetCurrentDirectory(Directory.CreateDirectory(missing).FullName);
                Assert.Equal(VerifyFixACL.ErrorCodes.FIX_APPLIED, new VerifyFixACL(missing).RestoreACL());
            }
            finally
            {
                Directory.SetCurrentDirectory(startFolder);
                if (Directory.Exists(missing))
                    Directory.Delete(missing);
            }
        }
    }
}
