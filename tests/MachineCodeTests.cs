using System;
using System.IO;
using Xunit;

namespace Licensing.Tests
{
    public class MachineCodeTests
    {
        [Fact]
        public void JoinsChosenFactsInOrder()
        {
            string path = Path.GetTempFileName();
            // The file lists BIOS first, yet the result is processor, BIOS, disk, so flag order
            // decides.
            File.WriteAllText(path, "Win32_BIOS.SerialNumber=BIOS-2\nWin32_Processor.ProcessorId=CPU-1\nWin32_LogicalDisk.VolumeSerialNumber=DISK-3\n");
            Environment.SetEnvironmentVariable("WMI_STANDIN", path);
            try
            {
                Assert.Equal("CPU-1|BIOS-2|DISK-3", LicenseHelper.BuildLicenseString(true, true, true, false, false, false));
                // The last flag alone yields just the user name, with no separator.
                Assert.Equal(Environment.UserName, LicenseHelper.BuildLicenseString(false, false, false, false, false, true));
            }
            finally
            {
                // Cleared so later tests do not read this file.
                Environment.SetEnvironmentVariable("WMI_STANDIN", null);
                File.Delete(path);
            }
        }
    }
}
