/*
 * Drives the tool end to end. Each test builds a fresh temp site holding a pages folder with a
 * nested deeper folder, writes page files into it and calls Run, which points the working
 * directory and console at the site, invokes Main and returns the printed text. The assertions
 * then check the page bytes, the log file written in the site folder and the printed counts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BrenzRemoverTool.Tests
{
    /// <summary>
    /// Runs the program's entry point in a made-up site folder. The tests share the working
    /// directory and the console, so they stay in this one class and never run in parallel.
    /// </summary>
    public class MainModuleTests
    {
        /// <summary>
        /// The injected tag the tool should strip, planted whole so results compare exactly against
        /// it.
        /// </summary>
        const string Iframe = "<iframe style=\"height:1px\" src=\"http://www&#46;Brenz.pl/rc/\" frameborder=0 width=1></iframe>";

        static string NewSite()
        {
            // A random name under the temp path gives each test its own site.
            string site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(site, "pages", "deeper"));
            return site;
        }

        static string Run(string site)
        {
            string oldDirectory = Environment.CurrentDirectory;
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            var output = new StringWriter();
            try
            {
                Environment.CurrentDirectory = site;
                Console.SetOut(output);
                // An empty reader makes any console read in Main end at once instead of waiting.
                Console.SetIn(new StringReader(""));
                MainModule.Main();
            }
            finally
            {
                // The finally block restores all three even if Main throws, so later tests don't
                // run inside this site or print into a discarded writer.
                Environment.CurrentDirectory = oldDirectory;
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        [Fact]
        public void CleansWritablePagesAndReportsTheCounts()
        {
            string site = NewSite();
            string infected = Path.Combine(site, "pages", "infected.aspx");
            string clean = Path.Combine(site, "pages", "clean.aspx");
            string readOnly = Path.Combine(site, "pages", "readonly.aspx");
            string wide = Path.Combine(site, "pages", "wide.aspx");
            // Latin-1 is written without a preamble, so the expected bytes show the tool keeps a
            // page's encoding while removing both tags.
            Encoding latin1 = Encoding.GetEncoding(28591);
            File.WriteAllText(infected, "<p>caf\u00e9" + Iframe + "</p>" + Iframe, latin1);
            // Encoding.Unicode writes a UTF-16 preamble, which the expected bytes require to
            // survive cleaning.
            File.WriteAllText(wide, "<p>\u0142\u00f3d\u017a</p>" + Iframe, Encoding.Unicode);
            File.WriteAllText(clean, "<p>clean</p>");
            File.WriteAllText(readOnly, Iframe);
            // The read-only page can't be rewritten, so the counts are 3 infected (infected, wide,
            // readonly), 2 recovered, 1 failed, and clean.aspx is the only uninfected page out of
            // 4.
            new FileInfo(readOnly).IsReadOnly = true;

            string output = Run(site);

            Assert.Equal(latin1.GetBytes("<p>caf\u00e9</p>"), File.ReadAllBytes(infected));
            Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("<p>\u0142\u00f3d\u017a</p>")), File.ReadAllBytes(wide));
            Assert.Equal("<p>clean</p>", File.ReadAllText(clean));
            Assert.Equal(Iframe, File.ReadAllText(readOnly));
            string log = File.ReadAllText(Path.Combine(site, "BrenzRemoverLog.txt"));
            foreach (string count in new[] { "Total file count : 4", "Not infected : 1", "Infected : 3", "Recovered : 2", "Failed : 1" })
            {
                Assert.Contains(count, output);
                Assert.Contains(count, log);
            }
        }

        [Fact]
        public void SkipsPagesOutsideTheDirectSubfolders()
        {
            string site = NewSite();
            string top = Path.Combine(site, "top.aspx");
            string deeper = Path.Combine(site, "pages", "deeper", "deeper.aspx");
            File.WriteAllText(top, Iframe);
            File.WriteAllText(deeper, Iframe);

            // Both pages are missed, so only files directly inside a first-level subfolder are
            // scanned.
            Assert.Contains("Total file count : 0", Run(site));
            Assert.Equal(Iframe, File.ReadAllText(top));
            Assert.Equal(Iframe, File.ReadAllText(deeper));
        }

        [Fact]
        public void StopsWithTheMessageWhenTheLogCannotBeCreated()
        {
            string site = NewSite();
            // A directory with the log's name blocks creating the log, and Main should name it and
            // stop before counting.
            Directory.CreateDirectory(Path.Combine(site, "BrenzRemoverLog.txt"));

            string output = Run(site);

            Assert.Contains("BrenzRemoverLog.txt", output);
            Assert.DoesNotContain("Total file count", output);
        }
    }
}
