/*
 * Returns the text appended to a UTF-16 log file since the previous call, limited to the file's
 * last 500,000 bytes. getLatestLogEntries asks open_log_file for a stream positioned at the saved
 * offset, reads it to the end in 1024-byte chunks, and saves the end offset for the next call.
 */
using System;
using System.IO;

namespace SelraNix.ML.MEDashBoardPlugin
{
    class P2ELogReader
    {
        private const System.String CATEGORY = "MEDashBoardPlugin";

        // when loading pages the size shall not exceed 500Kb
        // otherwise we will load just the latest 500Kb
        // of the log file
        private const long SHOWPAGEFILESIZE = 500000;

        private const int BUFFERSIZE = 1024;

        private string m_LogsFilePath;

        private long current_pos = 0;

        public P2ELogReader(string filepath)
        {
            m_LogsFilePath = filepath;
        }

        /// <summary>
        /// LoadAll resets the offset so the whole file is read again, still limited to its last
        /// SHOWPAGEFILESIZE bytes; an unopenable file gives an empty string.
        /// </summary>
        public string getLatestLogEntries(bool LoadAll)
        {
            if (LoadAll)
            {
                current_pos = 0;
            }

            FileStream fs = open_log_file();
            if (fs != null)
            {
                Byte[] ba_log = new Byte[BUFFERSIZE];

                int n_bytesread = 0;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                do
                {
                    // Each chunk is decoded on its own; a Read that returns 0 appends nothing and
                    // ends the loop.
                    n_bytesread = fs.Read(ba_log, 0, BUFFERSIZE);
                    sb.Append(System.Text.Encoding.Unicode.GetString(ba_log, 0, n_bytesread));

                } while (n_bytesread > 0);

                current_pos = fs.Seek(0, SeekOrigin.Current);

                fs.Close();

                return sb.ToString();
            }
            else
            {
                return "";
            }
        }

        private FileStream open_log_file()
        {
            try
            {
                FileStream fs = new FileStream(m_LogsFilePath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite);

                 if (fs.Length < current_pos)
                {
                    // in this case the file was replaced or its contents
                    // were overwritten
                    current_pos = 0;
                }

                // reposition the file stream
                fs.Seek(current_pos, SeekOrigin.Begin);

                // Example: with offset 0 and a 1,200,000-byte file, reading starts at 700,000;
                // unlike MTALogReader, no partial first line is skipped.
                if (fs.Length - current_pos > SHOWPAGEFILESIZE)
                {
                    long showpagepos = fs.Length - SHOWPAGEFILESIZE;
                    fs.Seek(showpagepos, SeekOrigin.Begin);
                }

                current_pos = fs.Seek(0, SeekOrigin.Current);

                return fs;
            }
            catch ( System.IO.FileNotFoundException )
            {
                // this is actually an error that the calling
                // function has to deal with
                return null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("error: open_log_file(): " + e.ToString(), CATEGORY);
                return null;
            }
        }
    }
}
