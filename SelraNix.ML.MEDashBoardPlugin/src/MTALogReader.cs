/*
 * Reads the transaction log incrementally, turning newly appended lines into MTALogEntry records
 * and handing back only those that have become complete. Each call to getLatestLogEntries opens
 * the file at the byte offset saved by the previous call, reads whole lines, and looks up each
 * line's GUID in a list of pending records kept sorted by GUID. A new GUID creates a record; a
 * known one merges the line into the existing record. Complete records are removed and returned
 * sorted by processed time, and incomplete ones stay pending for later calls. If the file has
 * become shorter than the saved offset, the state is dropped and the caller is told to reset.
 */
using System;
using System.IO;
using System.Collections;

namespace SelraNix.ML.MEDashBoardPlugin
{
    class MTALogReader
    {
        private const System.String CATEGORY = "MEDashBoardPlugin";

        // when loading pages the size shall not exceed 500Kb
        // otherwise we will load just the latest 500Kb
        // of the log file
        private const long SHOWPAGEFILESIZE = 500000;

        private string m_LogsFilePath;

        /// <summary>
        /// Byte offset just past the last whole line consumed; 0 means the start of the file.
        /// </summary>
        private long current_pos = 0;

        //ArrayList does not need to be static as the class won't be instantiated
        //multiple times
        private ArrayList log_entries_list = new ArrayList();

        public MTALogReader(string filepath)
        {
            m_LogsFilePath = filepath;
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the log can still be written while it is read; on any
        /// failure it returns null with fs set to null, and it sets reset_list to true only when
        /// the file shrank.
        /// </summary>
        private StreamReader open_log_file(out FileStream fs, out bool reset_list)
        {
            try
            {
                reset_list = false;

                fs = new FileStream(m_LogsFilePath,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                StreamReader sr_transaction = null;

                if (fs.Length < current_pos)
                {
                    // in this case the file was replaced or its contents
                    // were overwritten
                    reset_list = true;
                    current_pos = 0;
                    log_entries_list.Clear();
                }

                // reposition the file stream
                fs.Seek(current_pos, SeekOrigin.Begin);

                bool read_first_line = false;
                // Example: with current_pos 0 and a 2,000,000-byte file, reading starts at
                // 1,500,000, the ReadLine below discards the partial line found there, and nothing
                // earlier is ever parsed.
                if (fs.Length - current_pos > SHOWPAGEFILESIZE)
                {
                    long showpagepos = fs.Length - SHOWPAGEFILESIZE;
                    fs.Seek(showpagepos, SeekOrigin.Begin);
                    read_first_line = true;
                }

                // The log is decoded as UTF-16 little-endian, two bytes per character, and the
                // end-of-file handling in getLatestLogEntries depends on that width.
                sr_transaction = new StreamReader(fs, System.Text.Encoding.Unicode);

                if (read_first_line)
                {
                    // read until the next newline
                    sr_transaction.ReadLine();
                }

                current_pos = fs.Seek(0, SeekOrigin.Current);

                return sr_transaction;

            }
            catch ( System.IO.FileNotFoundException )
            {
                // this is actually an error that the calling
                // function has to deal with
                reset_list = false;
                fs = null;
                return null;
            }
            catch (System.IO.IOException e)
            {
                System.Diagnostics.Trace.WriteLine("error: open_log_file(): " + e.Message, CATEGORY);
                reset_list = false;
                fs = null;
                return null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("error: open_log_file(): " + e.ToString(), CATEGORY);
                reset_list = false;
                fs = null;
                return null;
            }
        }

        /// <summary>
        /// Clears the offset and the pending records, so the next read starts from the beginning of
        /// the file, still limited by SHOWPAGEFILESIZE.
        /// </summary>
        public void Reset_Log()
        {
            current_pos = 0;
            log_entries_list.Clear();
        }

        /// <summary>
        /// reset_list reports whether the file shrank since the last call; in that case the pending
        /// records were discarded, and the caller should clear what it shows before adding the
        /// result.
        /// </summary>
        public ArrayList getLatestLogEntries(out bool reset_list)
        {
            try
            {
                // true means the list needs to be reset before
                // adding the returned entries
                reset_list = false;

                GuidComparer gc = new GuidComparer();

                FileStream fs;

                LogEntryStatus status = LogEntryStatus.Processed;

                StreamReader sr_transaction = open_log_file(out fs, out reset_list);

                String szTransaction;

                if (sr_transaction != null && fs != null)
                {
                    while ((szTransaction = sr_transaction.ReadLine()) != null)
                    {
                        if (szTransaction.Length == 0)
                        {
                            continue;
                        }

                        // Once the reader reports EndOfStream, fs sits at the end of the file, so
                        // the byte two places back is the low byte of the last UTF-16 character.
                        if (sr_transaction.EndOfStream)
                        {
                            // a last line without its newline is still being written:
                            // leave the file position at the newline before it and read it whole next time
                            fs.Seek(-2, SeekOrigin.Current);
                            if (fs.ReadByte() != '\n')
                            {
                                // Example: a 100-byte file ends in the unterminated line "abc" (6
                                // bytes): seek to 98, read that byte (position now 99), find no
                                // newline, seek back 7 to 92, the start of "abc", and stop; a
                                // terminated line instead puts fs back at 100 and is parsed.
                                fs.Seek(-1 - 2 * szTransaction.Length, SeekOrigin.Current);
                                break;
                            }
                            fs.Seek(1, SeekOrigin.Current);
                        }

                        Guid uid = MTALogEntry.getGuid(szTransaction, ref status);

                        if (uid == Guid.Empty)
                        {
                            // parsing error
                            continue;
                        }

                        // BinarySearch needs the list in GUID order, which the Sort after each Add
                        // and the order-preserving filter below keep; a negative result means no
                        // pending record has this GUID.
                        int index = log_entries_list.BinarySearch(uid, gc);

                        // was not previously found in the list

                        if (index < 0)
                        {
                            try
                            {
                                // A line whose record fails to parse is traced and dropped, so a
                                // later line with the same GUID starts a new record.
                                MTALogEntry entry = new MTALogEntry(szTransaction);
                                log_entries_list.Add(entry);
                                log_entries_list.Sort();
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Trace.WriteLine("error: failed to parse line: "
                                    + e.ToString(), CATEGORY);
                            }
                        }
                        else
                        {
                            try
                            {
                                // ArrayList holds references, so merging into tmp_entry updates
                                // the pending record in place.
                                MTALogEntry tmp_entry = (MTALogEntry)log_entries_list[index];
                                tmp_entry.process2ndLogEntry(szTransaction);
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Trace.WriteLine("error: failed to parse line: "
                                   + e.ToString(), CATEGORY);
                            }
                        }
                    }

                    // The saved offset is either the end of the file or the start of an
                    // unterminated last line.
                    current_pos = fs.Seek(0, SeekOrigin.Current);

                    ArrayList complete = new ArrayList();
                    ArrayList incomplete = new ArrayList();

                    foreach (MTALogEntry log_entry in log_entries_list)
                    {
                        if (log_entry.isComplete)
                        {
                            complete.Add(log_entry);
                        }
                        else
                        {
                            incomplete.Add(log_entry);
                        }
                    }

                    // Only incomplete records stay pending, in their existing GUID order, so each
                    // completed record is returned once.
                    log_entries_list = incomplete;

                    sr_transaction.Close();

                    // sort by processed time
                    complete.Sort(new MTALogEntryComparerByProcessedTime());

                    return complete;
                }
                else
                {
                    // A missing or unopenable file gives an empty list with reset_list false.
                    return new ArrayList();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("error: getLatestLogEntries(): " + e.Message, CATEGORY);
                reset_list = false;
                return new ArrayList();
            }            
        }
    }
}
