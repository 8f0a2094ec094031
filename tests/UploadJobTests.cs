/*
 * Exercises CreateUploadStates and the steps it builds against a local device service that serves
 * TFTP and FTP and stores what it receives in DEVICE_DIR. Each test writes its inputs into its own
 * temporary folder, made in the constructor and deleted in Dispose. Helpers build Intel HEX files,
 * web page images with a CRC trailer, and zips of those files. Create and Refusal wrap the
 * factory, RunAll drives a whole list through UploadThread, and RunStep runs a single step. Zips
 * are extracted by name under the system temp path, so tests delete those files themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Force.Crc32;
using Ionic.Zip;
using Xunit;
using ZaltaTra.UploadStates;

// FindProductName keeps static state and the unit's folder is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaltaTra.Tests
{
    /// <summary>
    /// Runs under stubs/device.sh, which serves TFTP and FTP (admin/secret) from DEVICE_DIR.
    /// </summary>
    public class UploadJobTests : IDisposable
    {
        /// <summary>
        /// Uploaded files are compared byte for byte in this folder; when the variable is unset,
        /// Path.Combine throws on the null.
        /// </summary>
        static readonly string DeviceDir = Environment.GetEnvironmentVariable("DEVICE_DIR");
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh 32-digit folder.
        /// </summary>
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N"));

        public UploadJobTests()
        {
            Directory.CreateDirectory(m_Folder);
        }

        public void Dispose()
        {
            // Removes only this folder; files extracted into the temp path are deleted by the
            // tests.
            Directory.Delete(m_Folder, true);
        }

        [Fact]
        public void Create_RefusesWhatCannotBeUploaded()
        {
            // The GUID name keeps this file's temp extract unique; the zip built below extracts
            // it, so the test deletes that extract at the end.
            string bin = MakeBin(Guid.NewGuid() + ".bin", Mpfs(1));
            Assert.Equal("File not found.", Refusal("127.0.0.1", "", "", Path.Combine(m_Folder, "nothing.hex")));
            // The .txt extension is refused even though the file has content.
            Assert.Equal("The file must be a HEX, BIN or ZIP..TXT", Refusal("127.0.0.1", "", "", Write("notes.txt", new byte[1])));
            // For a bin, either credential being empty is enough to refuse it; a hex needs
            // neither, as the hex tests show.
            Assert.Equal("Username and password must be filled in.", Refusal("127.0.0.1", "", "secret", bin));
            Assert.Equal("Username and password must be filled in.", Refusal("127.0.0.1", "admin", "", bin));
            byte[] badHeader = Mpfs(1);
            // Changes one header byte from its usual 0x01, so the header no longer matches.
            badHeader[5] = 0x02;
            Assert.Equal("Bin file did not match WebPages format.", Refusal("127.0.0.1", "admin", "secret", MakeBin("header.bin", badHeader)));
            // A file count of zero in header bytes 6 and 7 is refused.
            Assert.Equal("Bin file did not match WebPages format.", Refusal("127.0.0.1", "admin", "secret", MakeBin("empty.bin", Mpfs(0))));
            // The trailer carries a CRC that is not the image's.
            Assert.Equal("Bin file did not match WebPages format.", Refusal("127.0.0.1", "admin", "secret", MakeBin("crc.bin", Mpfs(1), "0BADC0DE")));
            // The hex is valid, so this refusal comes from the host lookup; names under the
            // reserved .invalid domain never resolve.
            Assert.Equal("Unable to resolve host.", Refusal("no.such.host.invalid", "", "", MakeHex("fw.hex", "ZT-Test")));
            string blankName = Guid.NewGuid() + ".hex";
            // A hex whose only record is the end-of-file record, followed by an empty line, is
            // refused.
            Assert.Equal("Hex file Error!", Refusal("127.0.0.1", "", "", Write(blankName, Encoding.ASCII.GetBytes(":00000001FF\r\n\r\n"))));
            // The same hex inside a zip is refused, even with valid credentials and a valid bin
            // beside it.
            Assert.Equal("Hex file Error!", Refusal("127.0.0.1", "admin", "secret", MakeZip(blankName, Path.GetFileName(bin))));
            // Path.GetTempPath ends with a separator, so plain concatenation gives the extract
            // path.
            File.Delete(Path.GetTempPath() + blankName);
            File.Delete(Path.GetTempPath() + Path.GetFileName(bin));
        }

        [Fact]
        public void HexJob_UploadsUnderProductNameThenWaitsForUnit()
        {
            string hex = MakeHex("fw.hex", "ZT-Test");
            // The product tag from the hex becomes the remote file name; each step name is shown
            // once, in run order.
            Assert.Equal(new[] { "Uploading application...", "Waiting for reboot...", "Waiting for pings..." }, RunAll(Create("127.0.0.1", "", "", hex)));
            Assert.Equal(File.ReadAllBytes(hex), File.ReadAllBytes(Path.Combine(DeviceDir, "ZT-Test")));
        }

        [Fact]
        public void HexWithoutProductTag_ArrivesAsUnknown()
        {
            string hex = MakeHex("plain.hex", null);
            // Runs only the TFTP upload, the first step, and expects Complete.
            Assert.Null(RunStep(Create("127.0.0.1", "", "", hex)[0]));
            // Without a PRODUCT: tag the file is stored as Unknown.
            Assert.Equal(File.ReadAllBytes(hex), File.ReadAllBytes(Path.Combine(DeviceDir, "Unknown")));
        }

        [Fact]
        public void CancelOfRunningTftpUpload_EndsWithCancelled()
        {
            // Nothing answers on 127.0.0.2, so the transfer keeps waiting for its first ACK.
            UploadStateBase upload = Create("127.0.0.2", "", "", MakeHex("fw.hex", "ZT-Test"))[0];
            List<string> errors = new List<string>();
            bool completed = false;
            ManualResetEvent started = new ManualResetEvent(false);
            // The first Progress shows that the transfer has started.
            upload.Progress += (s, e) => started.Set();
            upload.Error += (s, e) => errors.Add(e.Data);
            upload.Complete += (s, e) => completed = true;
            upload.Run();
            Assert.True(started.WaitOne(5000));
            // Gives the transfer time to sit in its wait for an ACK.
            Thread.Sleep(300);
            upload.Cancel();
            Thread.Sleep(1500);
            // Cancel marks the transfer stopped before it closes the socket, so the failure that
            // follows on the closed socket raises no second error; only the step's own text
            // arrives.
            Assert.Equal(new[] { "Cancelled." }, errors);
            Assert.False(completed);
        }

        [Fact]
        public void BinJob_UploadsWebPages()
        {
            string bin = MakeBin("web.bin", Mpfs(2));
            List<UploadStateBase> states = Create("127.0.0.1", "admin", "secret", bin);
            // A bin alone gives one step.
            Assert.Equal(new[] { "Uploading web pages..." }, states.Select(s => s.Name));
            RunAll(states);
            Assert.Equal(File.ReadAllBytes(bin), File.ReadAllBytes(Path.Combine(DeviceDir, "WebPages.bin")));
        }

        [Fact]
        public void ZipJob_UploadsBothAndCleansUp()
        {
            string hexName = Guid.NewGuid() + ".hex", binName = Guid.NewGuid() + ".bin";
            string hex = MakeHex(hexName, "ZT-Zip"), bin = MakeBin(binName, Mpfs(3));
            List<UploadStateBase> states = Create("127.0.0.1", "admin", "secret", MakeZip(hexName, binName));
            // With both files in the zip, credentials are checked first, the firmware goes before
            // the web pages, and cleanup runs last.
            Assert.Equal(new[] { typeof(CheckCredentials), typeof(UploadTftp), typeof(WaitForReboot), typeof(WaitForPings), typeof(UploadWebPage), typeof(CleanUpTempFiles) },
                states.Select(s => s.GetType()));
            RunAll(states);
            Assert.Equal(File.ReadAllBytes(hex), File.ReadAllBytes(Path.Combine(DeviceDir, "ZT-Zip")));
            Assert.Equal(File.ReadAllBytes(bin), File.ReadAllBytes(Path.Combine(DeviceDir, "WebPages.bin")));
            // The cleanup step has removed both extracts from the temp path.
            Assert.False(File.Exists(Path.GetTempPath() + hexName));
            Assert.False(File.Exists(Path.GetTempPath() + binName));
        }

        [Fact]
        public void ZipRules_OneFileGetsItsStepsAndCleanUp_EntriesOutsideTempAreSkipped()
        {
            string hexName = Guid.NewGuid() + ".hex", binName = Guid.NewGuid() + ".bin";
            MakeHex(hexName, "ZT-Zip");
            MakeBin(binName, Mpfs(1));

            string folder = Guid.NewGuid().ToString("N");
            // An entry inside a folder is extracted under the temp path, keeping that folder.
            List<UploadStateBase> states = Create("127.0.0.1", "admin", "secret", MakeZip(folder + "/" + hexName));
            // A zip holding only a hex gets no credential check and no web page step.
            Assert.Equal(new[] { typeof(UploadTftp), typeof(WaitForReboot), typeof(WaitForPings), typeof(CleanUpTempFiles) }, states.Select(s => s.GetType()));
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), folder, hexName)));
            // Runs only the cleanup step, which deletes the extracted file.
            Assert.Null(RunStep(states.Last()));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), folder, hexName)));
            // The folder is left behind, so the test removes it.
            Directory.Delete(Path.GetTempPath() + folder);

            states = Create("127.0.0.1", "admin", "secret", MakeZip(binName));
            // A zip holding only a bin gets its upload and cleanup, but no credential check.
            Assert.Equal(new[] { typeof(UploadWebPage), typeof(CleanUpTempFiles) }, states.Select(s => s.GetType()));
            Assert.Null(RunStep(states.Last()));
            Assert.False(File.Exists(Path.GetTempPath() + binName));

            string outside = Guid.NewGuid() + ".hex";
            File.Copy(Path.Combine(m_Folder, hexName), Path.Combine(m_Folder, outside));
            // The entry that climbs out of the temp path is skipped, while the plain hex entry
            // still yields the TFTP steps.
            states = Create("127.0.0.1", "admin", "secret", MakeZip("../" + outside, hexName));
            Assert.Equal(typeof(UploadTftp), states[0].GetType());
            // Nothing was written to the parent of the temp path, nor under the bare name.
            Assert.False(File.Exists(Path.GetFullPath(Path.Combine(Path.GetTempPath(), "..", outside))));
            Assert.False(File.Exists(Path.GetTempPath() + outside));
            // Cleanup never ran here, so the hex extract is deleted by hand.
            File.Delete(Path.GetTempPath() + hexName);
        }

        [Fact]
        public void CheckCredentials_WrongPasswordIsAnError()
        {
            // The device accepts admin/secret only, so a wrong password gives an error text.
            string error = RunStep(new CheckCredentials("127.0.0.1", "admin", "wrong"));
            Assert.StartsWith("Error checking credentials: ", error);
        }

        static List<UploadStateBase> Create(string IPAddress, string Username, string Password, string Filename)
        {
            string error;
            List<UploadStateBase> states = CreateUploadStates.Create(IPAddress, Username, Password, Filename, out error);
            // On refusal, the factory's error text becomes the failure message.
            Assert.True(states != null, error);
            return states;
        }

        static string Refusal(string IPAddress, string Username, string Password, string Filename)
        {
            string error;
            Assert.Null(CreateUploadStates.Create(IPAddress, Username, Password, Filename, out error));
            return error;
        }

        /// <summary>
        /// Runs the steps as the dialog does, asserts Complete, and returns each step name shown.
        /// </summary>
        static List<string> RunAll(List<UploadStateBase> states)
        {
            List<string> shown = new List<string>();
            ManualResetEvent done = new ManualResetEvent(false);
            UploadThread thread = new UploadThread(states);
            // Progress can fire many times for one step, so each name is kept once, in first-seen
            // order.
            thread.Progress += (s, e) => { if (!shown.Contains(e.StateName)) shown.Add(e.StateName); };
            thread.Complete += (s, e) => done.Set();
            thread.Start();
            // Only Complete sets the event, so a run that does not complete fails this 60-second
            // wait.
            Assert.True(done.WaitOne(60000));
            return shown;
        }

        /// <summary>
        /// Runs one step; null on Complete, else the error text.
        /// </summary>
        static string RunStep(UploadStateBase step)
        {
            string error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            step.Complete += (s, e) => done.Set();
            // Both outcomes release the wait; error stays null unless Error fired.
            step.Error += (s, e) => { error = e.Data; done.Set(); };
            step.Run();
            Assert.True(done.WaitOne(30000));
            return error;
        }

        string Write(string name, byte[] data)
        {
            string path = Path.Combine(m_Folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// 16-byte data records, over 2 KB, with "PRODUCT:" split across two records.
        /// </summary>
        string MakeHex(string name, string product)
        {
            // 16*20-4 gives 316 bytes, so "PRODUCT:" starts 4 bytes before the end of record 19
            // (bytes 304-319) and runs into record 20.
            List<byte> data = Enumerable.Range(0, 16 * 20 - 4).Select(i => (byte)(i * 7)).ToList();
            if (product != null)
                data.AddRange(Encoding.ASCII.GetBytes("PRODUCT:" + product + "\0"));
            data.AddRange(Enumerable.Range(0, 1200).Select(i => (byte)(i * 3)));
            StringBuilder text = new StringBuilder();
            for (int address = 0; address < data.Count; address += 16)
            {
                // Length, 16-bit address and record type 0 (data); this data stays well under 64
                // KB, so the address fits.
                List<byte> record = new List<byte> { 0, (byte)(address >> 8), (byte)address, 0 };
                record.AddRange(data.Skip(address).Take(16));
                // The length is set after the data is added, so the last, shorter record gets its
                // real count.
                record[0] = (byte)(record.Count - 4);
                // The checksum is the low byte of minus the sum: for bytes 01 00 00 00 05 the sum
                // is 6, giving FA.
                record.Add((byte)-record.Sum(b => b));
                text.Append(":" + String.Concat(record.Select(b => b.ToString("X2"))) + "\r\n");
            }
            // End-of-file record.
            text.Append(":00000001FF\r\n");
            return Write(name, Encoding.ASCII.GetBytes(text.ToString()));
        }

        static byte[] Mpfs(ushort files)
        {
            byte[] image = new byte[600];
            // Bytes 6 and 7 hold the file count low byte first; for 3 files that is 03 00.
            new byte[] { 0x4D, 0x50, 0x46, 0x53, 0x02, 0x01, (byte)files, (byte)(files >> 8) }.CopyTo(image, 0);
            for (int i = 8; i < image.Length; i++)
                image[i] = (byte)(i * 13);
            return image;
        }

        /// <summary>
        /// Appends the "&lt;CRC32= \r\n0x" trailer, 33 bytes from the end, with the image's CRC
        /// unless another is given.
        /// </summary>
        string MakeBin(string name, byte[] image, string crc = null)
        {
            // The CRC covers the image only, printed as eight upper-case hex digits.
            crc = crc ?? Crc32Algorithm.Compute(image).ToString("X8");
            // The trailer is 12 + 8 + 3 + 10 = 33 bytes.
            byte[] trailer = Encoding.ASCII.GetBytes("<CRC32= \r\n0x" + crc + ">\r\n" + new string(' ', 10));
            return Write(name, image.Concat(trailer).ToArray());
        }

        string MakeZip(params string[] entries)
        {
            string path = Path.Combine(m_Folder, Guid.NewGuid() + ".zip");
            using (ZipFile zip = new ZipFile())
            {
                foreach (string entry in entries)
                    zip.AddEntry(entry, File.ReadAllBytes(Path.Combine(m_Folder, Path.GetFileName(entry))));
                zip.Save(path);
            }
            return path;
        }
    }
}
