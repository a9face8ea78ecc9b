/*
 * Fetches files from an FTP server whose names carry a family and revision number. open lists the
 * TDF subfolder, needs two matches and saves them to the working directory, then lists PMX and
 * saves the first match under ./Template. Each listing fills m_files, a find method copies matches
 * into m_foundFiles, and OnDownloadFile streams those through the m_response, m_inStream and
 * m_outStream fields, so the steps must run in that order. Failures are rethrown with a leading
 * digit code that Program.Main turns into its exit code, and they are logged to a daily file.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Linq;


namespace PmaxSnifferMessages
{
    internal class FtpTask : Ftp
    {
        #region fields
        /// <summary>
        /// Address of the file currently being downloaded, built in OnDownloadFile by resolving a
        /// rooted remote path against the server address.
        /// </summary>
        private Uri m_uri;
        private int m_family;
        private int m_revision;

        /// <summary>
        /// Entries chosen by findTDF or findPMX, which OnDownloadFile then downloads one by one;
        /// each find call clears it first so earlier matches are not fetched again.
        /// </summary>
        private List<string> m_foundFiles = new List<string>();
        /// <summary>
        /// Lines of the most recent directory listing, replaced by each FillDirectoryList call; it
        /// can hold empty strings left by splitting on line breaks.
        /// </summary>
        private List<string> m_files = new List<string>();

        /// <summary>
        /// Resources of the download in progress; close() releases all three, and they are
        /// reassigned for every file.
        /// </summary>
        FtpWebResponse m_response   = null;
        Stream         m_inStream   = null;
        Stream         m_outStream  = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Assigns the inherited properties one by one rather than through Ftp's four-argument
        /// constructor; family and revision are the values findTDF and findPMX match against when
        /// open runs.
        /// </summary>
        public FtpTask(string uri, string folder, string userName, string password, int family, int revision  ) 
		{
			this.uri      = uri;
            this.folder   = folder;
			this.userName = userName;
			this.password = password;

            initFamilyRevision(family, revision);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Must run before open, since both find methods compare file names against these two
        /// values; the constructor calls it.
        /// </summary>
        public void initFamilyRevision(int family, int revision)
        {
            m_family = family;
            m_revision = revision;
        }

        /// <summary>
        /// Replaces the server address, folder and credentials used by every later listing and
        /// download request.
        /// </summary>
        public void initFtpTask(string uri, string folder, string userName, string password)
        {
            this.uri            = uri;
            this.folder         = folder;
            this.userName       = userName;
            this.password       = password;
        }
        #endregion

        #region Interface Methods
        /// <summary>
        /// These hide Ftp's members rather than override them, and FtpTask does not restate
        /// Iconnection, so calls made through the interface still reach Ftp's versions.
        /// </summary>
        public long write(byte[] buf, long size)
        {
            try
            {
                return 0;
            }
            catch
            {
                return -1;
            }
        }
        public long read(byte[] buf, long size)
        {
            try
            {
                return 0;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Runs only when called on an FtpTask reference, as OnDownloadFile does, and releases the
        /// shared download stream fields and response.
        /// </summary>
        public void close()
        {
            closeStream(ref m_inStream, ref m_outStream, ref m_response);
        }

        public int waitForData(long time)
        {
            return 0;
        }
        #endregion

        /// <summary>
        /// Runs the TDF step, then the PMX step only when it returned true. openTDF either returns
        /// true or throws, so a TDF failure leaves this method with its coded exception. A PMX
        /// failure is logged to a daily ftpErrorPMX file and swallowed, so the result still stays
        /// true.
        /// </summary>
        public override bool open()
        {
            bool isTDF = openTDF("TDF");

            try
            {
                if (isTDF)
                {
                    openPMX("PMX");
                }
            }

            catch (Exception ex)
            {
                string logFolder = "\\PowerMaster";
                string fileName = "ftpErrorPMX";

                // Logs go to a PowerMaster folder under the common application-data directory; if
                // that folder cannot be created, the PMX error is dropped without being logged.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                if (!Directory.Exists(path + logFolder))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(path + logFolder);
                    }
                    catch (System.Exception)
                    {
                        return isTDF;
                    }
                }

                path += logFolder;
                // One log file per calendar day, named from the prefix and today's date.
                string logFile = Path.Combine(path, fileName + DateTime.Today.ToString("yyyMMdd") + ".txt");

                if (!File.Exists(logFile))
                {
                    using (StreamWriter sw = File.CreateText(logFile))
                    {
                        sw.WriteLine(ex.Message);
                        sw.WriteLine("end");
                    }
                }

                // Every error appends its message followed by an end marker line.
                using (StreamWriter sw = File.AppendText(logFile))
                {
                    sw.WriteLine(ex.Message);
                    sw.WriteLine("end");
                }
            }

            return isTDF;
        }

        /// <summary>
        /// Lists the TDF folder, requires findTDF to find two matches, and downloads them to the
        /// working directory. Any failure, including one already coded by OnDownloadFile, is logged
        /// to a daily ftpErrorTDF file. It is then rethrown with code 5 when no match was found or
        /// 6 otherwise: a failed local file create arrives as '4 1 ...' and leaves as '6 4 1 ...',
        /// so Program.Main exits with 6.
        /// </summary>
        private bool openTDF(string folderName = null)
        {            
            FtpWebResponse   response  = null;
            Stream           stream    = null;
            FtpWebRequest    ftpRequest = null;

            try
            {
                if (folderName == null)
                {
                    ftpRequest = (FtpWebRequest)WebRequest.Create(uri + "/" + folder);
                }
                else
                {
                    if (string.IsNullOrEmpty(folder))
                    {
                        ftpRequest = (FtpWebRequest)WebRequest.Create(uri + "/" + folderName); 
                    }
                    else
                    {
                        ftpRequest = (FtpWebRequest)WebRequest.Create(uri + "/" + folder + "/" + folderName);
                    }
                }

                ftpRequest.Credentials = new NetworkCredential(userName, password);
                ftpRequest.Method      = WebRequestMethods.Ftp.ListDirectory;
                response               = (FtpWebResponse)ftpRequest.GetResponse();
                stream                 = response.GetResponseStream();

                // The listing is read whole into m_files before the response and stream are
                // closed, so the downloads below make their own requests.
                FillDirectoryList(stream);
                        
                if (response != null)
                {
                    response.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }

                // findTDF succeeds only on the second matching entry; the exact message 'TDF not
                // found' is what the catch maps to code 5.
                if (findTDF(m_family, m_revision))
                {
                    OnDownloadFile(remoteFtpFolder:folderName);
                }
                else
                {
                    throw new System.Exception("TDF not found");
                }
            }
            catch (Exception ex)
            {
                // A null first argument means only the listing stream and response are closed.
                Stream stream2 = null;
                closeStream(ref stream2, ref stream, ref response);

                string fileName = "ftpErrorTDF";
                string logFolder = "\\PowerMaster";

                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                if (!Directory.Exists(path + logFolder))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(path + logFolder);
                    }
                    catch (System.Exception)
                    {
                        // If the log folder cannot be created, the error is rethrown with the same
                        // 5 or 6 code but is not logged.
                        throw new System.Exception(("TDF not found" == ex.Message ? "5 " : "6 ") + ex.Message);
                    }
                }

                path += logFolder;
                string logFile = Path.Combine(path, fileName + DateTime.Today.ToString("yyyMMdd") + ".txt");

                if (!File.Exists(logFile))
                {
                    using (StreamWriter sw = File.CreateText(logFile))
                    {
                        sw.WriteLine(ex.Message);
                        sw.WriteLine("end");
                    }
                }

                using (StreamWriter sw = File.AppendText(logFile))
                {
                    sw.WriteLine(ex.Message);
                    sw.WriteLine("end");
                }

                if ("TDF not found" == ex.Message)
                {
                    throw new System.Exception("5 " + ex.Message);
                }
                else
                {
                    throw new System.Exception("6 " + ex.Message);
                }
            }

            return true;
        }

        /// <summary>
        /// Same listing steps as openTDF, but a missing match is not an error: the method returns
        /// true without downloading. Matches are saved under ./Template, and any failure is
        /// rethrown with code 7, for example '7 4 3 ...' for a failed download request, which open
        /// then logs.
        /// </summary>
        private bool openPMX(string folderName = null)
        {
            FtpWebResponse  response  = null;
            Stream          stream    = null;
            FtpWebRequest   ftpRequest = null;

            try
            {
                if (folderName == null)
                {
                    ftpRequest = (FtpWebRequest)WebRequest.Create(uri + "/" + folder);
                }
                else
                {
                    if (string.IsNullOrEmpty(folder))
                    {
                        ftpRequest = (FtpWebRequest)WebRequest.Create(uri + "/" + folderName); 
                    }
                    else
                    {
                        ftpRequest = (FtpWebRequest)WebRequest.Create(uri + "/" + folder + "/" + folderName);
                    }
                }

                ftpRequest.Credentials  = new NetworkCredential(userName, password);
                ftpRequest.Method       = WebRequestMethods.Ftp.ListDirectory;
                response                = (FtpWebResponse)ftpRequest.GetResponse();
                stream                  = response.GetResponseStream();

                FillDirectoryList(stream);

                if (response != null)
                {
                    response.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }

                if (findPMX(m_family, m_revision))
                {
                    OnDownloadFile(remoteFtpFolder: folderName, pelnetoProgramFilesFolder:"Template");
                }
            }
            catch (Exception ex)
            {
                Stream stream2 = null;
                closeStream(ref stream2, ref stream, ref response);
                throw new System.Exception("7 " +  ex.Message);
            }

            return true;
        }        

        /// <summary>
        /// Reads the whole listing and splits it on both CR and LF, so a CRLF-terminated listing
        /// yields an empty string between lines and one at the end; the find methods skip these
        /// after trimming. Read errors are rethrown with code 6.
        /// </summary>
        private void FillDirectoryList(Stream stream)
        {
            StreamReader sr = null;
            try
            {
                m_files.Clear();

                sr = new StreamReader(stream);
                m_files = sr.ReadToEnd().Split(new char[] { '\r', '\n' }).ToList<string>();

                sr.Close();
            }
            catch (Exception ex)
            {
                if (sr != null)
                    sr.Close();
                    
                throw new System.Exception("6 " + ex.Message);
            }
        }

        /// <summary>
        /// Scans m_files for entries whose embedded family and revision equal the arguments,
        /// collecting them in m_foundFiles.
        /// </summary>
        public bool findTDF(int family, int revision)
        {
            string fileName = null;
            string subString = null;

            bool   res        = false;
            int    cnt        = 0;

            m_foundFiles.Clear();

            foreach (string file in m_files)
            {
                fileName = file.Trim();
                if (!string.IsNullOrEmpty(fileName))
                {
                    string familyText = null;
                    string revisionText = null;

                    // Uses the second space-separated word, cut at its first dot, then split on
                    // '_' into exactly two parts. 'x 3_12.abc' gives family 3 and revision 12,
                    // while 'x 3_12_1.abc' or a line without a space leaves both texts null and is
                    // skipped by TryParse.
                    string[] words = fileName.Split(' ');
                    if (words.Length > 1)
                    {
                        subString = words[1];
                        string[] nameParts = subString.Split('.');
                        if (nameParts.Length > 1)
                        {
                            subString = nameParts[0];
                            string[] versionParts = subString.Split('_');
                            if (versionParts.Length == 2)
                            {
                                familyText = versionParts[0];
                                revisionText = versionParts[1];
                            }
                        }
                    }

                    if (int.TryParse(familyText, out int fmly) && int.TryParse(revisionText, out int rvsn) && fmly == family && rvsn == revision)
                    {
                        m_foundFiles.Add(fileName);
                        // The first match only raises cnt to 1; the second sets the result and
                        // stops. So true means two matches, both kept in m_foundFiles, and a
                        // single match returns false while still leaving that entry in
                        // m_foundFiles.
                        if (cnt == 1)
                        {
                            res = true;
                            break;
                        }
                        cnt++;
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// Keeps the first entry whose extruct_version pair equals family and revision; unlike
        /// findTDF, one match is enough.
        /// </summary>
        public bool findPMX(int family, int revision)
        {
            string fileName = null;
            bool res = false;

            m_foundFiles.Clear();

            foreach (string file in m_files)
            {
                fileName = file.Trim();
                if (!string.IsNullOrEmpty(fileName))
                {
                    List<int> ver = extruct_version(fileName);
                    if (ver.Count == 2)
                    {
                        var fmly = ver[0];
                        var rvsn = ver[1];
                        if (fmly == family && rvsn == revision)
                        {
                            m_foundFiles.Add(fileName);
                            res = true;
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Pulls a family_revision pair from the text between the last space and the final four
        /// characters. For example, 'a 3_12.abc' drops '.abc', collects '21_3' backwards up to the
        /// space, reverses it to '3_12' and returns [3, 12].
        /// </summary>
        public static List<int> extruct_version(string source)
        {
            string res = " ";

            Stack<string> stk = new Stack<string>();
            for (int i = 0; i < source.Length; i++)
            {
                stk.Push(source.Substring(i, 1));
            }

            string tmp_acc = string.Empty;

            // Names of four characters or fewer keep res as a single space, which splits into one
            // part and yields an empty list.
            if (source.Length > 4)
            {
                for (int i = 0; i < 4; i++)
                    stk.Pop();

                int len2 = stk.Count;

                // Pops backwards from the character before the last four until a space is met;
                // without a space, everything before those four characters is kept.
                for (int i = 0; i < len2; i++)
                {
                    string tmp = stk.Pop();
                    if (tmp == " ")
                    {
                        break;
                    }

                    tmp_acc += tmp;
                }

                char[] charArray = tmp_acc.ToCharArray();
                Array.Reverse(charArray);
                res = new string(charArray);
            }

            string[] final = res.Split('_');
            List<int> results = new List<int>();

            // The list holds either exactly two numbers or none, which is what findPMX checks with
            // Count.
            if (final.Length == 2 && int.TryParse(final[0], out int fmly) && int.TryParse(final[1], out int rvsn))
            {
                results.Add(fmly); results.Add(rvsn);
            }

            return results;
        }

        /// <summary>
        /// Downloads each entry of m_foundFiles in turn, opening the local file before the FTP
        /// request and closing all three shared resources after each copy. Inner failures carry
        /// code 1 for the local file, 3 for the request or 2 for the copy, and the outer catch adds
        /// 4, so a failed request surfaces as '4 3 ...'.
        /// </summary>
        private void OnDownloadFile(string remoteFtpFolder = null, string pelnetoProgramFilesFolder = null)
        {
            Uri ftpUri =  new Uri(uri + "/" + folder);                

            try
            {
                string fileName = null;

                string locFileName = null;
                string remFileName = null;

                foreach (string file in m_foundFiles)
                {
                    fileName = file.Trim();
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        locFileName = fileName;
                        string localFolder = ".";
                        // The local target is the working directory, or a subfolder of it when
                        // pelnetoProgramFilesFolder is given. That subfolder is not created here,
                        // so it must already exist or the create fails with code 1.
                        if (pelnetoProgramFilesFolder != null)
                        {
                            localFolder = "./" + pelnetoProgramFilesFolder;
                            locFileName = "./" + pelnetoProgramFilesFolder + "/" + fileName;
                        }

                        bool isXp = false;
                        if (isXp)
                        {
                            localFolder = "C:/Program Files (x86)/Pelneto Ltd/PowerMaster Remote Programmer_9_0_3_";
                            locFileName = "C:/Program Files (x86)/Pelneto Ltd/PowerMaster Remote Programmer_9_0_3_/" + fileName;
                        }

                        // With folder 'F' and remoteFtpFolder 'TDF', the path is '/F/TDF/name';
                        // with an empty folder it is '/TDF/name'.
                        remFileName = "/" + folder + "/" + fileName;
                        if (remoteFtpFolder != null)
                        {
                            if (!string.IsNullOrEmpty(folder))
                            {
                                remFileName = "/" + folder + "/" + remoteFtpFolder + "/" + fileName;
                            }
                            else
                            {
                                remFileName = "/" + remoteFtpFolder + "/" + fileName;
                            }
                        }

                        try
                        {
                            // Rejects names that resolve outside localFolder, such as ones with
                            // '..' segments, before any local file is created.
                            if (!isInsideFolder(localFolder, locFileName))
                            {
                                throw new IOException("Invalid file name: " + fileName);
                            }
                            // FileMode.Create overwrites any existing local file of that name.
                            m_outStream = new FileStream(locFileName, FileMode.Create, FileAccess.ReadWrite);                            
                        }
                        catch (Exception ex)
                        {
                            throw new System.Exception("1 " + ex.Message);
                        }

                        try
                        {
                            m_uri = new Uri(ftpUri,remFileName); 

                            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(m_uri);
                            ftpRequest.Credentials  = new NetworkCredential(userName, password);
                            ftpRequest.Method       = WebRequestMethods.Ftp.DownloadFile;
                            // Binary mode transfers bytes unchanged, and KeepAlive false keeps the
                            // control connection from staying open after the request.
                            ftpRequest.UseBinary    = true;
                            ftpRequest.KeepAlive    = false;

                            m_response              = (FtpWebResponse)ftpRequest.GetResponse();
                            m_inStream              =  m_response.GetResponseStream();
                        }
                        catch (Exception ex)
                        {
                            close();
                            throw new System.Exception("3 " + ex.Message);
                        }

                        try
                        { 
                            // Copies the data, then closes; close() must run before the next file
                            // reassigns the shared fields.
                            saveImpotedFile(ref fileName, ref m_inStream, ref m_outStream);
                            close();
                        }
                        catch (Exception ex)
                        { 
                            close();
                            throw new System.Exception("2 " + ex.Message);
                        }                        
                    }
                }
            }
            catch(Exception ex)
            {
                close();
                throw new System.Exception("4 " + ex.Message);
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively after giving the base a trailing separator, so
        /// with base './Template' a path under './Template2' is rejected. An empty base means the
        /// working directory.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string filePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Closes whichever of the three are non-null; the references are left as they were, not
        /// set to null.
        /// </summary>
        public void closeStream(ref Stream inStream, ref Stream outStream, ref FtpWebResponse response)
        {
            if (inStream != null)
            {
                inStream.Close();
            }
            if (outStream != null)
            {
                outStream.Close();
            }
            if (response != null)
            {
                response.Close();
            }
            
        }

        /// <summary>
        /// Copies in 4 KB blocks until Read returns 0; errors are rethrown as a plain Exception
        /// with the same message.
        /// </summary>
        private void saveImpotedFile(ref string filename, ref Stream inStream, ref Stream outStream)
        {
            try
            {
                byte[] buffer = new byte[1024 * 4];
                int bytesRead = 0;
                while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outStream.Write(buffer, 0, bytesRead);
                }
            }
            catch (Exception ex)
            {                
                throw new System.Exception(ex.Message);
            }            
        }

        private void uploadIntoFtpServer()
        {
            string ftpUrl = "ftpUrl/FileName";
            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(ftpUrl);

            ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
            ftpRequest.Credentials = new NetworkCredential("user name", "password");
            ftpRequest.UsePassive = true;
            ftpRequest.UseBinary = true;
            ftpRequest.KeepAlive = false;

            byte[] data = File.ReadAllBytes("path");
            using (Stream stream = ftpRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        private void uploadChanksIntoFtpServer()
        {
            string ftpUrl = "ftpUrl/FileName";
            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(ftpUrl);
            using (Stream requestStream = ftpRequest.GetRequestStream())
            {

                int bytesRead = 0;
                byte[] buffer = new byte[1024];
                using (FileStream fs = new FileStream("FileName", FileMode.Open))
                {

                    while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        requestStream.Write(buffer, 0, bytesRead);
                    }
                }
            }
        }

        public bool DeleteFileOnServer(Uri serverUri)
        {
            // The serverUri parameter should use the ftp:// scheme.
            // It contains the name of the server file that is to be deleted.

            if (serverUri.Scheme != Uri.UriSchemeFtp)
            {
                return false;
            }
            // Get the object used to communicate with the server.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUri);
            // Uses this object's credentials. A server refusal surfaces as an exception from
            // GetResponse rather than as false, which is returned only for a non-ftp scheme.
            request.Credentials = new NetworkCredential(userName, password);

            request.Method = WebRequestMethods.Ftp.DeleteFile;
            request.UseBinary = true;
            request.KeepAlive = false;

            FtpWebResponse response = (FtpWebResponse)request.GetResponse();
            response.Close();
            return true;
        }
    }
}
