using System;
using System.IO;
using System.Web.Services;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security.Cryptography;
namespace AutoUpdate
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("EDA5F55F-41EA-4e84-8C36-A34E2FDCBE9B")]
    public class Update
    {
        /// <summary>
        /// SOAP client whose URL comes from the application settings; its CheckVersion returns the
        /// update list as an XML string and DownLoadStream returns file chunks.
        /// </summary>
        cyvotra.autoupdate.AutoUpdate UpdateServer = new global::AutoUpdate.cyvotra.autoupdate.AutoUpdate();
        /// <summary>
        /// Chunk size in bytes for both download requests and the final copy; each download reply
        /// is expected to hold this many data bytes followed by a 16-byte MD5.
        /// </summary>
        protected const int Length = 1024;
        /// <summary>
        /// Counts failed rounds in StartUpdate; as a field it carries over between calls unless one
        /// of the exits below resets it.
        /// </summary>
        int TryCount;
        System.Threading.Thread thUpdate;
        /// <summary>
        /// Fields, so Close can release whichever stream UpdateFile or ReplaceFile last opened.
        /// </summary>
        FileStream fs;
        BinaryWriter bw;
        
        public void StartUpdate(string path,string name,string version){
            // Worker body: the loop retries download and validation until ReplaceFile succeeds or
            // the retry budget runs out.
            thUpdate = new System.Threading.Thread(delegate()
            {
                try
                {
                    // When no update.xml results, ValidateFile keeps returning false, so the loop
                    // ends through the retry limit below.
                    CheckVersion(path, name, version);
                    
                    while (true)
                    {
                        UpdateFile(path);
                        if (ValidateFile(path))
                        {
                            if (ReplaceFile(path))
                            {
                                return;
                            }
                            else
                            {
                                // Budget shared with the validation branch: starting from 0, the
                                // fourth consecutive failure ends the run (0→1→2→3, then stop).
                                if (TryCount < 3)
                                {
                                    TryCount++;
                                    continue;
                                }
                                else
                                {
                                    // Leaves update.xml and the staged files in place, unlike the
                                    // validation path below, which deletes them.
                                    TryCount = 0;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            if (TryCount < 3)
                            {
                                TryCount++;
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    // Reached only after validation failed four times: the list and staged
                    // downloads are discarded so the next run asks the server afresh.
                    File.Delete(path + "\\update.xml");
                    Directory.Delete(path + "\\update",true);
                    TryCount = 0;
                    return;

                }
                catch
                {
                    // Any exception, including a server or XML error, closes the shared streams
                    // and aborts the thread and pending request.
                    Close();
                }
            }
            );
            thUpdate.Start();
        }
        /// <summary>
        /// Returns true when an existing update.xml still has an entry not both downloaded (child 4
        /// "true") and marked isupdated, so that work resumes without contacting the server.
        /// Otherwise it deletes the old file, asks the server for a new list and returns false.
        /// </summary>
        public bool CheckVersion(string path,string name,string version){
            bool isRunning;
            bool isUpdated;
            if (File.Exists(path + "\\update.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.Load(path + "\\update.xml");
                    XmlNode root = doc.FirstChild;
                    foreach (XmlNode node in root.ChildNodes)
                    {
                        isUpdated = Convert.ToBoolean(node.Attributes["isupdated"].Value);
                        // Entry layout used throughout this class: child 0 holds the source path
                        // text, 1 the total length, 2 the bytes downloaded so far, 3 the Base64
                        // MD5 of the whole file, 4 "true" once the download finished.
                        isRunning = Convert.ToBoolean(node.ChildNodes[4].InnerXml);
                        if (!(isRunning && isUpdated))
                        {
                            return true;
                        }
                    }
                    File.Delete(path + "\\update.xml");
                }
                catch
                {
                    // An unreadable or malformed update.xml is thrown away and replaced from the
                    // server below.
                    File.Delete(path + "\\update.xml");
                }
            }
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            // A failure in this call is not caught here and reaches the catch in StartUpdate.
            document.LoadXml(UpdateServer.CheckVersion(name, version));

            if (document!=null)
            {
                XmlNode root = document.FirstChild;
                if (root.Attributes["count"].ToString() != "0")
                {
                    document.Save(path + "\\update.xml");
                    Directory.CreateDirectory(path + "\\update");
                }
            }
            return false;
        }
        public void UpdateFile(string path)
        {
            string filename = path + "\\update.xml";
            string tmppath = path + "\\update\\";
            if (!File.Exists(filename))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filename);
            XmlNode root = doc.FirstChild;
            
            foreach(XmlNode node in root.ChildNodes)
            {
                string fname = node.Attributes["name"].Value;
                bool isUpdated = Convert.ToBoolean(node.Attributes["isupdated"].Value);
                string fpath = node.ChildNodes[0].LastChild.Value;
                int ftotallength = Convert.ToInt32(node.ChildNodes[1].InnerXml);
                int fcurlength = Convert.ToInt32(node.ChildNodes[2].InnerXml);
                bool isRunning = Convert.ToBoolean(node.ChildNodes[4].InnerXml);
                if (!isRunning)
                {
                    string newFileName = tmppath + fname + ".part";
                    if (!IsUnder(tmppath, newFileName))
                    {
                        continue;
                    }
                    // A count of 0 means a fresh start, so any leftover .part file is deleted
                    // first; a non-zero count goes to the append branch below.
                    if (fcurlength == 0)
                    {
                        if (File.Exists(newFileName))
                        {
                            File.Delete(newFileName);
                        }
                        fs = new FileStream(newFileName, FileMode.OpenOrCreate);
                        // Requests Length bytes starting at offset fcurlength; a null reply ends
                        // the loop.
                        byte[] fstream = UpdateServer.DownLoadStream(fpath, fname, fcurlength, Length);
                        while (fstream != null)
                        {
                            // Splits the reply: the first 1024 bytes are data and the next 16 are
                            // the server's MD5 of them, so the reply must hold at least 1040
                            // bytes.
                            byte[] fclearStream = new byte[Length];
                            byte[] MD5_server = new byte[16];
                            int index;
                            for (index = 0; index < fclearStream.Length; index++)
                            {
                                fclearStream[index] = fstream[index];
                            }
                            for (index = 0; index < MD5_server.Length; index++)
                            {
                                MD5_server[index] = fstream[Length + index];
                            }
                            MD5 md5 = new MD5CryptoServiceProvider();
                            // The hash covers all 1024 bytes, including any bytes past the end of
                            // the file in the last chunk.
                            byte[] MD5_client = md5.ComputeHash(fclearStream);
                            bool isValid = true;
                            for (index = 0; index < MD5_server.Length; index++)//md5判断
                            {
                                if (MD5_server[index] != MD5_client[index])
                                {
                                    isValid = false;
                                    break;
                                }
                            }
                            // A mismatched chunk is requested again from the same offset, and
                            // nothing is written.
                            if (!isValid)
                            {
                                fstream = UpdateServer.DownLoadStream(fpath, fname, fcurlength, Length);
                                continue;
                            }

                            bw = new BinaryWriter(fs);
                            // The last chunk writes only the remaining bytes: with a total of 2500
                            // and 2048 done, 2048+1024 exceeds 2500, so 452 bytes are written and
                            // the count becomes 2500.
                            if (fcurlength + Length > ftotallength)
                            {
                                bw.Write(fclearStream, 0, ftotallength - fcurlength);
                                fcurlength = fcurlength + ftotallength - fcurlength;
                            }
                            else
                            {
                                bw.Write(fclearStream, 0, Length);
                                fcurlength = fcurlength + Length;
                            }

                            bw.Flush();
                            // Persisting the count after every chunk lets a later run append from
                            // here instead of starting over.
                            node.ChildNodes[2].InnerXml = fcurlength.ToString();
                            doc.Save(filename);
                            if (fcurlength == ftotallength)
                            {
                                break;
                            }
                            fstream = UpdateServer.DownLoadStream(fpath, fname, fcurlength, Length);
                        }
                        bw?.Close();
                        fs.Close();
                        // Marks the entry finished even if the loop ended on a null reply; the
                        // whole-file hash in ValidateFile then decides whether the file is
                        // complete.
                        node.ChildNodes[4].InnerXml = "true";
                        doc.Save(filename);
                    }//上传文件不存在，异常后重新下载
                    else
                    {
                        // Resume branch: appends to the existing .part at the stored count; the
                        // loop below matches the fresh-start branch.
                        fs = new FileStream(newFileName, FileMode.Append);
                        byte[] fstream = UpdateServer.DownLoadStream(fpath, fname, fcurlength, Length);
                        while (fstream != null)
                        {
                            byte[] fclearStream = new byte[Length];
                            byte[] MD5_server = new byte[16];
                            int index;
                            for (index = 0; index < fclearStream.Length; index++)
                            {
                                fclearStream[index] = fstream[index];
                            }
                            for (index = 0; index < MD5_server.Length; index++)
                            {
                                MD5_server[index] = fstream[Length + index];
                            }
                            MD5 md5 = new MD5CryptoServiceProvider();
                            byte[] MD5_client = md5.ComputeHash(fclearStream);
                            bool isValid = true;
                            for (index = 0; index < MD5_server.Length; index++)//md5判断
                            {
                                if (MD5_server[index] != MD5_client[index])
                                {
                                    isValid = false;
                                    break;
                                }
                            }
                            if (!isValid)
                            {
                                fstream = UpdateServer.DownLoadStream(fpath, fname, fcurlength, Length);
                                continue;
                            }

                            bw = new BinaryWriter(fs);
                            if (fcurlength + Length > ftotallength)
                            {
                                bw.Write(fclearStream, 0, ftotallength - fcurlength);
                                fcurlength = fcurlength + ftotallength - fcurlength;
                            }
                            else
                            {
                                bw.Write(fclearStream, 0, Length);
                                fcurlength = fcurlength + Length;
                            }

                            bw.Flush();
                            node.ChildNodes[2].InnerXml = fcurlength.ToString();
                            doc.Save(filename);
                            if (fcurlength == ftotallength)
                            {
                                break;
                            }
                            fstream = UpdateServer.DownLoadStream(fpath, fname, fcurlength, Length);
                        }
                        bw?.Close();
                        fs.Close();
                        node.ChildNodes[4].InnerXml = "true";
                        doc.Save(filename);
                    }//上传文件已存在，继续下载
                }
            }
        }
        /// <summary>
        /// Returns true only when every entry's .part exists and its Base64 MD5 equals child 3; an
        /// empty list also yields true. On the first missing or mismatched file it resets that
        /// entry to not downloaded with count 0 and saves, so the next UpdateFile fetches it again
        /// from the start.
        /// </summary>
        public bool ValidateFile(string path)
        {
            string filename = path + "\\update.xml";
            string tmppath = path + "\\update\\";
            if (!File.Exists(filename))
            {
                return false;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filename);
            XmlNode root = doc.FirstChild;

            foreach (XmlNode node in root.ChildNodes)
            {
                string fname = node.Attributes["name"].Value;
                string fpath = node.ChildNodes[0].LastChild.Value;
                int ftotallength = Convert.ToInt32(node.ChildNodes[1].InnerXml);
                int fcurlength = Convert.ToInt32(node.ChildNodes[2].InnerXml);
                string md5 = node.ChildNodes[3].LastChild.Value;
                if (!IsUnder(tmppath, tmppath + fname + ".part"))
                {
                    return false;
                }
                if (!File.Exists(tmppath + fname + ".part"))
                {
                    node.ChildNodes[4].InnerXml = "false";
                    node.ChildNodes[2].InnerXml = "0";
                    doc.Save(filename);
                    return false;
                }
                MD5 md5Gener = new MD5CryptoServiceProvider();
                FileStream fileStream = new FileStream(tmppath + fname + ".part", FileMode.Open);
                byte[] byteArray = md5Gener.ComputeHash(fileStream);
                fileStream.Close();
                // The stored hash is compared as Base64 text, so child 3 must use the same
                // encoding.
                string md5FromFile = Convert.ToBase64String(byteArray);
                if (md5 != md5FromFile)
                {
                    node.ChildNodes[4].InnerXml = "false";
                    node.ChildNodes[2].InnerXml = "0";
                    doc.Save(filename);
                    return false;
                }
            }
            return true;
        }
        public bool ReplaceFile(string path)
        {
            string filename = path + "\\update.xml";
            string tmppath = path + "\\update\\";
            if (!File.Exists(filename))
            {
                return false;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filename);
            XmlNode root = doc.FirstChild;
            foreach (XmlNode node in root.ChildNodes)
            {
                bool isRunning = Convert.ToBoolean(node.ChildNodes[4].InnerXml);
                if (!isRunning)
                {
                    return false;
                }
            }
            // The backup is taken before any file is overwritten, so RestoreFiles has copies to
            // put back.
            BackFiles(path);
            
            foreach (XmlNode node in root.ChildNodes)
            {
                string fname = node.Attributes["name"].Value;
                bool isUpdated = Convert.ToBoolean(node.Attributes["isupdated"].Value);
                string fpath = node.ChildNodes[0].LastChild.Value;
                // The destination keeps the source path from the first occurrence of this
                // character on; when it is absent the file goes directly into path.
                int slash_pos = fpath.IndexOf(Convert.ToChar(0x5c));
                string replpath;
                if (slash_pos == -1)
                {
                    replpath = path + "\\";
                }
                else
                {
                    replpath = path + "\\" + fpath.Substring(slash_pos, fpath.Length - slash_pos) + "\\";
                }
                if (!IsUnder(tmppath, tmppath + fname + ".part") || !IsUnder(path, replpath + fname))
                {
                    // A path escaping its folder puts back, from the backup, files already copied
                    // in this pass.
                    RestoreFiles(path);
                    return false;
                }
                // Entries whose isupdated is "true" are left as they are and not copied.
                if (!isUpdated)
                {
                    if (!File.Exists(tmppath + fname + ".part"))
                    {
                        // A missing staged file resets the entry for re-download; files already
                        // copied in this pass stay in place.
                        node.ChildNodes[4].InnerXml = "false";
                        node.ChildNodes[2].InnerXml = "0";
                        doc.Save(filename);
                        return false;
                    }
                    else
                    {
                        FileStream fs_old = new FileStream(tmppath + fname + ".part", FileMode.OpenOrCreate);
                        if (!Directory.Exists(replpath))
                        {
                            Directory.CreateDirectory(replpath);
                        }
                        if (File.Exists(replpath + fname))
                        {
                            // The old file is deleted so that CreateNew below does not fail on an
                            // existing target.
                            File.Delete(replpath + fname);
                        }
                        fs = null;
                        BinaryReader br = null;
                        bw = null;
                        try
                        {
                            fs = new FileStream(replpath + fname, FileMode.CreateNew);
                            br = new BinaryReader(fs_old);
                            bw = new BinaryWriter(fs);
                            // Copies in Length-byte blocks until ReadBytes returns an empty array
                            // at end of file.
                            byte[] b = br.ReadBytes(Length);
                            while (b != null && b.Length > 0)
                            {
                                bw = new BinaryWriter(fs);
                                bw.Write(b, 0, b.Length);
                                bw.Flush();
                                b = br.ReadBytes(Length);
                            }

                            br.Close();
                            fs_old.Close();
                            bw.Close();
                            fs.Close();
                        }
                        catch
                        {
                            // A failed copy puts back the backed-up originals; the finally block
                            // still closes the streams.
                            RestoreFiles(path);
                            return false;
                        }
                        finally
                        {
                            br?.Close();
                            fs_old.Close();
                            bw?.Close();
                            fs?.Close();
                        }
                    }
                }
            }
            // With update.xml gone after a full copy, the next CheckVersion asks the server again.
            File.Delete(filename);
            Directory.Delete(tmppath, true);
            return true;
        }
        /// <summary>
        /// Copies each listed file's current version from its install location into a mirrored
        /// folder under path\back, overwriting older backups. Entries whose paths resolve outside
        /// path or path\back are skipped, and a copy error, such as a file that does not exist yet,
        /// only skips that entry.
        /// </summary>
        public void BackFiles(string path)
        {
            string backpath = path + "\\back\\";
            string filename = path + "\\update.xml";
            if (!File.Exists(filename))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filename);
            XmlNode root = doc.FirstChild;

            foreach (XmlNode node in root.ChildNodes)
            {
                string fname = node.Attributes["name"].Value;
                string fpath = node.ChildNodes[0].LastChild.Value;
                int slash_pos = fpath.IndexOf(Convert.ToChar(0x5c));
                string oldfilepath;
                if (slash_pos == -1)
                {
                    oldfilepath = path + "\\";
                    backpath = path + "\\back\\";
                }
                else
                {
                    oldfilepath = path + "\\" + fpath.Substring(slash_pos, fpath.Length - slash_pos) + "\\";
                    backpath = path + "\\back\\\\" + fpath.Substring(slash_pos, fpath.Length - slash_pos) + "\\";
                }
                if (!IsUnder(path, oldfilepath + fname) || !IsUnder(path + "\\back\\", backpath + fname))
                {
                    continue;
                }
                try
                {
                    if (!Directory.Exists(backpath))
                    {
                        Directory.CreateDirectory(backpath);
                    }
                    File.Copy(oldfilepath + fname, backpath + fname, true);
                }
                catch{}
            }//back procedure end
        }
        /// <summary>
        /// Reverse of BackFiles: copies each backed-up file over its install location, recreating
        /// folders as needed. It reads update.xml, so it works only while that file still exists;
        /// per-entry errors, such as a file with no backup, are ignored.
        /// </summary>
        public void RestoreFiles(string path)
        {
            string backpath = path + "\\back\\";
            string filename = path + "\\update.xml";
            if (!File.Exists(filename))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filename);
            XmlNode root = doc.FirstChild;

            foreach (XmlNode node in root.ChildNodes)
            {
                string fname = node.Attributes["name"].Value;
                string fpath = node.ChildNodes[0].LastChild.Value;
                int slash_pos = fpath.IndexOf(Convert.ToChar(0x5c));
                string replfilepath;
                if (slash_pos == -1)
                {
                    replfilepath = path + "\\";
                    backpath = path + "\\back\\";
                }
                else
                {
                    replfilepath = path + "\\" + fpath.Substring(slash_pos, fpath.Length - slash_pos) + "\\";
                    backpath = path + "\\back\\\\" + fpath.Substring(slash_pos, fpath.Length - slash_pos) + "\\";
                }
                if (!IsUnder(path, replfilepath + fname) || !IsUnder(path + "\\back\\", backpath + fname))
                {
                    continue;
                }
                try
                {
                    if (!Directory.Exists(replfilepath))
                    {
                        Directory.CreateDirectory(replfilepath);
                    }
                    File.Copy(backpath + fname, replfilepath + fname, true);
                }
                catch{}
            }//restore procedure end
        }

        /// <summary>
        /// Resolves both paths and checks that target lies inside basePath. The appended backslash
        /// stops a sibling such as "C:\app2" from matching "C:\app", and resolution turns "..\"
        /// segments into the real location, so "update\..\x.part" counts as outside update. Case is
        /// ignored.
        /// </summary>
        private static bool IsUnder(string basePath, string target)
        {
            string root = Path.GetFullPath(basePath + "\\");
            string full = Path.GetFullPath(target);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Closes the current writer and stream, aborts the worker thread and cancels any pending
        /// SOAP request; an error is only written to the console.
        /// </summary>
        public void Close()
        {
            try
            {
                bw?.Close();
                fs?.Close();
                thUpdate.Abort();
                UpdateServer.Abort();
            }
            catch
            {
                Console.WriteLine("Dispose Update Object Error");
            }
        }
    }
}
