/*
 * End-to-end xUnit tests of Program's command-line setup and command execution. Each test builds a
 * fresh parser through Program.InitializeCommandLine, parses an argument list and usually runs it.
 * It then checks the boolean result and the bytes written into a temporary directory owned by that
 * test instance. Some tests stop at parsing and expect ArgumentException. Written data is checked
 * independently with Crc32, AES-CBC, Base64 and hex conversion from the standard libraries.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Elmerex.FlashProgrammer.RfpUtil.Tests
{
    // One class, so that the tests that swap Console.Out never run in parallel.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Each constant is 32 hex digits, so it decodes to 16 bytes; slicing or concatenating them
        /// yields other valid or invalid lengths.
        /// </summary>
        private const string Key16 = "000102030405060708090A0B0C0D0E0F";
        private const string Challenge16 = "101112131415161718191A1B1C1D1E1F";
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("rfp-util-").FullName;

        public void Dispose()
        {
            // Recursive, so subdirectories created by commands are removed too.
            Directory.Delete(dir, true);
        }

        // Joins the parser and the command as Program.Main does.
        private static bool Run(params string[] args)
        {
            var cmd = Program.InitializeCommandLine();
            // Parse errors propagate as ArgumentException, while failures during the run come back
            // as false.
            cmd.Parse(args);
            return Program.Run(cmd);
        }

        private string WriteFile(string name, int size, byte first)
        {
            string path = Path.Combine(dir, name);
            // Bytes count up from first and wrap past 255. For example, first 1 and size 4 give
            // 1,2,3,4, and first 0x80 and size 36 give 0x80 through 0xA3.
            File.WriteAllBytes(path, Enumerable.Range(first, size).Select(i => (byte)i).ToArray());
            return path;
        }

        private static byte[] ReadKeyFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            // The key file is a header line, Base64 body lines and a footer line; the body lines
            // are joined before decoding.
            Assert.Equal("-----BEGIN ELMEREX KEY-----", lines[0]);
            Assert.Equal("-----END ELMEREX KEY-----", lines[^1]);
            return Convert.FromBase64String(string.Concat(lines[1..^1]));
        }

        [Fact]
        public void GenUfpk_WritesGivenUfpk()
        {
            // 16 repeats of 4 hex digits give 64 digits, i.e. 32 bytes. The output goes into a
            // not-yet-existing "sub" folder, so the command has to create it.
            string ufpk = string.Concat(Enumerable.Repeat("A55A", 16));
            string output = Path.Combine(dir, "sub", "my.ufpk");

            Assert.True(Run("-genufpk", "-ufpk", ufpk, "-output", output));
            Assert.Equal(Convert.FromHexString(ufpk), File.ReadAllBytes(output));
        }

        [Fact]
        public void GenKey_WritesKeyFileThatDecryptsToKey()
        {
            string ufpkFile = WriteFile("my.ufpk", 32, 0x20);
            string wufpkFile = WriteFile("w.bin", 36, 0x80);
            byte[] iv = Enumerable.Repeat((byte)0x11, 16).ToArray();

            Assert.True(Run("-genkey", "-ufpk", ufpkFile, "-wufpk", wufpkFile, "-key", Key16,
                "-iv", Convert.ToHexString(iv), "-output", Path.Combine(dir, "dlm")));

            byte[] data = ReadKeyFile(Path.Combine(dir, "dlm.rkey"));
            // The layout is a 20-byte header, the 36 bytes of the wufpk file, the 16-byte IV, 32
            // encrypted bytes and a 4-byte CRC, 108 bytes in total.
            Assert.Equal(20 + 36 + 16 + 32 + 4, data.Length);
            Assert.Equal("REK1"u8.ToArray(), data[0..4]);
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, data[4..16]);
            // Big-endian length of the encrypted region: 32 here for a 16-byte key, and 48 for a
            // 32-byte key in the last test.
            Assert.Equal(new byte[] { 0, 0, 0, 32 }, data[16..20]);
            Assert.Equal(File.ReadAllBytes(wufpkFile), data[20..56]);
            Assert.Equal(iv, data[56..72]);
            // The CRC covers every byte before it and is stored big-endian.
            Assert.Equal(Crc32.HashToUInt32(data[..^4]), BinaryPrimitives.ReadUInt32BigEndian(data[^4..]));

            using var aes = Aes.Create();
            // The AES key is the first 16 bytes of the ufpk file. Only the first encrypted block
            // is decrypted, without padding, and compared with the key.
            aes.Key = File.ReadAllBytes(ufpkFile)[..16];
            Assert.Equal(Convert.FromHexString(Key16), aes.DecryptCbc(data[72..88], iv, PaddingMode.None));
        }

        [Fact]
        public void CalcResponse_WritesHmacOfChallenge()
        {
            string output = Path.Combine(dir, "response.bin");

            Assert.True(Run("-calcresponse", "-key", Key16, "-challenge", Challenge16, "-output", output));
            // The expected value is a fixed 32-byte result for these exact key and challenge
            // inputs.
            Assert.Equal("CA5A1BFAB85758921D22EAD3E80EC014BDF9C3ECACEE07ACDA65A0B6133D1C78", Convert.ToHexString(File.ReadAllBytes(output)));
        }

        [Fact]
        public void Help_IsSeenEvenWithoutRequiredOptions()
        {
            var cmd = Program.InitializeCommandLine();
            // One parser is reused, which works because Parse resets its state. "-genkey -h"
            // passes even though genkey's required options are absent.
            cmd.Parse(new[] { "-help" });
            Assert.True(cmd.SpecifiedHelpOption());

            cmd.Parse(new[] { "-genkey", "-h" });
            Assert.True(cmd.SpecifiedHelpOption());
        }

        /// <summary>
        /// The cases cover an unknown option, a parameter missing at the end, a missing required
        /// option, an option of another command, two commands, and a bare value.
        /// </summary>
        [Theory]
        [InlineData("-genufpk", "-nosuchoption")]
        [InlineData("-calcresponse", "-key", Key16, "-challenge")]
        [InlineData("-calcresponse", "-key", Key16)]
        [InlineData("-genufpk", "-challenge", Challenge16)]
        [InlineData("-genufpk", "-calcresponse")]
        [InlineData("-genufpk", Key16)]
        public void Parse_RejectsBadCommandLine(params string[] args)
        {
            Assert.Throws<ArgumentException>(() => Program.InitializeCommandLine().Parse(args));
        }

        [Fact]
        public void NoOverwrite_LeavesExistingFile()
        {
            string output = WriteFile("existing.bin", 4, 1);

            // With -nooverwrite an existing output makes the run return false, and the file bytes
            // stay as written.
            Assert.False(Run("-genufpk", "-output", output, "-nooverwrite"));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(output));
        }

        [Fact]
        public void WrongDataSize_IsReportedAsError()
        {
            var console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                // Dropping two hex digits leaves 15 bytes, which parses fine but fails at run time
                // with a console message instead of an exception.
                Assert.False(Run("-calcresponse", "-key", Key16[2..], "-challenge", Challenge16));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Error: Invalid data size", captured.ToString());
        }

        [Fact]
        public void GenKey_TakesLongKeyOnlyAsUserKey()
        {
            string[] args = { "-genkey", "-ufpk", WriteFile("my.ufpk", 32, 0), "-wufpk", WriteFile("w.bin", 36, 0),
                "-key", Key16 + Challenge16, "-output", Path.Combine(dir, "user.rkey") };

            // A 32-byte key is refused without -userkey. With "-userkey 5A" it succeeds, and 0x5A
            // appears as the last byte of the header field at 4..16.
            Assert.False(Run(args));
            Assert.True(Run(args.Append("-userkey").Append("5A").ToArray()));

            byte[] data = ReadKeyFile(Path.Combine(dir, "user.rkey"));
            Assert.Equal(0x5A, data[15]);
            Assert.Equal(new byte[] { 0, 0, 0, 48 }, data[16..20]);
        }
    }
}
