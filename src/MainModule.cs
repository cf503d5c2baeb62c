/*
 * Removes an exact injected iframe string from .aspx pages one directory level below the current
 * working directory, rewriting each affected page in place. Per-file results go to the console and
 * to a log file in that directory. Main does a single pass: it opens the log, walks each
 * subdirectory's .aspx files, reads each page whole, then either strips the string or classifies
 * the page, updating counters. Totals are printed at the end, and any exception ends the run
 * early.
 */
using System;
using System.Linq;
using Microsoft.VisualBasic;
using System.IO;
using System.Text;

namespace BrenzRemoverTool
{
    static class MainModule
    {
        [STAThread]
        public static void Main()
        {
            string path;
            string sText;
            DirectoryInfo dirInfo;
            int filesInfected = 0;
            StreamWriter writer = null;
            int filesNotInfected = 0;
            int filesRecovered = 0;
            int filesFailed = 0;
            string sRecTarget;
            StreamReader reader;
            Encoding encoding;
            StreamWriter pageWriter;
            int FilesTotal = 0;

            try
            {
                path = Environment.CurrentDirectory;
                // The log is overwritten on each run. If this constructor throws, writer stays
                // null, which the catch block checks.
                writer = new StreamWriter(path + @"\BrenzRemoverLog.txt");
                // Matched as an exact literal, including the &#46; entity, so any variant in
                // spacing or quoting is counted as not infected.
                sRecTarget = "<iframe style=\"height:1px\" src=\"http://www&#46;Brenz.pl/rc/\" frameborder=0 width=1></iframe>";

                Console.WriteLine("Path : " + path);
                writer.WriteLine("BrenzRemoverTool - Output");
                writer.WriteLine("=========================");
                writer.WriteLine("Path : " + path);
                writer.WriteLine("");

                // Only immediate subfolders are visited, and GetFiles searches the top level of
                // each. Pages directly in the working directory or nested deeper are not scanned.
                foreach (string folder in Directory.GetDirectories(path))
                {
                    dirInfo = new DirectoryInfo(folder);

                    foreach (FileInfo file in dirInfo.GetFiles("*.aspx"))
                    {
                        FilesTotal += 1;
                        // Latin-1 maps each byte to one character, so a page without a byte order
                        // mark is written back byte for byte whatever its encoding.
                        reader = new StreamReader(file.FullName, Encoding.GetEncoding(28591), true);
                        sText = reader.ReadToEnd();

                        if (sText.Contains(sRecTarget))
                        {
                            filesInfected += 1;
                            // A read-only page is counted as both infected and failed and is left
                            // unchanged.
                            if (file.IsReadOnly == true)
                            {
                                filesFailed += 1;
                                reader.Close();
                                // not writeable - failed to recover
                                writer.WriteLine("[INFECTED; READONLY; " + file.FullName);
                                Console.WriteLine("[INFECTED; READONLY; " + file.FullName);
                            }
                            else
                            {
                                // revert changes
                                encoding = reader.CurrentEncoding;
                                // The encoding is captured while the reader is still open. The
                                // reader must then be closed, because its open handle would block
                                // the writer below from truncating the same file.
                                reader.Close();
                                // With false, the file is truncated. The page is written in the
                                // encoding the reader ended up with: Latin-1, unless a byte order
                                // mark was detected.
                                pageWriter = new StreamWriter(file.FullName, false, encoding);
                                // Replace strips every occurrence, so a page injected several
                                // times is cleaned in one write.
                                sText = sText.Replace(sRecTarget, "");
                                pageWriter.Write(sText);
                                pageWriter.Close();
                                filesRecovered += 1;
                                writer.WriteLine("[INFECTED; RECOVERED; " + file.FullName);
                                Console.WriteLine("[INFECTED; RECOVERED; " + file.FullName);
                            }
                        }
                        else
                        {
                            // not infected
                            Console.WriteLine("[NOT INFECTED; " + file.FullName);
                            // Clean pages are reported only on the console, not in the log.
                            filesNotInfected += 1;
                            reader.Close();
                        }
                    }
                }

                writer.WriteLine("");
                // Each page lands in exactly one branch, so total equals not infected plus
                // infected, and infected equals recovered plus failed.
                Console.WriteLine("Total file count : " + FilesTotal.ToString());
                writer.WriteLine("Total file count : " + FilesTotal.ToString());
                Console.WriteLine("Not infected : " + filesNotInfected.ToString());
                writer.WriteLine("Not infected : " + filesNotInfected.ToString());
                Console.WriteLine("Infected : " + filesInfected.ToString());
                writer.WriteLine("Infected : " + filesInfected.ToString());
                Console.WriteLine("Recovered : " + filesRecovered.ToString());
                writer.WriteLine("Recovered : " + filesRecovered.ToString());
                Console.WriteLine("Failed : " + filesFailed.ToString());
                writer.WriteLine("Failed : " + filesFailed.ToString());
                writer.Close();
                Console.WriteLine();
                Console.WriteLine("Press enter to close the console");
                // Waits for Enter so the console window stays open to show the totals.
                Console.ReadLine();
            }
            catch (Exception ex)

            {
                // After a failure the totals are never printed. Closing the writer flushes the log
                // lines written so far.
                Console.WriteLine(ex.Message);
                if (writer != null)
                    writer.Close();
                Console.ReadLine();
            }
        }
    }
}
