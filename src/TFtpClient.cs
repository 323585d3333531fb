/*
 * Finds and fetches firmware files from an FTP server. The constructor stores login, password,
 * host and directory. GetFtpVersion lists that directory and parses each line with Unix or DOS
 * listing patterns. It then picks the file named like z5rs_up_major_minor_revision with the
 * highest version above a given floor and downloads it next to the configured firmware path while
 * a progress window is shown. GetFtpVersionTxtGuide fetches version.txt to the same folder,
 * Download copies a named file into the working directory, and DeleteFileOnServer removes a file
 * by URI. Open and Close are empty, so the other methods need no call order.
 */
namespace zConfig
{
    using System;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.IO;
    using System.Windows.Forms;

        /// <summary>
        /// Keeps only connection details: each method builds its own FtpWebRequest and keeps no
        /// connection between calls.
        /// </summary>
        class TFtpClient
        {
            private string m_uri;
            private string m_passwd;
            private string m_login;
            /// <summary>
            /// Server directory, appended to listing URIs and prefixed to each parsed item's
            /// fullPath.
            /// </summary>
            private string m_fullPath;

            public TFtpClient(string login, string passwd, string uri, string fullPath )
                {
                m_passwd = passwd;
                m_login = login;
                m_uri = uri;
                m_fullPath = fullPath;
                }

 
            /// <summary>
            /// Empty, so calling it has no effect; Close is the same.
            /// </summary>
            public void Open()
                {
                 }


            public void Close()
                {
                }



            #region Delete
            /// <summary>
            /// Returns false without contacting the server when the scheme is not ftp. Otherwise it
            /// sends DELE and returns true, and a server refusal surfaces from GetResponse as a
            /// WebException.
            /// </summary>
            public bool DeleteFileOnServer(Uri serverUri)
                {
                // The serverUri parameter should be a ftp path to the file to delete
                // e.g. ftp://contoso.com/someFile.txt
                // 
                if (serverUri.Scheme != Uri.UriSchemeFtp)
                    {
                    return false;
                    }
                // Get the object used to communicate with the server.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUri);
                request.Method = WebRequestMethods.Ftp.DeleteFile;

                FtpWebResponse response = (FtpWebResponse)request.GetResponse();

                Console.WriteLine("Delete status: {0}", response.StatusDescription);

                // Closing the response ends the request's use of the connection.
                response.Close();
                return true;
                }
            #endregion






            #region Listing

            /// <summary>
            /// Unix long listing with word owner and group and a year timestamp. The dir group
            /// captures d or a hyphen, and the three permission triplets are captured as one
            /// string.
            /// </summary>
            static Regex m_UnixListLineExpression = new Regex(@"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\w+\s+\w+\s+(?<size>\d+)\s+(?<timestamp>\w+\s+\d+\s+\d{4})\s+(?<name>.+)");
            /// <summary>
            /// Same layout, but with numeric owner and group fields.
            /// </summary>
            static Regex m_UnixListLineExpression1 = new Regex(@"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\d+\s+(?<size>\d+)\s+(?<timestamp>\w+\s+\d+\s+\d{4})\s+(?<name>.+)");
            /// <summary>
            /// Numeric owner and group with an hour:minute time instead of a year.
            /// </summary>
            static Regex m_UnixListLineExpression2 = new Regex(@"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\d+\s+(?<size>\d+)\s+(?<timestamp>\w+\s+\d+\s+\d{2}:\d{2})\s+(?<name>.+)");
            /// <summary>
            /// Word owner and group with an hour:minute time whose parts may have any digit count.
            /// </summary>
            static Regex m_UnixListLineExpression3 = new Regex(@"(?<dir>[\-d])(?<permission>([\-r][\-w][\-xs]){3})\s+\d+\s+\w+\s+\w+\s+(?<size>\d+)\s+(?<timestamp>\w+\s+\d+\s+\d+:\d+)\s+(?<name>.+)");
            /// <summary>
            /// DOS-style line: a two-digit dash-separated date and an AM/PM time, then an optional
            /// bracketed tag such as &lt;DIR&gt;, an optional size, and the name.
            /// </summary>
            static Regex m_DosListLineExpression = new Regex(@"(?<timestamp>\d{2}\-\d{2}\-\d{2}\s+\d{2}:\d{2}[Aa|Pp][mM])\s+(?<dir>\<\w+\>){0,1}(?<size>\d+){0,1}\s+(?<name>.+)");
            /// <summary>
            /// Tries the patterns in a fixed order and returns the first match, or null when none
            /// fits. For example, a "total 12" header matches nothing because every pattern needs a
            /// permission string or a leading date.
            /// </summary>
            private Match MatchingListLine(string line)
                {
                Match m = m_UnixListLineExpression.Match(line);
                if (m.Success)
                    return m;

                m = m_UnixListLineExpression2.Match(line);
                if (m.Success)
                    return m;

                m = m_UnixListLineExpression1.Match(line);
                if (m.Success)
                    return m;
                
                m = m_UnixListLineExpression3.Match(line);
                if (m.Success)
                    return m;

                m = m_DosListLineExpression.Match(line);
                if (m.Success)
                    return m;

                return null;
                }

            /// <summary>
            /// Returns false and leaves info untouched when the line matches no pattern; otherwise
            /// it fills info and returns true.
            /// </summary>
            private bool ParseListLine(string line, ref ItemInfo info)
                {
                Match m = this.MatchingListLine(line);
                if (m == null)
                    {
                    return false;
                    }
                
                // Called before any field is assigned because the caller passes the same ItemInfo
                // for every line, and size, isDirectory and permission are each assigned only on
                // some paths.
                info.Init();
                info.name = m.Groups["name"].Value;
                info.fullPath = m_fullPath + "/" + info.name;

                string dir = m.Groups["dir"].Value;
                // Unix lines give d for directories and a hyphen for files, while DOS lines give a
                // <DIR> tag or nothing. Anything other than empty or a hyphen therefore counts as
                // a directory and gets a trailing slash.
                if (dir != "" && dir != "-")
                    {
                    info.isDirectory = true;
                    info.fullPath += "/";
                    }
                else
                    {
                    // Only files reach this parse. The size group is plain digits, so text such as
                    // 1024 becomes 1024L.
                    info.size = long.Parse(m.Groups["size"].Value);
                    }

                string permission = m.Groups["permission"].Value;
                // DOS matches produce an empty permission group, so permission is assigned only
                // for Unix lines.
                if (permission != "")
                     info.permission = permission;
                
                return true;
                }

            /// <summary>
            /// Captures three numeric parts from names such as z5rs_up_1_0_3.enc. The match is
            /// unanchored, so surrounding text in the name is allowed.
            /// </summary>
            static Regex m_VersionExpression = new Regex(@"(z5rs_up_(?<major>\d+)_(?<minor>\d+)_(?<red>\d+).\w+)");

            /// <summary>
            /// Returns the highest packed version above maxver, or 0 with fname empty when none
            /// qualifies. A qualifying file is downloaded before the method returns. Exceptions
            /// from listing or download propagate after the finally block closes the progress
            /// window.
            /// </summary>
            public int GetFtpVersion( int maxver, out string fname)
                {
                string serverUri;
                int newver = 0;
                string downloaduri;

                // The trailing slash makes the URI name the directory, which LIST needs, and lets
                // the chosen file name be appended later.
                serverUri = "ftp://" + m_login + ":" + m_passwd + "@" + m_uri+ "/"+ m_fullPath+ "/" ;
                downloaduri = serverUri;

                fname = "";

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUri);
                // A null proxy makes the request connect directly to the server.
                request.Proxy = null;
                request.Method = "LIST";

                // The window is shown before the first network call, and the finally block below
                // closes it on every exit path.
                frmProgress fp=new frmProgress();
                fp.lblStatus.Text = "Запрос каталога прошивок...";
                fp.Text = "Поиск прошивок.";
                fp.OpenWindow();
                fp.prgMain.Value = 0;
                fp.prgMain.Maximum=1024;
                frmConfig.DoEvents();
                try
                {

                StreamReader streamReader = new StreamReader(((FtpWebResponse)request.GetResponse()).GetResponseStream());
                ItemInfo info = new ItemInfo();

                string line;
                int ver;
                long size = 0;
                while ((line = streamReader.ReadLine()) != null)
                    {
                    Console.WriteLine(line);
                    if (ParseListLine(line, ref info))
                        {
                        if (!info.isDirectory)
                            {
                            ver = 0;
                            Console.WriteLine("File -> {0}", info.name);

                            System.Text.RegularExpressions.Match m = m_VersionExpression.Match(info.name);
                            if (m.Success)
                        {
                                byte major = byte.Parse(m.Groups["major"].Value);
                                byte minor = byte.Parse(m.Groups["minor"].Value);
                                byte red = byte.Parse(m.Groups["red"].Value);
                            Console.WriteLine("Версия -> {0},{1},{2}", major, minor, red);
                            // Packs the version into one comparable int. For example, 1.0.3 gives
                            // (1<<16)+(0<<8)+3 = 65539 and 1.2.0 gives 65536+512 = 66048, so a
                            // higher major always wins. byte.Parse throws OverflowException for
                            // any part above 255.
                            ver = (major << 16) + (minor << 8) + red;
                                // Keeps only the largest version above maxver; when two versions
                                // are equal, the first file listed is kept.
                                if ( ver > maxver && ver > newver)
                        {
                                    newver = ver;
                                    fname = info.name;
                                    size = info.size;
                        }
                            }
                        }
                        }
                    }

                streamReader.Close();
                
                // newver stays 0 when no file qualified, which skips the download.
                if( newver != 0 )
                {
                serverUri = downloaduri + fname;
                 request = (FtpWebRequest)WebRequest.Create(serverUri);
                 request.Method = "RETR";
                using (Stream response = ((FtpWebResponse)request.GetResponse()).GetResponseStream())
                using (FileStream fstream = File.Create(Path.Combine(Path.GetDirectoryName(Properties.Settings.Default.strFirmwareFileName), fname)))
                {
                byte[] buffer = new byte[1024];
                    fp.lblStatus.Text = string.Format("Скачиваю прошивку {0}, размер - {1}", fname, size);
                    // The maximum counts 256-byte reads, since size/(1024/4) is size/256. For
                    // example, a 10240-byte file gives 40 steps.
                    fp.prgMain.Maximum =  (int)size/(1024/4);
                int bytesSize;
                    do
                        {
                            // Reads at most 256 bytes per pass, in step with the progress
                            // increment. A return of 0 marks the end of the stream; the loop
                            // writes nothing for that pass and then ends.
                            bytesSize = response.Read(buffer, 0, 256);
                            fp.prgMain.Increment(1);
                        frmConfig.DoEvents();
                        fstream.Write(buffer, 0, bytesSize);
                    Console.WriteLine("FTP read -> {0}", bytesSize);
                    }
                    while (bytesSize > 0);
                
                response.Close();
                fstream.Close();
                }
                }
                }
                finally
                {
                // Runs on success and on exception alike, so the progress window closes either
                // way.
                fp.prgMain.Value=0;
                fp.Close();
                }

                ((FtpWebResponse)request.GetResponse()).Close();
                return newver;
                }


            /// <summary>
            /// Downloads version.txt from the same server directory into the folder of the
            /// configured firmware path. File.Create overwrites any earlier copy.
            /// </summary>
            public void GetFtpVersionTxtGuide()
                {
                string serverUri;

                serverUri = "ftp://" + m_login + ":" + m_passwd + "@" + m_uri+ "/"+ m_fullPath+ "/" ;
                serverUri += "version.txt";

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUri);
                request.Proxy = null;
                request.Method = "RETR";
                using (Stream response = ((FtpWebResponse)request.GetResponse()).GetResponseStream())
                using (FileStream fstream = File.Create(Path.Combine(Path.GetDirectoryName(Properties.Settings.Default.strFirmwareFileName), "version.txt")))
                {
                byte[] buffer = new byte[1024];
                int bytesSize;
                    do
                        {
                            // Reads use the full buffer here, and no progress is reported.
                            bytesSize = response.Read(buffer, 0, buffer.Length);
                            fstream.Write(buffer, 0, bytesSize);
                        }
                    while (bytesSize > 0);
                
                response.Close();
                fstream.Close();
                }


                ((FtpWebResponse)request.GetResponse()).Close();
                }


            /// <summary>
            /// Fetches downloaduri + filename and saves it under the same name in the working
            /// directory. downloaduri must end with a slash for the two parts to join into a path.
            /// </summary>
            public void Download(string downloaduri, string filename, int fsize)
                {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create( downloaduri + filename );
                request.Method = "RETR";
                Stream response = ((FtpWebResponse)request.GetResponse()).GetResponseStream();
                // File.Create overwrites an existing file of that name.
                FileStream fstream = File.Create(filename);
                byte[] buffer = new byte[1024];
                int bytesSize;
                    do
                        {
                        bytesSize = response.Read(buffer, 0, buffer.Length);
                        fstream.Write(buffer, 0, bytesSize);

                        }
                    while (bytesSize > 0);
                FtpWebResponse result = (FtpWebResponse)request.GetResponse();

                response.Close();
                fstream.Close();
                result.Close();
                Console .WriteLine("Download complete");
                }
            #endregion
        }
    }
