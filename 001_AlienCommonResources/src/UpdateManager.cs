/*
 * Checks an update server for newer files of one named package and fetches the files that are
 * needed, either writing them to disk or keeping them in memory. CheckFilesToDownload downloads
 * and parses the package's info.upd, compares its version and file hashes with the local ones, and
 * keeps the raw info file in CurrentInfoFile. DownloadFiles then re-parses that stored info file
 * and fetches each selected file. So a successful check that finds files must come first on the
 * same instance. CheckAndDownload runs both steps, while CheckIfThereAreFilesToDownload and
 * DownloadCheckedFiles run them separately. Nearly every per-package rule is a switch on the
 * package string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static DeviceCommunication.DeviceCommunication;
using Obnovel.PWG4.WS.Client;
using Obnovel.PWG4.WS.Client.Models;
using Obnovel.PWG4.WS.Client.Objects;
using Obnovel.PWG4.WS.Client.Clients;
using System.Linq;
using AlienCommonResources.Utils;
using AlienCommonResources.Devices;

namespace AlienCommonResources
{
    public class UpdateManager
    {
        public const string LOCAL_VERSION_SAME_AS_REMOTE_VERSION = "1.00.00";
        /// <summary>
        /// Package name that selects every per-package rule below: serial-number or anonymous
        /// requests, chunking, target folder and hash type.
        /// </summary>
        private string package { get; set; }
        /// <summary>
        /// Local version string, turned into a comparable integer by
        /// AlienGlobals.ConvertVersionToCheckDownload before it is compared with the info file's
        /// Version.
        /// </summary>
        private string version { get; set; }
        /// <summary>
        /// Read only while filtering ObnovelSuiteRT files: "OBD" and "BOOT" each enable a file-name
        /// filter, and any other value filters nothing.
        /// </summary>
        private string communicationMode { get; set; }
        private string prt { get; set; }
        /// <summary>
        /// File paths allowed in BOOT mode. It is set only by the six-argument constructor, so BOOT
        /// filtering of ObnovelSuiteRT needs that constructor.
        /// </summary>
        private List<string> CRPs { get; set; }
        /// <summary>
        /// Supplies the serial numbers, signature and boot version sent with serial-number
        /// requests. It may be null only for anonymous (NSN) packages.
        /// </summary>
        private AlienDevice device { get; set; }

        /// <summary>
        /// Returns the index of the last entry whose FileName equals fileName exactly, or -1 if
        /// none matches. Names are the info file's PathFileName values, so a caller must pass the
        /// same relative path, not just the bare file name.
        /// </summary>
        public int GetDownloadedFilePosition(string fileName)
        {
            int position = -1;
            for (int i = 0; i < downloadedFiles.Count; i++)
            {
                if (downloadedFiles[i].FileName == fileName)
                {
                    position = i;
                }
            }
            return position;
        }

        /// <summary>
        /// Chains through the five-argument constructor, which chains to the three-argument one, so
        /// all fields are set before CRPs.
        /// </summary>
        public UpdateManager(AlienDevice i_device, string i_package, string i_version, string i_communicationMode, string i_prt, List<string> i_crps) : this(i_device, i_package, i_version, i_communicationMode, i_prt)
        {
            CRPs = i_crps;
        }

        public UpdateManager(AlienDevice i_device, string i_package, string i_version, string i_communicationMode, string i_prt) : this(i_device, i_package, i_version)
        {
            communicationMode = i_communicationMode;
            prt = i_prt;
        }
        /// <summary>
        /// Files kept in memory instead of on disk (AOS, AOSBOOT, BOOTFW). DownloadFiles replaces
        /// this list on each call, so it holds only the last run's files.
        /// </summary>
        public List<DownloadedFiles> downloadedFiles = new List<DownloadedFiles>();

        public UpdateManager(AlienDevice i_device, string i_package, string i_version)
        {
            device = i_device;
            package = i_package;
            version = i_version;
        }

        const string SN = "SN";
        const string NSN = "NSN";

        /// <summary>
        /// Maps the package to SN (requests carry the device serial number and signature) or NSN
        /// (anonymous package request). An unknown package gives "Not Found", which matches
        /// neither, so no request is sent and CheckFilesToDownload returns -9999.
        /// </summary>
        private string DownloadSNorNSN()
        {
            string res = string.Empty;
            switch (package)
            {
                //NSN packages
                case "ObnovelSuiteSetup":
                    res = NSN;
                    break;
                case "ObnovelSuiteDB":
                    res = NSN;
                    break;
                //SN packages
                case "ObnovelSuiteCKSDLL":
                    res = SN;
                    break;
                case "BOOTFW":
                    res = SN;
                    break;
                case "AOSFW":
                    res = SN;
                    break;
                case "AOS":
                    res = SN;
                    break;
                case "AOSBOOT":
                    res = SN;
                    break;
                case "AOSFiles":
                    res = SN;
                    break;
                case "ObnovelSuiteRT":
                    res = SN;
                    break;
                case "ObnovelSuiteFiles":
                    res = NSN;
                    break;
                default:
                    res = "Not Found";
                    break;
            }
            return res;
        }

        /// <summary>
        /// Only ObnovelSuiteSetup and ObnovelSuiteDB are fetched in 1 MB frames with a progress
        /// bar. Every other package is fetched in one request per file.
        /// </summary>
        private bool DownloadInPackages()
        {
            bool res = false;
            switch (package)
            {
                //NSN packages
                case "ObnovelSuiteSetup":
                    res = true;
                    break;
                case "ObnovelSuiteDB":
                    res = true;
                    break;
                default:
                    res = false;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Returns the folder that holds a file of this package. For ObnovelSuiteCKSDLL only
        /// CKSDLL.dll itself goes to RootDir and the package's other files go to DllDir. Unknown
        /// packages get an empty string, and DownloadFiles then stores nothing for them.
        /// </summary>
        private string GetFileDirectory(string fileName)
        {
            string res = string.Empty;
            switch (package)
            {
                //NSN packages
                case "ObnovelSuiteSetup":
                    res = AlienGlobals.TempDir;
                    break;
                case "ObnovelSuiteDB":
                    res = AlienGlobals.DatabaseDir;
                    break;
                //SN packages
                case "ObnovelSuiteCKSDLL":
                    res = (fileName == "CKSDLL.dll" ? AlienGlobals.RootDir : AlienGlobals.DllDir);
                    break;
                case "BOOTFW":
                    res = AlienGlobals.UpdateDir;
                    break;
                case "AOSFW":
                    res = AlienGlobals.UpdateDir;
                    break;
                case "AOS":
                    res = AlienGlobals.UpdateDir;
                    break;
                case "AOSBOOT":
                    res = AlienGlobals.UpdateDir;
                    break;
                case "AOSFiles":
                    res = AlienGlobals.UpdateDir;
                    break;
                case "ObnovelSuiteRT":
                    res = AlienGlobals.UpdateDir;
                    break;
                case "ObnovelSuiteFiles":
                    res = AlienGlobals.RootDir;
                    break;
            }

            return res;
        }

        /// <summary>
        /// For ObnovelSuiteSetup and BOOTFW only a newer remote version triggers a download. Equal
        /// versions skip the per-file hash checks.
        /// </summary>
        private bool CheckJustVersion()
        {
            bool res = false;
            switch (package)
            {
                //NSN packages
                case "ObnovelSuiteSetup":
                    res = true;
                    break;
                //SN packages
                case "BOOTFW":
                    res = true;
                    break;
                default:
                    res = false;
                    break;
            }
            return res;
        }

        /// <summary>
        /// AOS, AOSBOOT and BOOTFW are kept in downloadedFiles. Every other package is written
        /// under GetFileDirectory.
        /// </summary>
        private bool CurrentPackageSaveFileOnDisk()
        {
            bool res = false;
            switch (package)
            {
                //SN packages
                case "AOS":
                    res = false;
                    break;
                case "AOSBOOT":
                    res = false;
                    break;
                case "BOOTFW":
                    res = false;
                    break;
                default:
                    res = true;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Only ObnovelSuiteRT filters its files by name prefix according to communicationMode.
        /// </summary>
        private bool CheckFileName()
        {
            bool res = false;
            if (package == "ObnovelSuiteRT")
            {
                res = true;
            }
            else
            {
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Skips any file named AOS.bin, in any folder, unless the remote version is newer. When
        /// versions are equal, AOS.bin is never fetched.
        /// </summary>
        private bool CheckSpecificFile(string fileName, bool toDownloadForVersion)
        {
            bool response = true;
            if (!toDownloadForVersion && Path.GetFileName(fileName) == "AOS.bin")
            {
                response = false;
            }
            return response;
        }

        /// <summary>
        /// Raw info.upd bytes from the last check that found files. Each check resets it to null
        /// first, and DownloadFiles parses it again.
        /// </summary>
        private byte[] CurrentInfoFile = null;
        /// <summary>
        /// Files already on the device with their CRC32, set by the caller. While it is null, every
        /// file of a CRC-checked package counts as needed.
        /// </summary>
        public List<DeviceCommunication.DeviceCommunication.ReportLineData> Report;

        /// <summary>
        /// Returns true when the file must be downloaded. For ObnovelSuiteRT in OBD mode with prt
        /// "P1", only names starting "OBD_P1" pass. In BOOT mode the name must start with "BOOT"
        /// and the full path must be listed in CRPs. Passing files are then checked by CRC32
        /// against Report for the AOS-family and RT packages, or by MD5 against the file on disk
        /// for all others.
        /// </summary>
        private bool CheckFileAttributeToDownload(string fileName, string MD5, uint CRC32)
        {
            bool response = false;
            bool downloadThisFile = true;
            if (CheckFileName())
            {
                if (communicationMode == "OBD")
                {
                    if (!Path.GetFileName(fileName).StartsWith(string.Format("{0}_{1}", communicationMode, prt)))
                    {
                        downloadThisFile = false;
                    }
                }
                else if (communicationMode == "BOOT")
                {
                    if (!Path.GetFileName(fileName).StartsWith(communicationMode))
                    {
                        downloadThisFile = false;
                    }
                    else if (!CRPs.Contains(fileName))
                    {
                        downloadThisFile = false;
                    }
                }
            }

            if (downloadThisFile)
            {
                switch (package)
                {
                    //SN packages
                    case "AOSFW":
                        response = VerifyCRC32ToCheckDownload(fileName, CRC32);
                        break;
                    case "AOS":
                        response = VerifyCRC32ToCheckDownload(fileName, CRC32);
                        break;
                    case "AOSFiles":
                        response = VerifyCRC32ToCheckDownload(fileName, CRC32);
                        break;
                    case "ObnovelSuiteRT":
                        response = VerifyCRC32ToCheckDownload(fileName, CRC32);
                        break;
                    default:
                        response = VerifyingMD5ToCheckDownload(fileName, MD5);
                        break;
                }
            }
            return response;
        }

        /// <summary>
        /// Matches by file name only, ignoring folders, and the first match decides. Example:
        /// Report has "AOS.bin" with CRC 0x1234. A remote "fw/AOS.bin" with 0x1234 returns false,
        /// and with any other CRC it returns true. A file absent from Report returns true.
        /// </summary>
        private bool VerifyCRC32ToCheckDownload(string fileName, uint CRC32)
        {
            if (Report == null)
            {
                return true;
            }
            bool response = false;
            bool findFile = false;

            foreach (ReportLineData data in Report)
            {
                if (Path.GetFileName(fileName) == Path.GetFileName(data.Name))
                {
                    findFile = true;
                    if (CRC32 == data.CRC32)
                    {
                        break;
                    }
                    else
                    {
                        response = true;
                        break;
                    }
                }
            }
            if (!findFile)
            {
                response = true;
            }
            return response;
        }

        /// <summary>
        /// Returns true (download needed) when the local file is missing, cannot be read, or has a
        /// different hash. MD5Comp.Compare returns true on a mismatch, so response means "differs".
        /// </summary>
        private bool VerifyingMD5ToCheckDownload(string fileName, string currentMD5)
        {
            byte[] fileInByte = null;

            bool response = false;
            string fileDirectory = string.Empty;
            MD5Comp md5Comp = new MD5Comp();

            try
            {
                fileDirectory = GetFileDirectory(fileName);
                if (File.Exists(Path.Combine(fileDirectory, fileName)))
                {
                    fileInByte = File.ReadAllBytes(Path.Combine(fileDirectory, fileName));
                    response = md5Comp.Compare(fileInByte, currentMD5);
                }
                else
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                return true;
            }

            return response;
        }
        /// <summary>
        /// Returns 0 on success, even when nothing is newer. A positive lRet from the length call
        /// means the info file exists, and the second call must then return 0. Any exception gives
        /// 9998 with thereAreFiles false. A remote version newer than local marks every file as
        /// needed. An equal version checks file by file and stops at the first needed file, and an
        /// older remote version needs nothing. ForceDownloadVersion is only ever set to true here,
        /// so the caller must initialise it.
        /// </summary>
        public int CheckFilesToDownload(ref bool thereAreFiles, ref bool ForceDownloadVersion, bool isBoot)
        {
            int lRet = -9999;
            CurrentInfoFile = null;
            thereAreFiles = false;
            string sn_nsn = DownloadSNorNSN();

            try
            {
                // Serial-number packages cannot be queried without a device. In that case lRet
                // stays -9999.
                if (device != null || sn_nsn == NSN)
                {
                    UPDWSClient updClient = new UPDWSClient(AlienGlobals.WS_URL);
                    string infoFilePath = System.IO.Path.Combine(package, "info.upd");
                    if (sn_nsn == SN)
                    {
                        string serialNumber = device.SerialNumber;
                        // A device in boot mode is identified by its boot serial number instead of
                        // its normal one.
                        if (isBoot)
                        {
                            serialNumber = device.SerialNumberBoot;
                        }
                        GetUPDLengthSNRequest request = new GetUPDLengthSNRequest()
                        {
                            sn = serialNumber,
                            package = infoFilePath,
                            signFile = new FileWS() { Name = "signFile", Data = device.Signature },
                            isBoot = isBoot,
                            fmwVersion = AlienGlobals.ConvertVersionToCheckDownload(device.BOOTVersionForUpdates)
                        };

                        lRet = updClient.GetUPDLengthSNData(request);
                    }
                    else if (sn_nsn == NSN)
                    {
                        UpdaPackageRequest request = new UpdaPackageRequest()
                        {
                            package = infoFilePath
                        };
                        lRet = updClient.GetUPDLengthNSNData(request);
                    }
                    // Zero or a negative length means there is no info file to fetch, and lRet is
                    // returned as it is.
                    if (lRet > 0)
                    {

                        byte[] infoFile = null;

                        if (sn_nsn == SN)
                        {
                            string serialNumber = device.SerialNumber;
                            if (isBoot)
                            {
                                serialNumber = device.SerialNumberBoot;
                            }
                            GetUPDFileSNRequest request = new GetUPDFileSNRequest()
                            {
                                sn = serialNumber,
                                package = infoFilePath,
                                signFile = new FileWS() { Name = "signFile", Data = device.Signature },
                                packageType = null,
                                isBoot = isBoot,
                                fmwVersion = AlienGlobals.ConvertVersionToCheckDownload(device.BOOTVersionForUpdates)
                            };
                            lRet = updClient.GetUPDFileSNData(request, ref infoFile);
                        }
                        else if (sn_nsn == NSN)
                        {
                            UpdaPackageRequest request = new UpdaPackageRequest()
                            {
                                package = infoFilePath
                            };
                            lRet = updClient.GetUPDFileNSNData(request, ref infoFile);
                        }
                        // lRet is reused: from here on, 0 means the info file arrived and then
                        // that it parsed.
                        if (lRet == 0)
                        {
                            lRet = updClient.ParseInfoFile(infoFile);

                            if (lRet == 0 && updClient.info_file != null)
                            {
                                int myVersion = AlienGlobals.ConvertVersionToCheckDownload(version);
                                // int.Parse throws on a non-numeric Version, and the catch below
                                // turns that into 9998.
                                int infoFileVersion = int.Parse(updClient.info_file.Version);
                                if (myVersion < infoFileVersion)
                                {
                                    //Controllo per la forza del download
                                    if (ForceDownload(infoFileVersion, myVersion))
                                    {
                                        ForceDownloadVersion = true;
                                    }
                                    thereAreFiles = true;
                                }
                                else if (!CheckJustVersion() && myVersion == infoFileVersion)
                                {
                                    for (int i = 0; i < updClient.info_file.FilesList.Count && !thereAreFiles; i++)
                                    {
                                        if (CheckSpecificFile(updClient.info_file.FilesList[i].PathFileName, (myVersion < infoFileVersion)))
                                        {
                                            thereAreFiles = CheckFileAttributeToDownload(updClient.info_file.FilesList[i].PathFileName, updClient.info_file.FilesList[i].MD5, updClient.info_file.FilesList[i].CRC32);
                                        }
                                    }

                                }
                            }
                        }
                        // Only a check that found something keeps the info file, so DownloadFiles
                        // has nothing to parse after an up-to-date check.
                        if (thereAreFiles)
                        {
                            CurrentInfoFile = infoFile;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                thereAreFiles = false;
                lRet = 9998;
            }
            return lRet;
        }

        /// <summary>
        /// currentVersion is the remote version. Only ObnovelSuiteSetup can be forced, when it is
        /// at least 3 ahead: local 100 and remote 103 gives true, while remote 102 gives false.
        /// </summary>
        public bool ForceDownload(int currentVersion, int myVersion)
        {
            switch (package)
            {
                //NSN packages
                case "ObnovelSuiteSetup":
                    if (currentVersion - myVersion >= 3)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Needs CurrentInfoFile from an earlier successful check. A newer remote version fetches
        /// every listed file. Otherwise only files that fail the CRC/MD5 check are fetched, and
        /// AOS.bin is skipped. Returns 0 when all fetched files were stored. Otherwise it returns
        /// the first failing code, or -9998 if a path escapes its folder or anything throws.
        /// </summary>
        public int DownloadFiles(string caller, bool isBoot)
        {
            int lRet = -9999;
            string sn_nsn = DownloadSNorNSN();
            try
            {
                if (device != null || sn_nsn == NSN)
                {
                    UPDWSClient updClient = new UPDWSClient(AlienGlobals.WS_URL);
                    if (sn_nsn == SN)
                    {
                        updClient.AddFileToUpload("signFile", new FileToUpload("signFile", device.Signature));
                    }
                    // This parse result also seeds lRet, and the frame loop and the per-file break
                    // both depend on lRet being 0.
                    lRet = updClient.ParseInfoFile(CurrentInfoFile);

                    if (lRet == 0 && updClient.info_file != null)
                    {
                        int myVersion = AlienGlobals.ConvertVersionToCheckDownload(version);
                        int infoFileVersion = int.Parse(updClient.info_file.Version);
                        bool myVersionIsLess = false;
                        if (myVersion < infoFileVersion)
                        {
                            myVersionIsLess = true;
                        }
                        int fileProgress = 0;
                        downloadedFiles = new List<DownloadedFiles>();
                        // A file that is not needed leaves lRet unchanged, so the loop moves on to
                        // the next file.
                        foreach (Obnovel.PWG4.WS.Client.Clients.UPDWSClient.s_UPDFILEINFO customFile in updClient.info_file.FilesList)
                        {
                            if (myVersionIsLess || CheckFileAttributeToDownload(customFile.PathFileName, customFile.MD5, customFile.CRC32))
                            {
                                if (CheckSpecificFile(customFile.PathFileName, myVersionIsLess))
                                {
                                    bool isOK = false;
                                    long FrameSize = 1000000;//1 MB
                                    int Pos = 0;
                                    int Last = 0;
                                    // The buffer has the size from the info file, and chunked
                                    // requests fill it in place between Pos and Last.
                                    byte[] bData = new byte[customFile.Size];
                                    string packageFilePath = System.IO.Path.Combine(updClient.info_file.Prod, customFile.Type, customFile.PathFileName);
                                    bool downloadInPackages = this.DownloadInPackages();

                                    if (caller == AlienGlobals.DESTINATION_LONG_OPERATION_HELPER) AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_PROGRESSBAR", AlienGlobals.GetTranslation("IDS_DOWNLOADING_UPDATE"), !downloadInPackages, Pos, customFile.Size);
                                    if (caller == AlienGlobals.DESTINATION_LONG_OPERATION_HELPER) AlienGlobals.longOperationHelper.UpdateText(string.Format(AlienGlobals.GetTranslation("IDS_DOWNLOADING_FILE"), Path.GetFileName(customFile.PathFileName)));
                                    else AlienGlobals.connectDeviceEvent.UpdateText(string.Format(AlienGlobals.GetTranslation("IDS_DOWNLOADING_FILE"), Path.GetFileName(customFile.PathFileName)));

                                    if (downloadInPackages)
                                    {
                                        while ((Last < customFile.Size) && (lRet == 0))
                                        {
                                            // Each frame is at most 1,000,000 bytes. A
                                            // 2,500,000-byte file is fetched as [0,1,000,000),
                                            // [1,000,000,2,000,000) and [2,000,000,2,500,000). A
                                            // zero-size file runs no frames.
                                            int Length = ((long)Last + FrameSize) < customFile.Size ? (int)FrameSize : (int)(customFile.Size - Last);

                                            Last = Pos + Length;

                                            if (sn_nsn == SN)
                                            {
                                                string serialNumber = device.SerialNumber;
                                                if (isBoot)
                                                {
                                                    serialNumber = device.SerialNumberBoot;
                                                }
                                                GetUPDFileSNRequest request = new GetUPDFileSNRequest()
                                                {
                                                    sn = serialNumber,
                                                    package = packageFilePath,
                                                    signFile = new FileWS() { Name = "signFile", Data = device.Signature },
                                                    packageType = "AOSFW",
                                                    isBoot = isBoot,
                                                    fmwVersion = AlienGlobals.ConvertVersionToCheckDownload(device.BOOTVersionForUpdates)
                                                };
                                                lRet = updClient.GetUPDFileSNPackages(request, ref bData, Pos, Last);
                                            }
                                            else if (sn_nsn == NSN)
                                            {
                                                UpdaPackageRequest request = new UpdaPackageRequest()
                                                {
                                                    package = packageFilePath
                                                };
                                                lRet = updClient.GetUPDFileNSNPackages(request, ref bData, Pos, Last);
                                            }

                                            Pos = Last;
                                            if (caller == AlienGlobals.DESTINATION_LONG_OPERATION_HELPER) AlienGlobals.longOperationHelper.UpdateProgressBar(Pos);
                                        }

                                        // Chunked files must arrive at exactly the declared size.
                                        // Single-request files only need a non-null buffer.
                                        isOK = lRet == 0 && bData != null && bData.Length == customFile.Size;
                                    }
                                    else
                                    {
                                        if (sn_nsn == SN)
                                        {
                                            string serialNumber = device.SerialNumber;
                                            if (isBoot)
                                            {
                                                serialNumber = device.SerialNumberBoot;
                                            }
                                            GetUPDFileSNRequest request = new GetUPDFileSNRequest()
                                            {
                                                sn = serialNumber,
                                                package = packageFilePath,
                                                signFile = new FileWS() { Name = "signFile", Data = device.Signature },
                                                packageType = "AOSFW",
                                                isBoot = isBoot,
                                                fmwVersion = AlienGlobals.ConvertVersionToCheckDownload(device.BOOTVersionForUpdates)
                                            };
                                            lRet = updClient.GetUPDFileSNData(request, ref bData);
                                        }
                                        else if (sn_nsn == NSN)
                                        {
                                            UpdaPackageRequest request = new UpdaPackageRequest()
                                            {
                                                package = packageFilePath
                                            };

                                            lRet = updClient.GetUPDFileNSNData(request, ref bData);
                                        }

                                        isOK = lRet == 0 && bData != null;
                                    }

                                    if (isOK)
                                    {
                                        string fileDirectory = GetFileDirectory(customFile.PathFileName);

                                        // With no target folder the file is silently not stored,
                                        // and lRet stays 0.
                                        if (!string.IsNullOrEmpty(fileDirectory))
                                        {
                                            if (!CurrentPackageSaveFileOnDisk())
                                            {
                                                downloadedFiles.Add(new DownloadedFiles(bData, customFile.PathFileName));

                                                lRet = 0;
                                            }
                                            else
                                            {
                                                string targetPath = System.IO.Path.Combine(fileDirectory, customFile.PathFileName);
                                                // Refuses info-file paths that resolve outside the
                                                // target folder, such as ones containing "..".
                                                if (IsPathInsideDirectory(fileDirectory, targetPath))
                                                {
                                                    // For a file with no folder part, GetDirectoryName
                                                    // returns an empty string and the target folder
                                                    // itself is checked.
                                                    if (!Directory.Exists(Path.Combine(fileDirectory, Path.GetDirectoryName(customFile.PathFileName))))
                                                    {
                                                        Directory.CreateDirectory(Path.Combine(fileDirectory, Path.GetDirectoryName(customFile.PathFileName)));
                                                    }

                                                    System.IO.File.WriteAllBytes(targetPath, bData);

                                                    lRet = 0;
                                                }
                                                else
                                                {
                                                    lRet = -9998;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // fileProgress++ passes the count before incrementing it, so the first
                            // file reports 0.
                            if (caller == AlienGlobals.DESTINATION_LONG_OPERATION_HELPER) AlienGlobals.longOperationHelper.UpdateProgressBar(fileProgress++);
                            // The first file that fails ends the download with its code.
                            if (lRet != 0) break;
                        }

                        if (caller == AlienGlobals.DESTINATION_LONG_OPERATION_HELPER) AlienGlobals.longOperationHelper.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                lRet = -9998;
                if (caller == AlienGlobals.DESTINATION_LONG_OPERATION_HELPER) AlienGlobals.longOperationHelper.Close();
            }
            return lRet;
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares them case-insensitively as prefixes.
        /// The trailing separator stops "C:\Upd" from accepting "C:\Updates\x". "C:\Upd\..\x.dll"
        /// resolves to "C:\x.dll" and fails the check.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDirectory, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads only when the check returned 0 and found files, so an up-to-date package
        /// returns 0 with nothing downloaded.
        /// </summary>
        public int CheckAndDownload(string caller, bool isBoot)
        {
            AlienGlobals.LastFunction = System.Reflection.MethodBase.GetCurrentMethod().Name;
            int lRet = -9999;
            try
            {
                bool ThereAreFilesToDownload = false;
                bool ForceDownloadVersion = false;
                lRet = CheckFilesToDownload(ref ThereAreFilesToDownload, ref ForceDownloadVersion, isBoot);
                if (lRet == 0)
                {
                    if (ThereAreFilesToDownload)
                    {
                        lRet = DownloadFiles(caller, isBoot);
                    }
                }
            }
            catch (Exception ex)
            {
                lRet = -9998;
            }
            return lRet;
        }

        /// <summary>
        /// Only the check step. The force flag it computes is discarded, and CurrentInfoFile is
        /// left ready for DownloadCheckedFiles on this same instance.
        /// </summary>
        public int CheckIfThereAreFilesToDownload(string caller, ref bool thereAreFilesToDownload, bool isBoot)
        {
            AlienGlobals.LastFunction = System.Reflection.MethodBase.GetCurrentMethod().Name;
            int lRet = -9999;
            bool ForceDownloadVersion = false;
            try
            {
                lRet = CheckFilesToDownload(ref thereAreFilesToDownload, ref ForceDownloadVersion, isBoot);
            }
            catch (Exception ex)
            {
                thereAreFilesToDownload = false;
            }
            return lRet;
        }

        /// <summary>
        /// Must follow a CheckIfThereAreFilesToDownload call that found files on this instance,
        /// because it reads the stored info file.
        /// </summary>
        public int DownloadCheckedFiles(string caller, bool isBoot)
        {
            AlienGlobals.LastFunction = System.Reflection.MethodBase.GetCurrentMethod().Name;
            int lRet = -9999;

            try
            {
                lRet = DownloadFiles(caller, isBoot);
            }
            catch (Exception ex)
            {
                lRet = -9998;
            }
            return lRet;
        }

        /// <summary>
        /// Pairs a downloaded file's bytes with its path as listed in the info file, for packages
        /// that are not saved to disk.
        /// </summary>
        public class DownloadedFiles
        {
            public byte[] File;
            public string FileName = string.Empty;

            public DownloadedFiles(byte[] _file, string _fileName)
            {
                File = _file;
                FileName = _fileName;
            }
        }
    }
}
