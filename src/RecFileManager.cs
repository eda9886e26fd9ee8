/*
 * Finds recorded files whose time keys fall in a requested range and works out target paths for
 * their saved copies. GetRecFiles walks every ready fixed drive, ScanFoler descends two folder
 * levels under the configured recovery folder, and ScanExtension builds sorted lists of
 * date-plus-number keys. ExtractNMD or ExtractNMT then keeps the in-range entries plus one earlier
 * file checked by its header time. A shared configuration handler supplies the folder name,
 * extensions, RECID and minimum free space. The saving drive list comes from GetRedisMSInfo's
 * cache or from the local MS info ini, read through iniLoader.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using log4net;

using HAUtility;
using HAUtility.DataDefinition;
using HAUtility.Redis;
using HAUtility.Configuration;
namespace HARecFileRecoveryService
{
    /// <summary>
    /// Fixed 100-byte header at the start of an NMD file: mark at offset 0, version at 4,
    /// lastFrameTime at 12, fileSize at 16, oID at 20 and cameraName from 30 through 99.
    /// </summary>
    public class NMDHeaderInfo
    {
        public int mark;
        public char[] version;
        public int lastFrameTime;
        public int fileSize;
        public char[] oID;
        public char[] cameraName;

        public NMDHeaderInfo()
        {
            this.version = new char[8];
            this.oID = new char[10];
            this.cameraName = new char[70];
        }

        /// <summary>
        /// Fills the fields by offset. BlockCopy counts bytes, so each char array receives exactly
        /// its Length in bytes (8, 10 and 70). Any exception, such as src being shorter than 100
        /// bytes, returns false and leaves the fields partly set.
        /// </summary>
        public bool Parsing(byte[] src)
        {

            try
            {
                this.mark = BitConverter.ToInt32(src, 0);
                System.Buffer.BlockCopy(src, 4, this.version, 0, this.version.Length);
                this.lastFrameTime = BitConverter.ToInt32(src, 12);
                this.fileSize = BitConverter.ToInt32(src, 16);
                System.Buffer.BlockCopy(src, 20, this.oID, 0, this.oID.Length);
                System.Buffer.BlockCopy(src, 30, this.cameraName, 0, this.cameraName.Length);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Treats Seconds as a count of seconds from the Unix epoch and returns a UTC DateTime; for
        /// example, 86400 gives exactly one day after the epoch.
        /// </summary>
        public static DateTime Time_tToDateTime(uint Seconds)
        {
            Double seconds = Convert.ToDouble(Seconds);
            DateTime t = (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddSeconds(seconds);
            return t;
        }
    }

    /// <summary>
    /// Tail record of an NMT file: six ints read from the 40 bytes at TAIL_POSITION. Parsing does
    /// not fill reserved.
    /// </summary>
    public class NMTHeaderInfo
    {
        public int file_size;
        public int end_mark;
        public int end_time_high;
        public int end_time_low;
        public int sec_header_pos;
        public int sec_header_size;
        public int[] reserved;

        /// <summary>
        /// META_FILE_LENGTH is 300 × 1024 × 1024 = 314,572,800 bytes and SEC_LENGTH is 10 × 1024 ×
        /// 1024 = 10,485,760. TAIL_POSITION is 314,572,760, so the 40-byte tail ends exactly at
        /// byte META_FILE_LENGTH.
        /// </summary>
        public static int META_FILE_LENGTH = (30 * 10) * 1024 * 1024;
        public static int SEC_LENGTH = (1 * 10) * 1024 * 1024;
        public static int TAIL_POSITION = META_FILE_LENGTH - 40;

        public NMTHeaderInfo()
        {
            this.reserved = new int[4];
        }

        /// <summary>
        /// Reads the six ints from offsets 0, 4, 8, 12, 16 and 20. src needs at least 24 bytes,
        /// otherwise BitConverter throws and the result is false.
        /// </summary>
        public bool Parsing(byte[] src)
        {
            try
            {
                this.file_size = BitConverter.ToInt32(src, 0);
                this.end_mark = BitConverter.ToInt32(src, 4);
                this.end_time_high = BitConverter.ToInt32(src, 8);
                this.end_time_low = BitConverter.ToInt32(src, 12);
                this.sec_header_pos = BitConverter.ToInt32(src, 16);
                this.sec_header_size = BitConverter.ToInt32(src, 20);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static DateTime Time_tToDateTime(uint Seconds)
        {
            Double seconds = Convert.ToDouble(Seconds);
            DateTime t = (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddSeconds(seconds);
            return t;
        }
    }

    /// <summary>
    /// One scanned file. merge is the sort and range key: the date folder name followed by the last
    /// nine characters of the file name. file is the full path.
    /// </summary>
    public class FileScanInfo
    {
        public string merge = "";
        public string file = "";
    }


    public class RecFileManager
    {
        //---------------------------------------------------------------------------------
        // static properties
        //---------------------------------------------------------------------------------

        public static readonly RecFileManager Inst = new RecFileManager();
        private readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //---------------------------------------------------------------------------------
        // members
        //---------------------------------------------------------------------------------

        private RecoveryConfigurationHandler _recoveryConfigHandler = null;

        /// <summary>
        /// Extension names that ScanFoler compares case-insensitively to choose NMD or NMT
        /// extraction.
        /// </summary>
        private class EXTENSIONLIST
        {
            public static readonly string NMD = "nmd";
            public static readonly string NMT = "nmt";

            public EXTENSIONLIST() { }
        }

        /// <summary>
        /// Comma-separated drive list last fetched by GetRedisMSInfo. While it is empty,
        /// GetRSDataRootDirvers reads the local MS info ini instead.
        /// </summary>
        private string RSDataRootDirvers = string.Empty;

        //---------------------------------------------------------------------------------
        // methods
        //---------------------------------------------------------------------------------

        public RecFileManager()
        {
            // The configuration is loaded here, and the singleton Inst keeps using it for the
            // folder name, extensions, RECID and minimum free space.
            _recoveryConfigHandler = RecoveryConfigurationHandler.GetInstance();
            _recoveryConfigHandler.Load(false);
        }


        /// <summary>
        /// Writes Y or N to HAFailBack in the RECORD_CONFIG section of the record config ini.
        /// Failures are only logged, so callers get no sign of them.
        /// </summary>
        public void SetRecoveryCompleted(bool isCompleted)
        {

            try
            {
                iniLoader ini = new iniLoader(HAEnvironment.PATH_RECORDCONFIG);
                string strVal = "N";
                if (isCompleted)
                    strVal = "Y";
                ini.Set("RECORD_CONFIG", "HAFailBack", strVal);
                LOG.Debug("[RecFileManager][SetRecoveryCompleted] Record_Config - HAFailBack : " + strVal);
            }
            catch (Exception e)
            {
                LOG.Debug("[RecFileManager][SetRecoveryCompleted] Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Appends one line to the recovery-completed list in UTF-8; FileMode.Append creates the
        /// file if it is missing. Errors are logged, and the finally block still closes both
        /// streams.
        /// </summary>
        public void WriteRecoveriedFilePath(string recoveryCompletedFilePath)
        {
            FileStream fs = null;
            StreamWriter sw = null;

            try
            {
                fs = new FileStream(HAEnvironment.PATH_RECOVERY_COMPLETED, FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(fs, Encoding.UTF8);

                sw.WriteLine(recoveryCompletedFilePath);
                sw.Flush();
                LOG.Debug("[RecFileManager][WriteRecoveriedFilePath] RecoveryCompleted : " + recoveryCompletedFilePath);

            }
            catch (Exception e)
            {
                LOG.Debug("[RecFileManager][WriteRecoveriedFilePath] Exception : " + e.Message);
                return;
            }
            finally
            {
                if (sw != null) sw.Close();
                if (fs != null) fs.Close();
                if (fs != null) fs.Dispose();
                if (sw != null) sw.Dispose();
            }
        }

        public void GetRedisMSInfo(string redisAddress, int redisPort, string targetAddress)
        {
            // Clearing first means any failure below leaves the cache empty, so later lookups fall
            // back to the local ini.
            this.RSDataRootDirvers = string.Empty;
            try
            {
                // Reads the MS info file stored under targetAddress plus FILENAME_MSINFO from
                // Redis and writes it to a temporary ini in HA_HOME_PATH. It then takes
                // Record/RecoveryDrive from that file and deletes the file.
                RedisFileManager redis = new RedisFileManager();
                redis.Start(redisAddress, redisPort);
                RedisFileData data = redis.Read(targetAddress + HAEnvironment.FILENAME_MSINFO);
                LOG.Debug("[RecFileManager][GetRedisMSInfo] FileRead : " + HAEnvironment.FILENAME_MSINFO);

                string fileName = "recoveryTemp.ini";
                string destpath = String.Format("{0}\\{1}", HAEnvironment.HA_HOME_PATH, fileName);

                RedisFileManager.WriteFileToDisk(data, destpath);
                LOG.Debug("[RecFileManager][GetRedisMSInfo] WriteFileToDisk : " + destpath);

                System.Threading.Thread.Sleep(10);


                iniLoader ini = new iniLoader(destpath);
                LOG.Debug("[RecFileManager][GetRedisMSInfo] Get(SECTION.RECORD, KEY.RECOVERY_DEVICE) : Record:RecoveryDrive");
                // A missing key comes back as an empty string, because iniLoader.Get passes an
                // empty default.
                string recovery_dirvers = ini.Get("Record", "RecoveryDrive");
                this.RSDataRootDirvers = recovery_dirvers.Trim();
                ini.RemoveFile();

                ini = null;
                data = null;
                LOG.Debug("[RecFileManager][GetRedisMSInfo] Drivers : " + this.RSDataRootDirvers);
            }
            catch (System.Exception e)
            {
                LOG.Debug("[RecFileManager][GetRedisMSInfo] Exception : " + e.Message);
                this.RSDataRootDirvers = string.Empty;
            }
        }
        /// <summary>
        /// Returns the cached Redis drive list when it is set. Otherwise it reads and trims
        /// RecoveryDrive from the local MS info ini; that value is not cached, so each call rereads
        /// the file.
        /// </summary>
        public string GetRSDataRootDirvers()
        {
            if (!string.IsNullOrEmpty(this.RSDataRootDirvers))
                return this.RSDataRootDirvers;
            
            
            iniLoader ini = new iniLoader(HAEnvironment.PATH_MSINFO);
            string recovery_dirvers = ini.Get("Record", "RecoveryDrive");
            recovery_dirvers = recovery_dirvers.Trim();

            return recovery_dirvers;
        }

        /// <summary>
        /// Tests whether the header's last-frame time lies in the inclusive range lSTime to lETime.
        /// The time is written as year, month, day, hour, minute and second digits (4+2+2+2+2+2)
        /// plus three zeros, giving a 17-digit number in the same form as the merge keys. A file
        /// that cannot be opened gives false.
        /// </summary>
        public bool IsValiedNMD(string path, long lSTime, long lETime)
        {
            FileStream fs = null;
            BinaryReader br = null;

            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                br = new BinaryReader(fs);
            }
            catch (Exception e)
            {
                LOG.Debug("[RecFileManager][IsIncludeRecFile] Exception : " + e.Message);
                return false;
            }

            // Only the first 100 bytes, the header, are read. A shorter file leaves the rest of
            // the buffer zero, and parsing still succeeds.
            byte[] buffers = new byte[100];
            br.Read(buffers, 0, buffers.Length);

            if (fs != null)
            {
                fs.Flush();
                fs.Close();
                fs = null;
            }


            if (br != null)
            {
                br.Close();
                br = null;
            }


            NMDHeaderInfo info = new NMDHeaderInfo();

            if (!info.Parsing(buffers))
            {
                LOG.Debug("[RecFileManager][IsIncludeRecFile] RecFileHeaderInfo Pasing Fail");
                return false;
            }

            System.DateTime dt = NMDHeaderInfo.Time_tToDateTime((UInt32)info.lastFrameTime);
            string strDate = string.Format("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}000",
                                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

            // The 17-digit number orders the same way as the time it encodes, so plain numeric
            // comparison against the bounds works.
            long lTime = long.Parse(strDate);
            if (lTime >= lSTime && lTime <= lETime)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same range test as IsValiedNMD, but it uses end_time_high from the 40-byte tail at
        /// TAIL_POSITION instead of the front header.
        /// </summary>
        public bool IsValiedNMT(string path, long lSTime, long lETime)
        {
            FileStream fs = null;
            BinaryReader br = null;

            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Seeking past the end of a shorter file does not throw; the read then gets no
                // bytes and the buffer stays zero.
                fs.Seek(NMTHeaderInfo.TAIL_POSITION, SeekOrigin.Begin);
                br = new BinaryReader(fs);
            }
            catch (Exception e)
            {
                LOG.Debug("[RecFileManager][IsIncludeRecFile] Exception : " + e.Message);
                return false;
            }

            byte[] buffers = new byte[40];
            br.Read(buffers, 0, buffers.Length);

            if (fs != null)
            {
                fs.Flush();
                fs.Close();
                fs = null;
            }


            if (br != null)
            {
                br.Close();
                br = null;
            }


            NMTHeaderInfo info = new NMTHeaderInfo();

            if (!info.Parsing(buffers))
            {
                LOG.Debug("[RecFileManager][IsIncludeRecFile] RecFileHeaderInfo Pasing Fail");
                return false;
            }

            System.DateTime dt = NMTHeaderInfo.Time_tToDateTime((UInt32)info.end_time_high);
            string strDate = string.Format("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}000",
                                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

            long lTime = long.Parse(strDate);
            if (lTime >= lSTime && lTime <= lETime)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds each top-level file of DateFolder with the given extension when its name has more
        /// than nine characters and both the folder name and the name's last nine characters parse
        /// as long. Example: folder 12345678 and file cam_987654321.nmd give merge
        /// 12345678987654321. The whole list, including entries from earlier calls, is re-sorted,
        /// so after the last call it is ordered by merge.
        /// </summary>
        public void ScanExtension(string extension, string DateFolder, ref List<FileScanInfo> scanFileList)
        {
            // GetFileNameWithoutExtension yields the last path component, which is the date
            // folder's own name.
            string dateFolderName = Path.GetFileNameWithoutExtension(DateFolder);

            string findPattern = string.Format("*.{0}", extension);
            string[] findFiles = Directory.GetFiles(DateFolder, findPattern, SearchOption.TopDirectoryOnly);

            foreach (string f in findFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(f);
                // Names of nine characters or fewer are skipped.
                if (fileName.Length <= 9) continue; 

                string mergeFileName = fileName.Substring(fileName.Length - 9);

                try
                {
                    // The parsed values are discarded. The parse only filters out non-numeric
                    // folder names and suffixes, and such files are skipped.
                    long lDateFolderName = long.Parse(dateFolderName);
                    long lMergeFileName = long.Parse(mergeFileName);
                }
                catch { continue; }

                FileScanInfo info = new FileScanInfo();
                info.merge = dateFolderName + fileName.Substring(fileName.Length - 9);
                info.file = f;
                string print = "(" + info.merge + ")";
                LOG.Debug("[HARecFileRecovery][RecFileManager][ScanExtension] AddNewFile : " + print); 
                scanFileList.Add(info);
            }

            // String comparison of merge keys matches numeric order only when the keys have equal
            // length, as 17-digit keys do.
            scanFileList.Sort((FileScanInfo a, FileScanInfo b) =>
            {
                return a.merge.CompareTo(b.merge);
            });
        }

        /// <summary>
        /// Same filter and key as ScanExtension, fixed to the nmd extension and without per-file
        /// logging.
        /// </summary>
        public void ScanNMD(string DateFolder, ref List<FileScanInfo> NMDList)
        {
            string dateFolderName = Path.GetFileNameWithoutExtension(DateFolder);

            string findPattern = string.Format("*.{0}", EXTENSIONLIST.NMD);
            string[] findFiles = Directory.GetFiles(DateFolder, findPattern, SearchOption.TopDirectoryOnly);

            foreach (string f in findFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(f);
                if (fileName.Length <= 9) continue;

                string mergeFileName = fileName.Substring(fileName.Length - 9);
                try
                {
                    long lDateFolderName = long.Parse(dateFolderName);
                    long lMergeFileName = long.Parse(mergeFileName);
                }
                catch { continue; }

                FileScanInfo info = new FileScanInfo();
                info.merge = dateFolderName + fileName.Substring(fileName.Length - 9);
                info.file = f;
                NMDList.Add(info);
            }

            NMDList.Sort((FileScanInfo a, FileScanInfo b) =>
            {
                return a.merge.CompareTo(b.merge);
            });
        }

        /// <summary>
        /// Same filter and key as ScanNMD, for the nmt extension.
        /// </summary>
        public void ScanNMT(string DateFolder, ref List<FileScanInfo> NMTList)
        {
            string dateFolderName = Path.GetFileNameWithoutExtension(DateFolder);

            string findPattern = string.Format("*.{0}", EXTENSIONLIST.NMT);
            string[] findFiles = Directory.GetFiles(DateFolder, findPattern, SearchOption.TopDirectoryOnly);

            foreach (string f in findFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(f);
                if (fileName.Length <= 9) continue;

                string mergeFileName = fileName.Substring(fileName.Length - 9);
                try
                {
                    long lDateFolderName = long.Parse(dateFolderName);
                    long lMergeFileName = long.Parse(mergeFileName);
                }
                catch { continue; }

                FileScanInfo info = new FileScanInfo();
                info.merge = dateFolderName  + mergeFileName;
                info.file = f;
                NMTList.Add(info);
            }

            NMTList.Sort((FileScanInfo a, FileScanInfo b) =>
            {
                return a.merge.CompareTo(b.merge);
            });
        }

        /// <summary>
        /// Expects NMDList sorted by merge. Each entry whose key is in the inclusive range is
        /// appended in list order. prev keeps the last entry seen before the first in-range one; if
        /// no entry is in range, it ends as the list's last entry. That single file is added only
        /// when its header time is in range, and it goes to index 0 of the whole recFileList, ahead
        /// of entries from earlier calls too.
        /// </summary>
        public void ExtractNMD(long lSTime, long lETime, List<FileScanInfo> NMDList, ref RecFileInfoList recFileList)
        {
            string prev = "";
            bool isFound = false;

            foreach (FileScanInfo t in NMDList)
            {
                long checkTime = long.Parse(t.merge);
                if (checkTime >= lSTime && checkTime <= lETime)
                {
                    isFound = true;
                    FileInfo info = new FileInfo(t.file);
                    RecFileInfo rInfo = new RecFileInfo();
                    rInfo.standbyName = info.FullName;
                    rInfo.fileSize = info.Length;
                    recFileList.Add(rInfo);
                }
                else if (isFound == false)
                {
                    prev = t.file;
                }
            }

            if (string.IsNullOrEmpty(prev) == false)
            {
                if (IsValiedNMD(prev, lSTime, lETime))
                {
                    FileInfo info = new FileInfo(prev);
                    RecFileInfo rInfo = new RecFileInfo();
                    rInfo.standbyName = info.FullName;
                    rInfo.fileSize = info.Length;
                    recFileList.Insert(0, rInfo);
                }
            }
        }
        
        /// <summary>
        /// Same selection as ExtractNMD, with the earlier file checked through IsValiedNMT.
        /// </summary>
        public void ExtractNMT(long lSTime, long lETime, List<FileScanInfo> NMTList, ref RecFileInfoList recFileList)
        {
            string prev = "";
            bool isFound = false;

            foreach (FileScanInfo t in NMTList)
            {
                long checkTime = long.Parse(t.merge);

                if (checkTime >= lSTime && checkTime <= lETime)
                {
                    isFound = true;
                    FileInfo info = new FileInfo(t.file);
                    RecFileInfo rInfo = new RecFileInfo();
                    rInfo.standbyName = info.FullName;
                    rInfo.fileSize = info.Length;
                    recFileList.Add(rInfo);
                }
                else if (isFound == false)
                {
                    prev = t.file;
                }
            }

            if (string.IsNullOrEmpty(prev) == false)
            {
                if (IsValiedNMT(prev, lSTime, lETime))
                {
                    FileInfo info = new FileInfo(prev);
                    RecFileInfo rInfo = new RecFileInfo();
                    rInfo.standbyName = info.FullName;
                    rInfo.fileSize = info.Length;
                    recFileList.Insert(0, rInfo);
                }
            }
            
        }

        /// <summary>
        /// Searches drive letter + ":\" + RECVERY_FOLDER_NAME; for example, drive D gives D:\
        /// followed by the folder name. Each subfolder's date folders are scanned once per
        /// configured extension, and matches are added to recFileList. A missing recovery folder,
        /// or one with no subfolders, adds nothing.
        /// </summary>
        public void ScanFoler(string drive, string sTime, string eTime, ref RecFileInfoList recFileList)
        {

            string RecordPath = drive + @":\" + this._recoveryConfigHandler.RECVERY_FOLDER_NAME;

            if (!Directory.Exists(RecordPath))
            {
                return;
            }

            // Non-numeric times make long.Parse throw; the exception is not caught here or in
            // GetRecFiles.
            long lSTime = long.Parse(sTime);
            long lETime = long.Parse(eTime);

            string[] findFolders = Directory.GetDirectories(RecordPath, "*", SearchOption.TopDirectoryOnly);

            if (findFolders.Length <= 0)
            {
                string print = "(" + RecordPath  + ")" + "There is no files." ;
                LOG.Debug("[HARecFileRecovery][RecFileManager][ScanFoler] Exception : " + print);
                return;
            }

            foreach (string f in findFolders)
            {
                string[] findDateFolders = Directory.GetDirectories(f, "*", SearchOption.TopDirectoryOnly);

                if (findDateFolders.Length > 0)
                {
                    // RECFILE_EXTENSION is a comma list whose entries are trimmed. Only nmd and
                    // nmt, in any case, lead to extraction; other extensions are scanned but their
                    // results are dropped.
                    string[] extensions = this._recoveryConfigHandler.RECFILE_EXTENSION.Split(',');
                    for (int ext = 0; ext < extensions.Length; ext++)
                    {
                        // A fresh list is used per extension and subfolder, so keys never mix
                        // across extensions or subfolders.
                        List<FileScanInfo> scanFileList = new List<FileScanInfo>();
                        string extension = extensions[ext].Trim();

                        foreach (string df in findDateFolders)
                        {
                            ScanExtension(extension, df, ref scanFileList);
                        }

                        // Reversed bounds are swapped; for example, 500 and 100 become the range
                        // 100 to 500. After the first swap, this check is false.
                        if (lSTime > lETime)
                        {
                            long t = lSTime;
                            lSTime = lETime;
                            lETime = t;
                        }

                        if (string.Compare(EXTENSIONLIST.NMD, extension, true) == 0)
                        {
                            ExtractNMD(lSTime, lETime, scanFileList, ref recFileList);
                        }
                        else if (string.Compare(EXTENSIONLIST.NMT, extension, true) == 0)
                        {
                            ExtractNMT(lSTime, lETime, scanFileList, ref recFileList);
                        }

                        scanFileList.Clear();
                        scanFileList = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when either date is empty. Otherwise it returns a list, possibly empty,
        /// built from every ready fixed drive in DriveInfo order, passing only the drive letter on.
        /// </summary>
        public RecFileInfoList GetRecFiles(RecoveryInfo recovery)
        {
            RecFileInfoList recFileList = new RecFileInfoList();

            if (string.IsNullOrEmpty(recovery.sDate))
            {
                return null;
            }

            if (string.IsNullOrEmpty(recovery.eDate))
            {
                return null;
            }

            DriveInfo[] info = DriveInfo.GetDrives();
            foreach (DriveInfo d in info)
            {
                if (d.IsReady && d.DriveType == DriveType.Fixed)
                {
                    ScanFoler(d.Name.Substring(0, 1), recovery.sDate, recovery.eDate, ref recFileList);
                }
            }




            return recFileList;
        }

        /// <summary>
        /// Replaces the first character (the drive letter) with c and the file name with list.nme;
        /// for example, D:\rec\1\a.nmd becomes c:\rec\1\list.nme.
        /// </summary>
        public string GetDeletingPath(string fullName)
        {
            string restPath = fullName.Substring(1);

            string fullPath = "c" + restPath;

            string fileName = Path.GetFileName(fullPath);
            string changedStr = fullPath.Replace(fileName, "list.nme");
            return changedStr;

        }

        /// <summary>
        /// Moves the path onto the first saving drive with enough space and replaces the file
        /// name's first character with RECID. With drive E and RECID 7, D:\rec\1\A123.nmd becomes
        /// E:\rec\1\7123.nmd. Returns null when no drive qualifies.
        /// </summary>
        public string GetSavingFullName(string fullName)
        {
            string restPath = fullName.Substring(1);
            string saveDriver = GetSavingDriver();
            if (saveDriver == null || saveDriver == "")
            {
                return null;
            }

            string fullPath = saveDriver + restPath;

            string fileName = Path.GetFileName(fullPath);

            string changedStr = fileName.Substring(1);
            changedStr = this._recoveryConfigHandler.RECID + changedStr;
            string changedPath = fullPath.Replace(fileName, changedStr);
            return changedPath;

        }

        /// <summary>
        /// Returns the first trimmed entry of the comma-separated drive list that passes beAbleHDD.
        /// For "D, E" with D below the free-space minimum, it returns E. Empty entries are skipped,
        /// and null means no entry qualified.
        /// </summary>
        public string GetSavingDriver()
        {
            string drivers = GetRSDataRootDirvers();
            char c = ',';

            string[] vol = drivers.Split(c);
            
            foreach (string s in vol)
            {
                if (s.Trim() != "" && beAbleHDD(s.Trim()))
                {
                    return s.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the parent folder of fullName together with any missing ancestors. Returns true
        /// when the folder already exists or was created, and false, with a log line, when creation
        /// throws.
        /// </summary>
        public bool MakeFolder(string fullName)
        {
            string dirPath = Path.GetDirectoryName(fullName);

            if (!Directory.Exists(dirPath))
            {
                try
                {
                    Directory.CreateDirectory(dirPath);
                }
                catch (Exception e)
                {
                    string print = "(" + dirPath + ")" + e.Message;
                    LOG.Debug("[HARecFileRecovery][RecFileManager][MakeFoler] Exception : " + print);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// File.Delete does not throw for a file that is absent from an existing folder, so that
        /// case also returns true.
        /// </summary>
        public bool DeleteFile(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                string print = "(" + file + ")" + e.Message;
                LOG.Debug("[HARecFileRecovery][RecFileManager][DeleteFile] Exception : " + print);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the drive's total free space is at least MIN_HARD_SPACE. A name that DriveInfo
        /// rejects, or a drive that is not ready, throws and gives false.
        /// </summary>
        public bool beAbleHDD(string drive)
        {
            try
            {
                DriveInfo dInfo = new DriveInfo(drive);

                if (dInfo == null)
                {
                    return false;
                }

                if (dInfo.TotalFreeSpace < this._recoveryConfigHandler.MIN_HARD_SPACE)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                string print = "(" + drive + ")" + e.Message;
                LOG.Debug("[HARecFileRecovery][RecFileManager][beAbleHDD] Exception : " + print);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Reads and writes one ini file, whose path is fixed at construction, through the Windows
    /// GetPrivateProfileString and WritePrivateProfileString calls.
    /// </summary>
    public class iniLoader
    {
        private string m_path;

        public iniLoader(string path)
        {
            m_path = path;
        }

        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// An empty section or key becomes null. For WritePrivateProfileString, a null key removes
        /// the whole section and a null value removes the key. The API result is not checked; this
        /// returns true whatever the API reports.
        /// </summary>
        public bool Set(string section, string key, string value)
        {
            if (section == "") section = null;
            if (key == "") key = null;

            WritePrivateProfileString(section, key, value, m_path);
            return true;
        }

        /// <summary>
        /// Values are read into a 255-character buffer, so longer values come back cut short. A
        /// missing key gives the empty default.
        /// </summary>
        public string Get(string section, string key)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(255);
            GetPrivateProfileString(section, key, "", sb, 255, m_path);

            return sb.ToString();
        }

        /// <summary>
        /// Passes a null value, which makes the API remove the key.
        /// </summary>
        public bool Delete(string section, string key)
        {
            return Set(section, key, null);
        }

        /// <summary>
        /// Errors from deleting the file are ignored.
        /// </summary>
        public void RemoveFile()
        {
            try
            {
                File.Delete(m_path);
            }
            catch { }
        }
    }
}
