/*
 * Turns a chosen firmware file into the list of upload states, or returns null with Error set.
 * Create picks a path by extension: a HEX file gives a TFTP upload followed by the WaitForReboot
 * and WaitForPings states, a BIN file gives a web-page upload after credential and format checks,
 * and a ZIP is extracted to the temp folder and handled as HEX, BIN or both. The HEX path reads
 * the product name from the file's data records with a small state machine whose progress lives in
 * static fields. The BIN path accepts a file whose embedded CRC trailer matches, whose whole-file
 * CRC is in a fixed list, or that the user chooses to upload anyway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Tftp.Net;
using ZaltaTra.UploadStates;
using Ionic.Zip;
using System.IO;
using System.Security.Cryptography;
using DamienG.Security.Cryptography;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;


namespace ZaltaTra
{
    public static class CreateUploadStates
    {
        /// <summary>
        /// Parser states: first match the tag character by character, then collect name characters
        /// until a zero byte.
        /// </summary>
        enum SearchState { FindProductTag = 0, FindProductNull };
        const string matchString = "PRODUCT:";
        /// <summary>
        /// Shared by FindProductName, FindProductTag and FindProductNull, and reset at the start of
        /// each FindProductName call; matchIndex carries over between records, so a tag split
        /// across two lines still matches.
        /// </summary>
        static string m_ProductName;
        static int matchIndex;

        /// <summary>
        /// Whole-file CRC32 values, in the uppercase hex form GetFileCRC32 produces, that
        /// IsMpfsFile accepts when no valid CRC trailer is found.
        /// </summary>
        static readonly string[] KnownCrcTable = new string[] {"0CA2EAD3", "8584EF88", "1ADBD3BF", "4D28FF38", "D3D77981" , "478A2A22" , "ED88BC15", "531AED6E","C7CEA71F", "AA43F9E1", "2C9212E1", "96377823", "2C9212E1", "18A69786"};


        /// <summary>
        /// On success Error stays empty and a non-null list is returned; every failure returns null
        /// with a message in Error. Credentials are checked only on the paths that upload a BIN
        /// file.
        /// </summary>
        public static List<UploadStateBase> Create(string IPAddress, string Username, string Password, string Filename, out String Error)
        {
            Error = "";

            if (!File.Exists(Filename))
            {
                Error = "File not found.";
                return null;
            }

            // The extension is upper-cased first, so ".hex" and ".Hex" take the same path as
            // ".HEX".
            switch (Path.GetExtension(Filename).ToUpper())
            {
                case ".HEX":        return GetUploadStatesForHexFile(IPAddress, Filename, false, ref Error);
                case ".BIN":        return GetUploadStatesForBinFile(IPAddress, Username, Password, Filename, false, ref Error);
                case ".ZIP":        return GetUploadStatesFromZipFile(IPAddress, Username, Password, Filename, ref Error);
            }
            Console.WriteLine(Path.GetExtension(Filename).ToUpper());
            Error = "The file must be a HEX, BIN or ZIP." + Path.GetExtension(Filename).ToUpper();
            return null;
        }

        /// <summary>
        /// Extracts the first usable .BIN and .HEX entries into the temp folder. Only these
        /// extracted copies get a clean-up step, because Create passes false for files the user
        /// picked directly. If the zip holds neither file, this returns null with Error set.
        /// </summary>
        private static List<UploadStateBase> GetUploadStatesFromZipFile(string IPAddress, string Username, string Password, string Filename, ref String Error)
        {
            Console.WriteLine("zip file");
            string tempPath = Path.GetTempPath();
            string BinFile = FindFileInZip(Filename, tempPath, ".BIN");
            string HexFile = FindFileInZip(Filename, tempPath, ".HEX");

            // With both files present the HEX is flashed first and the BIN pages follow in the
            // same list; a HEX alone is preferred over a BIN alone.
            if (!String.IsNullOrEmpty(BinFile) && !String.IsNullOrEmpty(HexFile))
            {
                return GetUploadStatesForHexAndBinFile(IPAddress, HexFile, BinFile, Username, Password, ref Error);
            }
            if (!String.IsNullOrEmpty(HexFile))
            {
                return GetUploadStatesForHexFile(IPAddress, HexFile, true, ref Error);
            }
            if (!String.IsNullOrEmpty(BinFile))
            {
                return GetUploadStatesForBinFile(IPAddress, Username, Password, BinFile, true, ref Error);
            }
            Error = "The ZIP must hold a HEX or BIN file.";
            return null;
        }

        /// <summary>
        /// Returns the extracted path of the first entry, in archive order, whose extension matches
        /// and that resolves inside TempPath, or null when none does. The archive is opened once
        /// per call, so a ZIP is read twice, and a same-named file already in the temp folder is
        /// overwritten.
        /// </summary>
        private static String FindFileInZip(String Filename, String TempPath, String Extension)
        {
            using (ZipFile zip = ZipFile.Read(Filename))
            {
                foreach (ZipEntry e in zip)
                {
                    if (Path.GetExtension(e.FileName).ToUpper() == Extension && IsInsideFolder(TempPath, e.FileName))
                    {
                        e.Extract(TempPath, ExtractExistingFileAction.OverwriteSilently);
                        // Path.GetTempPath ends with a separator, so plain concatenation forms the
                        // path, folders in the entry name included.
                        return TempPath + e.FileName;
                    }
                }
            }
            return null;
        } 

        /// <summary>
        /// Resolves the entry against the folder and requires the result to begin with the folder
        /// path. Example: folder C:\Temp\ and entry ..\a.bin give C:\a.bin, which fails the check.
        /// The separator is appended first so a sibling such as C:\Temp2 cannot pass as a prefix. A
        /// name that Path cannot resolve makes this return false, so the entry is skipped.
        /// </summary>
        private static bool IsInsideFolder(string Folder, string EntryName)
        {
            try
            {
                string basePath = Path.GetFullPath(Folder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                string target = Path.GetFullPath(Path.Combine(basePath, EntryName));
                return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }


        private static bool IsCredentialsFilledIn(string Username, string Password, ref String Error)
        {
            if (String.IsNullOrEmpty(Username) || String.IsNullOrEmpty(Password))
            {
                Error = "Username and password must be filled in.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Missing credentials are reported before the file is opened; IsMpfsFile may show a
        /// dialog, so it runs only once the credentials are present.
        /// </summary>
        private static List<UploadStateBase> GetUploadStatesForBinFile (string IPAddress, string Username, string Password, string Filename, bool AddCleanUpState, ref String Error)
        {
            List<UploadStateBase> states = new List<UploadStateBase>();

            if (IsCredentialsFilledIn(Username, Password, ref Error) == false)
                return null;

            if (IsMpfsFile(Filename, ref Error) == false)
                return null;


            states.Add(new UploadWebPage(IPAddress, Username, Password, Filename));

            if (AddCleanUpState)
                states.Add(new CleanUpTempFiles(null, Filename));

            return states;
        }

        private static List<UploadStateBase> GetUploadStatesForHexAndBinFile(string IPAddress, string HexFilename, string BinFilename, string Username, string Password, ref String Error)
        {
            List<UploadStateBase> states = new List<UploadStateBase>();

            if (IsCredentialsFilledIn(Username, Password, ref Error) == false)
                return null;

            // IsMpfsFile sets its own Error, but this message replaces it, including "Bin file
            // Error!" for an unreadable file.
            if (IsMpfsFile(BinFilename, ref Error) == false)
            {
                Error = "Bin file did not match WebPages format.";
                return null;
            }

            try
            {
                // The product name becomes the remote file name of the TFTP upload. A malformed
                // record throws here and is reported as "Hex file Error!".
                string packetProductName = FindProductName(HexFilename);
                // List order: check credentials, send the HEX over TFTP, the WaitForReboot and
                // WaitForPings states, then upload the BIN pages and delete both temporary files.
                states.Add(new CheckCredentials(IPAddress, Username, Password));
                // Upload only creates the transfer object here; UploadTftp attaches its handlers
                // and starts it later from its background task.
                states.Add(new UploadTftp(new TftpClient(IPAddress).Upload(packetProductName), HexFilename));
                states.Add(new WaitForReboot());
                states.Add(new WaitForPings(IPAddress, new GarrezoPing()));
                states.Add(new UploadWebPage(IPAddress, Username, Password, BinFilename));
                states.Add(new CleanUpTempFiles(HexFilename, BinFilename));
            }
            catch (SocketException)
            {
                Error = "Unable to resolve host.";
                return null;
            }
            catch (Exception)
            {
                Error = "Hex file Error!";
                return null;
            }
            return states;
        }

        private static List<UploadStateBase> GetUploadStatesForHexFile(string IPAddress, string Filename, bool AddCleanUpState, ref String Error)
        {
            List<UploadStateBase> states = new List<UploadStateBase>();

            try
            {
                string packetProductName = FindProductName(Filename);
                states.Add(new UploadTftp(new TftpClient(IPAddress).Upload(packetProductName), Filename));
                states.Add(new WaitForReboot());
                states.Add(new WaitForPings(IPAddress, new GarrezoPing()));

                if(AddCleanUpState)
                    states.Add(new CleanUpTempFiles(Filename, null));
            }
            catch (SocketException)
            {
                Error = "Unable to resolve host.";
                return null;
            }
            catch (Exception)
            {
                Error = "Hex file Error!";
                return null;
            }
            return states;
        }
        /// <summary>
        /// Scans Intel HEX data records and returns the zero-terminated text that follows the first
        /// "PRODUCT:" in the data bytes, or "Unknown" when no tag or an empty name is found. If the
        /// tag is found but no zero byte follows before the end of the file, the characters
        /// gathered so far are returned.
        /// </summary>
        private static string FindProductName(string Filename)//get the product name from the .hex file
        {
            SearchState curState = SearchState.FindProductTag; //start by looking for the PRODUCT: tag
            string line;
            using (StreamReader file = new StreamReader(Filename))
            {
                m_ProductName = "";
                matchIndex = 0;
                while ((line = file.ReadLine()) != null)
                {
                    // In an Intel HEX line, characters 7 and 8 hold the record type after the
                    // colon, byte count and address. A line shorter than nine characters throws
                    // here, which the callers report as "Hex file Error!".
                    if (line[7] == '0' && line[8] == '0') //i had to check for data record which is 00 
                    {
                        // Data starts at index 9 and the bound stops before the two checksum
                        // characters. Example: a 16-byte record is 43 characters long, so i runs
                        // 9, 11, ... 39, reading exactly 16 bytes.
                        for (int i = 9; i < line.Length - 2; i += 2)
                        {
                            string chunk = line.Substring(i, 2); //get 2 chars out of the string
                            // A non-hex pair throws FormatException, which the callers also report
                            // as a hex file error.
                            byte number = Convert.ToByte(chunk, 16); //convert those chars to a hex number
                            char letter = Convert.ToChar(number); //convert that number to its ascii value

                            switch (curState)
                            {
                                case SearchState.FindProductTag:      //if we are looking for the tag and we found it change state
                                    if (FindProductTag(letter))
                                        curState = SearchState.FindProductNull;
                                    break;
                                case SearchState.FindProductNull:             //if we are taking in the chars and we find the terminating null
                                    if (FindProductNull(letter))    //close the file and return the product name
                                    {
                                        // An empty name, as when the zero byte directly follows
                                        // the tag, becomes "Unknown".
                                        if (m_ProductName == "")
                                            m_ProductName = "Unknown";
                                        return m_ProductName;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            if (m_ProductName == "")
                m_ProductName = "Unknown";
            return m_ProductName;
        }


        /// <summary>
        /// Returns true on the terminating zero byte without storing it; every other character is
        /// appended to the shared m_ProductName.
        /// </summary>
        private static bool FindProductNull(char cData)//looking for terminating NULL and adding to product name
        {
            if (cData == '\0')     //found the terminating NULL
                return true;

            m_ProductName += cData;  //append cData to product
            return false;
        }

        /// <summary>
        /// Advances matchIndex while characters follow the tag in order and returns true once all
        /// eight have matched. Example: after "PRO" matchIndex is 3, and an 'X' resets it to 0.
        /// </summary>
        private static bool FindProductTag(char cData)//sorting out PRODUCT: tag
        {
            if (cData != matchString[matchIndex])  //check the next char
            {
                // Reset on a mismatch, but a 'P' may itself start the tag, as in "PPRODUCT:".
                matchIndex = cData == matchString[0] ? 1 : 0;
                return false;        //reset if no match
            }

            ++matchIndex;
            if (matchIndex == matchString.Length)     //see if we found PRODUCT:
                return true;

            return false;
        }

        /// <summary>
        /// Hashes the first count bytes of fs from its current position and returns the CRC as
        /// eight uppercase hex characters. Disposing the BinaryReader also closes fs, so the caller
        /// cannot read the stream afterwards; IsMpfsFile returns right after this call.
        /// </summary>
        private static string CalcFileCRC32toCount(FileStream fs, Int64 count)//calculate the crc for .bins
        {
            Crc32 crc32 = new Crc32();
            string hash = String.Empty;
            using (BinaryReader br = new BinaryReader(fs))
            {
                byte[] array = br.ReadBytes((int)count);
                foreach (byte b in crc32.ComputeHash(array, 0, (int)count))
                {
                    hash += b.ToString("x2").ToUpper();
                }
            }
            return hash;
        }

        /// <summary>
        /// ComputeHash reads from the stream's current position to its end, which is why IsMpfsFile
        /// seeks to the start first.
        /// </summary>
        private static string GetFileCRC32(FileStream fs)//calculate the crc for .bins
        {
            Crc32 crc32 = new Crc32();
            string hash = String.Empty;
            foreach (byte b in crc32.ComputeHash(fs))
            {
                hash += b.ToString("x2").ToUpper();
            }
            return hash;
        }

        /// <summary>
        /// Accepts the BIN in three ways, tried in order: an embedded CRC trailer near the end that
        /// matches the CRC of everything before it, a whole-file CRC listed in KnownCrcTable, or a
        /// Yes from the user in a message box. The fixed header and a nonzero file count must match
        /// first. Any exception while reading returns false with "Bin file Error!"; for example a
        /// file with a valid header but shorter than 37 bytes fails the seek from the end.
        /// </summary>
        private static bool IsMpfsFile(string Filename, ref String Error)
         {
            Int64 bytesToCalcCrc = 0;
            string hash = String.Empty;            

            try
            {
                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                {                    
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        byte[] mpfs = br.ReadBytes(6);
                        if (!mpfs.SequenceEqual(new byte[] { 0x4D, 0x50, 0x46, 0x53, 0x02, 0x01 })) {
                            Error = "Bin file did not match WebPages format.";
                            return false; // did not match mpfs file start sequence
                        }

                        // BinaryReader reads the count in little-endian order; only zero is
                        // rejected.
                        UInt16 numFiles = br.ReadUInt16();
                        if (numFiles == 0)
                        {
                            Error = "Bin file did not match WebPages format.";
                            return false; // did not match mpfs file start that minimum number of files is 1
                        }

                        // ok with the basics, check the crc
                        fs.Seek(-37, SeekOrigin.End); // you need 37 bytes to hold the crc
                        // Tries each of the next ten bytes as the start of the trailer. Example:
                        // in a 1000-byte file the scan starts at offset 963; a 0x3C at offset 965
                        // sets bytesToCalcCrc to 965, so the CRC covers bytes 0 to 964.
                        for (int i = 0; i < 10; i++)
                        {
                            byte[] toMatchCRC = br.ReadBytes(1);
                            if (toMatchCRC[0] == 0x3C)
                            {
                                bytesToCalcCrc = fs.Position - 1;
                                toMatchCRC = br.ReadBytes(11); // read the next 11 chars and check if they are 43 52 43 33 32 3d 20 0d 0a 30 78
                                if (toMatchCRC.SequenceEqual(new byte[] { 0x43, 0x52, 0x43, 0x33, 0x32, 0x3D, 0x20, 0x0D, 0x0A, 0x30, 0x78 }))
                                {
                                    // The eight stored characters are compared case-sensitively
                                    // with the uppercase hex from CalcFileCRC32toCount, so a
                                    // lowercase trailer does not match.
                                    toMatchCRC = br.ReadBytes(8); // next 8 chars will be the matched
                                    string matchHash = System.Text.Encoding.UTF8.GetString(toMatchCRC);

                                    fs.Seek(0, SeekOrigin.Begin);
                                    hash = CalcFileCRC32toCount(fs, bytesToCalcCrc);
                                    if (matchHash.SequenceEqual(hash))
                                        return true;
                                    else
                                        Error = "Bin file did not match WebPages format.";
                                        return false;
                                }
                                // Not the trailer: go on scanning from the byte after this 0x3C.
                                fs.Seek(bytesToCalcCrc + 1, SeekOrigin.Begin);
                            }
                        }
                        // No trailer matched, so fall back to the CRC of the whole file.
                        fs.Seek(0, SeekOrigin.Begin);
                        hash = GetFileCRC32(fs);
                        foreach (string crc in KnownCrcTable)
                        {
                            if (crc.SequenceEqual(hash))
                                return true;
                        }
                        // A Yes lets an unverified file through with Error still empty.
                        DialogResult answer = MessageBox.Show("Continue upload anyway?", "Could not validate .bin file", MessageBoxButtons.YesNo);
                        return answer == DialogResult.Yes;

                    }
                }
            }
            catch (SocketException)
            {
                Error = "Unable to resolve host.";
                return false;
            }
            catch (Exception)
            {
                Error = "Bin file Error!";
                return false;
            }
        }
    }
}
