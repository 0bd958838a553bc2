/*
 * Drives DHex end to end through the command-line path and checks the resulting map, log text and
 * error count. The constructor resets DHex's static state before each test, and each test gets its
 * own temporary folder for files. Run installs a logger that writes to a string and logs any
 * thrown exception as one error. Dump turns the map into a short string, so one assertion can
 * compare a whole edit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Garroro.Data;
using Garroro.Numbers;
using Xunit;

namespace Garroro
{
    /// <summary>
    ///     Runs DHex's commands through its CLI, as Main does behind the licence check. DHex keeps its
    ///     state in static properties, so each test starts from a fresh state and the tests run one
    ///     at a time.
    /// </summary>
    [Collection("DHex state")]
    public class DHexTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("dhex").FullName;

        public DHexTests()
        {
            DHex.MemoryMap = new();
            DHex.CursorAddress = 0;
            DHex.SelectionRange = MemoryRegion.FromStartAddressAndSize(0U, 0);
            DHex.CopyData = null;
            // The common reflected CRC-32 with all-ones initial value and xorOut, so each test
            // starts from the same CRC settings.
            DHex.CRC_Method = new CRC32(0x04C11DB7, 0xFFFFFFFF, true, 0xFFFFFFFF);
            DHex.CRC_Computed = null;
        }

        public void Dispose()
        {
            Directory.Delete(folder, recursive: true);
        }

        /// <summary>
        ///     Runs a command line as Main does after the licence check; returns the error count and
        ///     what was written.
        /// </summary>
        private static (int Errors, string Output) Run(string commandLine)
        {
            StringWriter output = new();
            Logger logger = new(output, Logger.Verbosity.All, useColor: false);
            // DHex's logger is a non-public static property, so reflection replaces it to capture
            // the output in the StringWriter.
            typeof(DHex).GetProperty("Logger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, logger);
            try
            {
                // The string is split at spaces with empty entries removed, so an empty string
                // gives no arguments and brings up the usage listing.
                new CLI(typeof(DHex), logger).ProcessCommandLine(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e)
            {
                // ProcessCommandLine throws on the first failure and stops, so a failing command
                // line yields one logged error here.
                logger.Error(e.Message);
            }
            return (logger.ErrorCount, output.ToString());
        }

        /// <summary>
        ///     The map as "start:bytes" for each region, e.g. "2:AABB 10:01".
        /// </summary>
        private static string Dump()
        {
            // Each region is fetched whole, so no gap bytes appear, and regions come lowest first,
            // which keeps the order stable.
            return string.Join(" ", DHex.MemoryMap.Regions.Select(region =>
                $"{region.StartAddress:X}:{Convert.ToHexString(DHex.MemoryMap.Fetch(region).Data)}"));
        }

        [Fact]
        public void StartShowsTheLicenceNoticeWaitsAndRunsTheCommands()
        {
            TextWriter console = Console.Out;
            StringWriter output = new();
            Console.SetOut(output);
            try
            {
                // Main is non-public, so it is invoked by reflection, and its boxed return value
                // is the error count.
                object errors = typeof(DHex).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new[] { "--hex", "48656C6C6F", "--info" } });
                Assert.Equal(0, errors);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The notice and the wait message are read from Console output, which is captured by
            // swapping Console.Out and restored in finally.
            Assert.Contains("No active license found", output.ToString());
            Assert.Contains("Resuming in 1 second...", output.ToString());
            // Five bytes written from cursor 0 leave the selection over 0 to 4, which shows the
            // commands still ran.
            Assert.Contains("Selection range: 0x00000000-0x00000004", output.ToString());
        }

        [Fact]
        public void NoArgumentsAndHelpListTheCommands()
        {
            foreach (string commandLine in new[] { "", "--help" })
            {
                var (errors, output) = Run(commandLine);
                Assert.Equal(0, errors);
                Assert.Contains("--cur, --cursor: Change the cursor address.", output);
                Assert.Contains("moveUp (Boolean, default False): If true, move up; otherwise, move down.", output);
            }
        }

        [Theory]
        [InlineData("--cur 2 --hex AABB", "2:AABB")]
        [InlineData("--text Hi --sel 0 0 --del", "1:69")]
        [InlineData("--hex 0011223344 --sel 1 3 --crop", "1:112233")]
        [InlineData("--sel 2 4 --fill 0x7E", "2:7E7E7E")]
        [InlineData("--sel 0 3 --rnd", "0:[0-9A-F]{8}")]
        [InlineData("--hex 0102 --sel 0 2 --reverse-bytes", "1:0201")]
        [InlineData("--hex 0102 --sel 0 1 --reverse-bits", "0:4080")]
        [InlineData("--hex 0F00 --sel 0 0 --inv", "0:F000")]
        [InlineData("--hex 0102 --off 2", "2:0102")]
        [InlineData("--hex 01020304 --off 2 true", "0:0304")]
        [InlineData("--hex 0102030405 --sel 0 2 --mv 1", "1:01020305")]
        [InlineData("--hex 0102030405 --sel 2 4 --mv 3 true", "0:0405")]
        [InlineData("--cur 0xFFFFFFFC --hex 01020304 --sel 0xFFFFFFFC 0xFFFFFFFD --mv 3", "FFFFFFFE:0301")]
        [InlineData("--hex 0102 --mv 2 true --off 1 --hex 03", "1:03")]
        [InlineData("--cur 4 --hex 0102 --cur 1 --mv 2 true --hex 03", "0:03 2:0102")]
        [InlineData("--crc --crc-paste --mv 2", "0:00000000")]
        [InlineData("--crc --crc-paste --off 2 --del", "2:00000000")]
        [InlineData("--hex 0102 --cpy --cur 4 --paste --paste", "0:0102 4:01020102")]
        [InlineData("--hex 010203 --sel 0 1 --cut --cur 3 --paste", "2:030102")]
        [InlineData("--hex 01 --clear --hex 02", "1:02")]
        [InlineData("--text 123456789 --crc --crc-paste", "0:313233343536373839CBF43926")]
        [InlineData("--text 12345 --crc --text 6789 --crc --crc-paste", "0:313233343536373839CBF43926")]
        [InlineData("--crc-conf CRC16 0x8005 0 0 true --text 123456789 --crc --crc-paste", "0:313233343536373839BB3D")]
        public void EditingCommandsChangeTheMap(string commandLine, string expected)
        {
            Assert.Equal(0, Run(commandLine).Errors);
            // The expected value is a regular expression anchored at both ends. This lets the
            // random-fill case accept any 8 hex digits, while every other case must match the
            // whole dump.
            Assert.Matches("^" + expected + "$", Dump());
        }

        [Fact]
        public void InfoShowsCursorSelectionCopyDataAndCrc()
        {
            Assert.Contains("Selection range: (Empty)", Run("--info").Output);
            string output = Run("--hex 0102 --cpy --crc --info").Output;
            // Writing 2 bytes at 0 leaves the cursor just after them and selects them.
            Assert.Contains("Cursor address: 0x00000002", output);
            Assert.Contains("Selection range: 0x00000000-0x00000001", output);
            Assert.Contains("CopyData: 2 bytes", output);
            Assert.Contains("CRC_Computed: ", output);
        }

        [Theory]
        [InlineData("crc8 0x07 0 0 false", "F4")]
        [InlineData("crc64 0x42F0E1EBA9EA3693 0xFFFFFFFFFFFFFFFF 0xFFFFFFFFFFFFFFFF true", "995DC9BBDF1939FA")]
        public void CrcConfigurationsGiveTheirCheckValues(string configuration, string check)
        {
            var (errors, output) = Run($"--crc-conf {configuration} --text 123456789 --crc --info");
            Assert.Equal(0, errors);
            // Matching the newline as well makes sure the printed CRC has exactly the expected
            // digits.
            Assert.Contains("CRC_Computed: " + check + Environment.NewLine, output);
        }

        [Fact]
        public void SaveAndLoadIntelHexAcrossSixtyFourKiBBoundaries()
        {
            string file = Path.Combine(folder, "image.HEX");
            Assert.Equal(0, Run($"--cur 0xFFFE --hex 0102030405 --cur 0x30000 --hex AA --save {file}").Errors);
            // Five bytes from 0xFFFE split at the 64 KiB boundary. This gives 2 bytes at 0xFFFE, a
            // 04 record for upper bits 0001, and 3 bytes at 0. A 04 record for 0003 then precedes
            // the byte at 0x30000, and the end record comes last.
            Assert.Equal(new[]
            {
                ":02FFFE000102FE",
                ":020000040001F9",
                ":03000000030405F1",
                ":020000040003F7",
                ":01000000AA55",
                ":00000001FF",
            }, File.ReadAllLines(file));

            // The byte written before loading is absent afterwards, so loading replaces the map
            // rather than adding to it.
            Assert.Equal(0, Run($"--clear --hex 77 --load {file}").Errors);
            Assert.Equal("FFFE:0102030405 30000:AA", Dump());
        }

        [Fact]
        public void LoadIntelHexReadsSegmentRecordsAndSkipsStartAddresses()
        {
            string file = Path.Combine(folder, "in.hex");
            // The 02 record sets a base of 0x20000, so the data at 0x0010 goes to 0x20010. The 05
            // and 03 records add nothing, and the record after the end record is never read.
            File.WriteAllLines(file, new[] { ":020000022000DC", ":02001000AABB89", ":0400000500000100F6", ":0400000300000000F9", ":00000001FF", ":0100000011EE" });
            Assert.Equal(0, Run($"--load {file}").Errors);
            Assert.Equal("20010:AABB", Dump());
        }

        [Fact]
        public void SaveAndLoadBinaryFillsGapsFromTheLowestAddress()
        {
            string file = Path.Combine(folder, "image.bin");
            Assert.Equal(0, Run($"--cur 1 --hex 01 --cur 3 --hex 02 --save {file}").Errors);
            // The file starts at the lowest held address, 1, and the gap at 2 is written as 0xFF.
            Assert.Equal(new byte[] { 0x01, 0xFF, 0x02 }, File.ReadAllBytes(file));

            Assert.Equal(0, Run($"--load {file}").Errors);
            // A binary file has no addresses, so loading puts it at 0 and the 0xFF filler becomes
            // a held byte.
            Assert.Equal("0:01FF02", Dump());
        }

        [Fact]
        public void MergeLaysTheFileOverTheMap()
        {
            string file = Path.Combine(folder, "part.hex");
            File.WriteAllLines(file, new[] { ":02000100AABB98", ":01000600CC2D", ":00000001FF" });
            Assert.Equal(0, Run($"--hex 0102030405 --merge {file}").Errors);
            // The file's bytes overwrite addresses 1 and 2 and add one at 6, while the map's other
            // bytes stay.
            Assert.Equal("0:01AABB0405 6:CC", Dump());
        }

        [Theory]
        [InlineData("--bogus", "Unknown command \"--bogus\".")]
        [InlineData("5", "Expected a command instead of \"5\".")]
        [InlineData("--sel 5 2", "End address can not be smaller than start address.")]
        [InlineData("--sel 5", "Missing parameter \"endAddress\" for --sel.")]
        [InlineData("--cur 1 2", "Too many parameters for --cur.")]
        [InlineData("--fill 0x100", "Invalid value \"0x100\" for parameter \"fillByte\" of --fill.")]
        [InlineData("--off 1 yes", "Invalid value \"yes\" for parameter \"moveUp\" of --off.")]
        [InlineData("--hex ABC", "The input is not a valid hex string")]
        [InlineData("--crc-conf crc12 7 0 0 false", "Unrecognized CRC type: \"crc12\".")]
        [InlineData("--crc-conf crc8 0x107 0 0 false", "Maximum polynomial for CRC type \"crc8\" is 0xFF")]
        [InlineData("--load missing.bin", "Could not find file")]
        public void AnErrorIsLoggedOnceAndStopsTheRest(string commandLine, string message)
        {
            // The appended --hex 01 would write a byte if processing went on, so the empty dump
            // shows the error stopped the rest.
            var (errors, output) = Run(commandLine + " --hex 01");
            Assert.Equal(1, errors);
            Assert.Contains("Error: " + message, output);
            Assert.Equal("", Dump());
        }

        [Fact]
        public void IntelHexWithABadRecordIsAnError()
        {
            string file = Path.Combine(folder, "bad.hex");
            // The second record's checksum byte does not bring its sum to 0 modulo 256.
            File.WriteAllLines(file, new[] { ":01000000AA55", ":01000100BB00" });
            Assert.Contains("Checksum error in line 2", Run($"--load {file}").Output);
            // The second line lacks the leading colon, so it parses as an empty record and fails
            // the length check.
            File.WriteAllLines(file, new[] { ":0100000011EE", "0100000011EE" });
            Assert.Contains("Line 2 of", Run($"--load {file}").Output);
        }
    }
}
