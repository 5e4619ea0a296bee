/*
 * Tests PluginConsole.exe from outside, as a separate Mono process, and checks its exit code,
 * console text, rewritten board and report. Every test goes through run. It writes the board into
 * a fresh temp folder, starts the process, drains its stdout and reads back any board_out.tmp and
 * Reconnect_rep.txt before deleting the folder. pad builds the SMDPAD lines, so inputs and
 * expected outputs share one format and can be compared line by line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PluginConsole.Tests
{
    /// <summary>
    /// Each test plays the host's part: it writes a board, starts the built PluginConsole.exe
    /// under Mono with the board's path and /A, and reads what the plug-in printed and wrote.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Relative to the process working directory, which run sets to the temp root; the
        /// backslash form relies on MONO_IOMAP below to resolve on non-Windows systems.
        /// </summary>
        private const string BOARD = @"run\board.txt";
        private class Result
        {
            public int code;
            public string printed;
            public string[] output;   // dir/board_out.tmp, null when it was not written
            public string report;     // dir/Reconnect_rep.txt, null when it was not written
        }
        /// <summary>
        /// dir must match the folder named in the board argument, because the board is written
        /// there and the outputs are looked for there. The GUID root keeps parallel tests apart.
        /// </summary>
        private static Result run(string dir, string[] board, params string[] args)
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, dir));
            // Lines are joined with CRLF and end with a trailing CRLF.
            File.WriteAllText(Path.Combine(root, dir, "board.txt"), string.Join("\r\n", board) + "\r\n");
            ProcessStartInfo psi = new ProcessStartInfo("mono") {
                WorkingDirectory = root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Lets Mono map the Windows-style backslash paths passed as arguments onto the real
            // file system.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PluginConsole.exe"));
            foreach (string a in args) {
                psi.ArgumentList.Add(a);
            }
            Result r = new Result();
            using (Process p = Process.Start(psi)) {
                // Closing stdin gives the program end of input at once, so its "Press enter" wait
                // cannot block the test.
                p.StandardInput.Close();
                // Stdout is read to the end before WaitForExit so a full pipe buffer cannot
                // deadlock the child.
                r.printed = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                r.code = p.ExitCode;
            }
            string output = Path.Combine(root, dir, "board_out.tmp");
            string report = Path.Combine(root, dir, "Reconnect_rep.txt");
            r.output = File.Exists(output) ? File.ReadAllLines(output) : null;
            r.report = File.Exists(report) ? File.ReadAllText(report) : null;
            // The outputs are read before the folder is deleted; a missing file leaves the field
            // null.
            Directory.Delete(root, true);
            return(r);
        }
        /// <summary>
        /// For example, pad(5, 0, 20000, 1, 3) gives
        /// "SMDPAD,LAYER=1,POS=0/20000,SIZE_X=10000,SIZE_Y=10000,PAD_ID=5,CON0=1,CON1=3;".
        /// </summary>
        private static string pad(int id, int x, int y, params int[] cons)
        {
            string line = string.Format("SMDPAD,LAYER=1,POS={0}/{1},SIZE_X=10000,SIZE_Y=10000,PAD_ID={2}", x, y, id);
            for (int i = 0; i < cons.Length; i++) {
                line += string.Format(",CON{0}={1}", i, cons[i]);
            }
            return(line + ";");
        }

        // Two nets over three components; each net's CON lists run through its far pad.
        private static readonly string[] twonets = {
            "BEGIN_COMPONENT;", pad(1, 0, 0, 5), pad(2, 50000, 0, 6), "END_COMPONENT;",
            "BEGIN_COMPONENT;", pad(3, 0, 10000, 5), pad(4, 50000, 10000, 6), "END_COMPONENT;",
            "BEGIN_COMPONENT;", pad(5, 0, 20000, 1, 3), pad(6, 50000, 20000, 2, 4), "END_COMPONENT;",
            "TRACK,LAYER=1,WIDTH=5000,P0=0/0,P1=0/10000;",
            "TRACK,LAYER=7,WIDTH=2971,P0=0/0,P1=50000/0;"
        };
        /// <summary>
        /// Each net becomes a chain in pad order: 1 is a root, 3 links to 1 and 5 to 3 (likewise 2,
        /// 4, 6). The layer-7 track is gone while the layer-1 track is kept.
        /// </summary>
        private static readonly string[] reconnected = {
            "BEGIN_COMPONENT;", pad(1, 0, 0), pad(2, 50000, 0), "END_COMPONENT;",
            "BEGIN_COMPONENT;", pad(3, 0, 10000, 1), pad(4, 50000, 10000, 2), "END_COMPONENT;",
            "BEGIN_COMPONENT;", pad(5, 0, 20000, 3), pad(6, 50000, 20000, 4), "END_COMPONENT;",
            "TRACK,LAYER=1,WIDTH=5000,P0=0/0,P1=0/10000;"
        };

        [Fact]
        public void reconnect_writes_one_nearest_neighbour_tree_per_net()
        {
            Result r = run("run", twonets, BOARD, "/A");
            // Success is reported as exit code 1, not 0.
            Assert.Equal(1, r.code);
            Assert.Equal(reconnected, r.output);
            // The report path is printed relative to the board's folder, in backslash form.
            Assert.Contains(@"Report file: run\Reconnect_rep.txt", r.printed);
            Assert.Contains("Done. Press enter to exit program", r.printed);
        }

        [Fact]
        public void its_own_output_reconnects_to_the_same_board()
        {
            // Roots have no CON list, and each CON stands on the child's line alone.
            Result r = run("run", reconnected, BOARD, "/A");
            Assert.Equal(1, r.code);
            // Reconnecting the expected output reproduces it exactly, so the rewrite is stable.
            Assert.Equal(reconnected, r.output);
            Assert.Contains("Number of nets: 2", r.report);
        }

        [Fact]
        public void pads_without_connections_stay_unconnected()
        {
            string[] lone = { pad(7, 0, 90000), pad(8, 10000, 90000) };
            Result r = run("run", twonets.Concat(lone).ToArray(), BOARD, "/A");
            Assert.Equal(reconnected.Concat(lone).ToArray(), r.output);
            // The two lone pads add nothing to the four connections of the two chains.
            Assert.Contains("Number of connections after: 4", r.report);
        }

        [Fact]
        public void an_empty_line_is_left_out()
        {
            // Take(4) is the first component, so the empty line sits between components.
            Result r = run("run", twonets.Take(4).Append("").Concat(twonets.Skip(4)).ToArray(), BOARD, "/A");
            Assert.Equal(1, r.code);
            Assert.Equal(reconnected, r.output);
            Assert.Contains("Number of nets: 2", r.report);
        }

        [Fact]
        public void output_goes_beside_a_board_in_a_folder_with_a_dot()
        {
            // board_out.tmp is expected inside my.dir, so the dot in the folder name must not be
            // taken as the file's extension.
            Result r = run("my.dir", twonets, @"my.dir\board.txt", "/A");
            Assert.Equal(reconnected, r.output);
        }

        [Fact]
        public void report_lists_pads_arrays_counts_and_lengths()
        {
            Result r = run("run", twonets, BOARD, "/A");
            foreach (string s in new[] { "pad_id 1 x 0 y 0 CON: 5 ", "pad_id 2 x 50000 y 0 CON: 6 ",
                    "pad_id 3 x 0 y 10000 CON: 5 ", "pad_id 4 x 50000 y 10000 CON: 6 ",
                    "pad_id 5 x 0 y 20000 CON: 1 3 ", "pad_id 6 x 50000 y 20000 CON: 2 4 ",
                    "Number of connected pads: 6", "Number of nets: 2", "Number of connections after: 4",
                    "Total connection lenght before: 6 mm", "Total connection lenght after: 4 mm" }) {
                // Before: 1-5 is 20000, 3-5 is 10000, 2-6 is 20000 and 4-6 is 10000, total 60000,
                // shown as 6 mm. After: four links of 10000 each, total 40000, shown as 4 mm.
                Assert.Contains(s, r.report);
            }
            // Pad 5 (index 4) joins pad 3 of another component: its vector points 10000 down, weight 1.
            string row = r.report.Split('\n').Select(l => string.Join(" ", l.Split(' ', StringSplitOptions.RemoveEmptyEntries))).First(l => l.StartsWith("4 5 "));
            Assert.Equal("4 5 0 20000 5 3 0 -10000 1 3", row);
        }

        [Theory]
        [InlineData("", 129, "Error 129: No command line arguments found")]
        [InlineData(BOARD, 130, "Error 130: Only incomplete board transferred. Unselect all or Select all")]
        [InlineData(@"run\none.txt /A", 131, "Error 131: Could not open a file")]
        public void refusals(string args, int code, string message)
        {
            // Arguments are split on spaces, so the empty case passes none, the second omits /A
            // and the third names a file that is not written.
            Result r = run("run", twonets, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(code, r.code);
            Assert.Contains(message, r.printed);
        }

        [Theory]
        [InlineData(999, 1, "Done. Press enter to exit program")]
        [InlineData(1000, 134, "Error 134: Too many connected pads (max 999)")]
        public void at_most_999_pads(int pads, int code, string message)
        {
            // Pads connected in pairs; the last, odd one joins the pair before it.
            string[] board = Enumerable.Range(1, pads).Select(i => pad(i, i * 10000, 0, i % 2 == 1 && i < pads ? i + 1 : i - 1)).ToArray();
            // With 1000 pads, pad 1000 is even and links back to 999, so every pad is in a pair
            // and only the count triggers error 134; with 999 pads, the odd pad 999 links to 998.
            Result r = run("run", board, BOARD, "/A");
            Assert.Equal(code, r.code);
            Assert.Contains(message, r.printed);
        }

        [Fact]
        public void subnets_joined_by_a_later_pad_become_one_net()
        {
            // Pads 1-2 and 3-4 first appear as two separate pairs; pad 2's CON to 3 then merges
            // them. The expected output keeps the input line order: 1 root, 3 to 2, 2 to 1, 4 to
            // 3.
            Result r = run("run", new[] { pad(1, 0, 0, 2), pad(3, 0, 20000, 4), pad(2, 0, 10000, 1, 3), pad(4, 0, 30000, 3) }, BOARD, "/A");
            Assert.Equal(new[] { pad(1, 0, 0), pad(3, 0, 20000, 2), pad(2, 0, 10000, 1), pad(4, 0, 30000, 3) }, r.output);
            Assert.Contains("Number of nets: 1", r.report);
        }

        [Fact]
        public void a_pad_with_id_0_stays_in_its_net()
        {
            // Pad 0 is expected linked to 1 and pad 2 linked to 0, so CON=0 is treated as a real
            // pad and all four pads form one net of three links.
            Result r = run("run", new[] { pad(1, 0, 0, 0), pad(0, 10000, 0, 1, 2), pad(2, 20000, 0, 0, 3), pad(3, 30000, 0, 2) }, BOARD, "/A");
            Assert.Equal(new[] { pad(1, 0, 0), pad(0, 10000, 0, 1), pad(2, 20000, 0, 0), pad(3, 30000, 0, 2) }, r.output);
            Assert.Contains("Number of nets: 1", r.report);
            Assert.Contains("Number of connections after: 3", r.report);
        }
    }
}
