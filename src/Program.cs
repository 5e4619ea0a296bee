/*
 * Reads a board file of components and pads, merges each pad's listed connections into nets,
 * replaces them with a minimum spanning tree per net, and writes a rewritten copy plus an optional
 * report. Main sets up the shared reader, writer and report file, then DoTheWork runs four passes
 * in a fixed order over the same StreamReader, rewinding it between passes. All pad data lives in
 * parallel static arrays indexed by the order in which pad lines were read, and every lookup by
 * PAD_ID is a linear scan over the first Nrofpads entries. The first pass must register every pad
 * before the second can merge nets, and the new connections exist only after Optimize runs.
 */
using System;
using System.IO;

namespace PluginConsole
{
    static class Program
    {
        private enum DEFINE
        {
            MAXNUMBEROFPADS = 1000
        }
        /// <summary>
        /// Bounding box of the pads of the component currently being written, kept up to date by
        /// calculate_extend.
        /// </summary>
        private static int compXmin   = 0;
        private static int compYmin   = 0;
        private static int compXmax   = 0;
        private static int compYmax   = 0;
        private static string infile;
        private static string outfile;
        private static string reportfilename;
        /// <summary>
        /// When true, the report file is opened in Main and written by ReadConInfoFromFile and
        /// MakeReportLines.
        /// </summary>
        private static bool makereport = true;
        private static StreamWriter reportfile;
        private static StreamWriter sw;
        private static StreamReader sr;
        /// <summary>
        /// Capacity of every parallel array; ReadPadInfoFromFile stops the program before Nrofpads
        /// can reach it.
        /// </summary>
        private static int arraylength = 1000;
        private static int[] pad_id = new int[arraylength];
        private static int[] x = new int[arraylength];
        private static int[] y = new int[arraylength];
        /// <summary>
        /// Net id of each pad, which is the PAD_ID of some pad in the net, or -1 while the pad has
        /// no connection.
        /// </summary>
        private static int[] net = new int[arraylength];
        /// <summary>
        /// PAD_ID of the pad this pad is joined to in the new tree, or -1 for the first pad of each
        /// net and for pads in no net.
        /// </summary>
        private static int[] newcon = new int[arraylength];
        /// <summary>
        /// True once a pad is part of the tree being grown for its net in Optimize.
        /// </summary>
        private static bool[] opt = new bool[arraylength];
        private static int[] comp_nr = new int[arraylength]; //componentnr for ConVec calculation (as it is not relitive)
        private static int[] ConVecX = new int[arraylength]; //Connection vector
        private static int[] ConVecY = new int[arraylength];
        /// <summary>
        /// Number of cross-component links averaged into ConVecX and ConVecY for each pad.
        /// </summary>
        private static int[] ConVecWeight= new int[arraylength];
        private static int[] thiscost = new int[arraylength];
        /// <summary>
        /// Number of filled entries in every parallel array; all scans stop here.
        /// </summary>
        private static int Nrofpads = 0;
        private static int Totallength_old = 0;
        private static int Totallength_new = 0;
        private static int Nrofconnections = 0;
        private static int NrofNets = 0;
        private static bool verbose = false;
        /// <summary>
        /// Fills the whole capacity, not just the first Nrofpads entries, so lookups never see
        /// values from an earlier run.
        /// </summary>
        private static void clear_arrays() //cleara alla relevanta globala variabler
        {
            for (int i = 0;i < arraylength;i++) {
                pad_id[i] = -1;
                x[i] = -1;
                y[i] = -1;
                net[i] = -1;
                newcon[i] = -1;
                opt[i] = false;
                thiscost[i] = 0;
                ConVecX[i] = 0;
                ConVecY[i] = 0;
                ConVecWeight[i] = 0;
                comp_nr[i] = 0;
            }
            Nrofpads = 0;
            Totallength_old = 0;
            Totallength_new = 0;
            Nrofconnections = 0;
            NrofNets = 0;
        }
        /// <summary>
        /// Merges pad padnr and pad tocon into one net. A net id is always some pad's PAD_ID. If
        /// padnr has no net yet, it takes tocon's net. If tocon is also unassigned, both
        /// take tocon's id. If both pads already have different nets,
        /// every pad in tocon's net is renamed to padnr's net.
        /// </summary>
        private static void Addorgconnection(int padnr, int tocon)
        {
            // Example: padnr 5 with net 5 and tocon 8 with net 3 makes every pad on net 3 move to
            // net 5; if tocon's net is -1 or already 5, only pad 8 is set to 5.
            int c=getnet(padnr);
            // Only -1 means "no net": a net id of 0 is the net of the pad whose PAD_ID is 0.
            if (c < 0) {
                // When tocon was never read as a pad, getnet returns -1 below and both pads end up
                // with tocon's id as their net.
                setnet(padnr,tocon);
                c=getnet(tocon);
                if (c < 0) {
                    c = getnet(padnr);
                    setnet(tocon,c);
                }
                setnet(padnr,c);
            }
            else {
                c = getnet(padnr);
                int d = getnet(tocon);
                if (d >= 0 && d != c) {
                    renamesubnet(d,c);
                }
                else {
                    setnet(tocon, c);
                }
            }
        }
        /// <summary>
        /// Relabels every pad on net from, which joins two nets into one.
        /// </summary>
        private static void renamesubnet(int from, int to)
        {
            for (int i = 0; i < Nrofpads; i++) {
                if (net[i] == from) {
                    net[i] = to;
                }
            }
        }
        /// <summary>
        /// Sets the net on every entry with this PAD_ID, while getnet and getpadindex return only
        /// the first match.
        /// </summary>
        private static void setnet(int padnr, int con)
        {
            for (int i = 0; i < Nrofpads; i++) {
                if (pad_id[i] == padnr) {
                    net[i] = con;
                }
            }
        }
        private static int getnet(int padnr)
        {
            for (int i = 0; i < Nrofpads; i++) {
                if (pad_id[i] == padnr) {
                    return net[i];
                }
            }
            return(-1);
        }
        /// <summary>
        /// Returns the array index for a PAD_ID, or -1 if no pad with that id was read.
        /// </summary>
        private static int getpadindex(int padnr)
        {
            for (int i = 0; i < Nrofpads; i++) {
                if (pad_id[i] == padnr) {
                    return (i);
                }
            }
            return(-1);
        }
        /// <summary>
        /// Reads from the shared reader sr up to the end of the stream and fills pad_id, comp_nr, x
        /// and y. It leaves sr at the end of the stream for the next pass to rewind.
        /// </summary>
        private static void ReadPadInfoFromFile(string path)
        {
            string line;
            int componentnr=0;

            while (sr.Peek() >= 0) {
                line = sr.ReadLine();
                string[] padSeparators = { "PAD_ID=", ",CON", ";" };
                string[] conSeparators = { "=" };
                string[] posSeparators = { ",POS=", "/", ",SIZE_X=", ",FORM=" };
                // For a line such as "<prefix>PAD_ID=7,CON0=9,CON1=12;", words is ["<prefix>",
                // "7", "0=9", "1=12"], so words[1] is the pad id and any later entries are
                // connections.
                string[] words = line.Split(padSeparators, StringSplitOptions.RemoveEmptyEntries);
                if (line.Contains("BEGIN_COMPONENT")) {
                    // Pads before the first BEGIN_COMPONENT line get component number 0.
                    componentnr++;
                }
                if (words.Length >= 1) {
                    if (words.Length > 1) {
                        pad_id[Nrofpads] = stringtoint(words[1]);
                        comp_nr[Nrofpads] = componentnr;
                        string[] padPosition = words[0].Split(posSeparators, StringSplitOptions.RemoveEmptyEntries);
                        // Only when the prefix splits into exactly four pieces are the second and
                        // third taken as x and y; otherwise they keep the -1 set by clear_arrays.
                        if (padPosition.Length == 4) {
                            x[Nrofpads] = stringtoint(padPosition[1]);
                            y[Nrofpads] = stringtoint(padPosition[2]);
                        }
                        for (int i = 2; i < words.Length; i++) {
                            string[] subwords = words[i].Split(conSeparators, StringSplitOptions.RemoveEmptyEntries);
                        }
                        Nrofpads++;
                        // Stops past 999 pads so that every array index stays below 1000.
                        if (Nrofpads > (int)(DEFINE.MAXNUMBEROFPADS - 1)) {
                            Console.WriteLine("Error 134: Too many connected pads (max 999)");
                            Environment.Exit(134);
                        }
                    }
                }
            }
        }
        private static void ReadConInfoFromFile(string path)
        {
            // StreamReader keeps its own buffer, so it is discarded before seeking the base
            // stream; otherwise reading would go on from stale buffered text.
            sr.DiscardBufferedData();
            sr.BaseStream.Seek(0, SeekOrigin.Begin);
            
            if (makereport) {
                reportfile.WriteLine("Found pads (PADID=), pad coordinates (x,y) and connections (CON1=):\r\n");
            }
            while (sr.Peek() >= 0) {
                string line = sr.ReadLine();
                string[] padSeparators = { "PAD_ID=", ",CON", ";" };
                string[] conSeparators = { "=" };
               
                string[] words = line.Split(padSeparators, StringSplitOptions.RemoveEmptyEntries);
                int padid_temp = -1;
                int con_temp = -1;
               
                if (words.Length >= 1) {
                    if (words.Length > 1) {
                        padid_temp = stringtoint(words[1]);

                        if (makereport) {
                            reportfile.Write(string.Format("pad_id {0} x {1} y {2} CON: ", padid_temp, x[getindex(padid_temp)], y[getindex(padid_temp)]));
                        }
                        for (int i = 2; i < words.Length; i++) {
                            string[] subwords = words[i].Split(conSeparators, StringSplitOptions.RemoveEmptyEntries);
                            // Each entry such as "0=9" splits to ["0", "9"], and the second part
                            // is the connected PAD_ID.
                            if (subwords.Length > 1) {
                                con_temp = stringtoint(subwords[1]);
                                // This runs only after ReadPadInfoFromFile, because setnet and
                                // getnet find only pads that are already in the arrays.
                                Addorgconnection(padid_temp, con_temp);
                                // Adds the straight-line length of each listed connection, so a
                                // link written on both of its pads is counted once per listing.
                                Totallength_old += dist(getpadindex(padid_temp), getpadindex(con_temp));
                                if (makereport) {
                                    reportfile.Write(String.Format("{0} ", con_temp));
                                }
                            }
                        }
                        if (makereport) {
                            reportfile.WriteLine();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies the input to the output line by line, dropping lines that contain the TRACK
        /// string below and rewriting each pad line with its single new connection from Optimize.
        /// It closes both sr and sw, so it must be the last pass over the input.
        /// </summary>
        private static void WriteOptimisedFile(string infile, string outfile)
        {
            string line;
            bool component_start = false;
            int x_tp = 0;
            int y_tp = 0;
            int weight = 0;
            sr.DiscardBufferedData();
            sr.BaseStream.Seek(0, SeekOrigin.Begin);
            while (sr.Peek() >= 0) {
                line=sr.ReadLine();
                // Without ";" as a separator, words[1] may end in ';' and the last CON entry keeps
                // its ';'. Only words[0] and words[1] are written back, so the old CON entries are
                // dropped.
                string [] padSeparators = { "PAD_ID=",",CON" };
                
                 // Marks the next pad line as the first of a component, so calculate_extend
                 // restarts its bounding box there.
                 if (line.Contains("BEGIN_COMPONENT")) {
                    component_start = true;
                }
                if (line.Contains("TRACK,LAYER=7,WIDTH=2971")) {
                    continue;
                }

                if (line.Contains("END_COMPONENT")) {
                    x_tp = 0;
                    y_tp = 0;
                    weight = 0;
                }
                string[] words = line.Split(padSeparators, StringSplitOptions.RemoveEmptyEntries);
                // A line without PAD_ID is copied unchanged. An empty line splits to an empty
                // array and is left out.
                if (words.Length==1) {
                    sw.WriteLine(words[0]);
                }
                else if (words.Length > 1) {
                    sw.Write(words[0]);
                    sw.Write("PAD_ID=");
                    // A pad with no CON list ends its id with the ';'.
                    words[1] = words[1].TrimEnd(';');
                    sw.Write(words[1]);
                    int padid = stringtoint(words[1]);
                    int newcon = getnewcon(padid);
                    if (newcon==-1) {
                        sw.Write(";\r\n");
                    }
                    else {
                        sw.Write(",CON0=");
                        // Example: pad 7 with newcon 3 is written as "<prefix>PAD_ID=7,CON0=3;".
                        sw.Write(String.Format("{0:d};\r\n", newcon));
                    }
                    int padindex=getindex(padid);
                    calculate_extend(padindex, component_start);
                    component_start = false;
                    x_tp+=ConVecX[padindex]*ConVecWeight[padindex];
                    y_tp += ConVecY[padindex] * ConVecWeight[padindex];
                    weight += ConVecWeight[padindex];
                }
            }
            sr.Close();
            sw.Close();
        }
        /// <summary>
        /// Grows the box compXmin..compXmax by compYmin..compYmax to hold pad padnr, or resets it
        /// to that single point on a component's first pad. Example: pads at (5,5), (2,9) and (8,1)
        /// give x 2..8 and y 1..9.
        /// </summary>
        private static void calculate_extend(int padnr, bool component_start)
        {
            if (component_start) {
                compXmin = x[padnr];
                compYmin = y[padnr];
                compXmax = x[padnr];
                compYmax = y[padnr];
                return;
            }
            if(x[padnr] < compXmin) {
                compXmin=x[padnr];
            }
            if (x[padnr] > compXmax) {
                compXmax = x[padnr];
            }
            if (y[padnr] < compYmin) {
                compYmin = y[padnr];
            }
            if (y[padnr] > compYmax) {
                compYmax = y[padnr];
            }
            return;
        }
        /// <summary>
        /// Returns the new connection for a PAD_ID, or -1 both for a pad with no new connection and
        /// for an unknown id.
        /// </summary>
        private static int getnewcon(int padnr)
        {
            for (int i = 0; i < Nrofpads; i++) {
                if (pad_id[i] == padnr) {
                    return (newcon[i]);
                }
            }
            return(-1);
        }
        private static int getindex(int padnr)
        {
            for (int i = 0; i < Nrofpads; i++) {
                if (pad_id[i] == padnr) {
                    return(i);
                }
            }
            return(-1);
        }
        /// <summary>
        /// Returns -1 after printing a message when the text is not a number, so callers get -1
        /// instead of an exception for such text.
        /// </summary>
        private static int stringtoint(string s)
        {
            int ret = -1;
            // parse the string into an integer
            try{
                ret = int.Parse(s);
            } catch (FormatException) {
                Console.WriteLine("Unable to parse '" + s + "'");
            }
            return(ret);
        }
        /// <summary>
        /// Manhattan distance between two array indexes, with -1 or -2 when the first or the second
        /// index is negative. Example: (0,0) and (3,4) cost 7.
        /// </summary>
        private static int cost(int f, int t)
        {
            if (f < 0) {
                return (-1);
            }
            if (t < 0) {
                return (-2);
            }
            return (Math.Abs(x[f] - x[t]) + Math.Abs(y[f] - y[t]));
        }
        /// <summary>
        /// Euclidean distance rounded down to an int, with the same negative codes as cost.
        /// Example: (0,0) and (3,4) give 5.
        /// </summary>
        private static int dist(int f, int t)
        {
            if (f < 0) {
                return(-1);
            }
            if (t < 0) {
                return(-2);
            }
            float dx = x[f] - x[t];
            float dy = y[f] - y[t];
            return((int)Math.Sqrt(dx*dx + dy*dy));
        }

        /// <summary>
        /// Grows a minimum spanning tree inside each net by Manhattan cost, as in Prim's method.
        /// The first pad met in a net seeds it. Each round links the closest pair made of one tree
        /// pad and one pad not yet in the tree, until no pad is left outside. Example: seed A(0,0)
        /// with B(10,0) and C(10,5): B joins A at cost 10, then C joins B at cost 5 rather than A
        /// at cost 15.
        /// </summary>
        private static void Optimize()
        {
            int c;
            int h;
            int newpad;        //pad that should be connected
            int orgpad;        //closest unconnected pad in the net
            int conpad;        //already connected pad to connect to
            int i;
            int mincost;

            //Optimering
          
            for (int pad=0; pad < Nrofpads; pad++) {
                // A pad with net -1 has no connections: it is in no net and is left alone.
                if (!opt[pad] && net[pad] >= 0) {       //om inte optimerad
                    h=net[pad];                        //använd nät som endast har endast ett element
                    // Only the first pad reached in a net finds no tree pad there, so each net is
                    // seeded and counted once and later pads of that net are already in its tree.
                    if (!Anyconnected(h)) {
                        opt[pad]=true;
                        NrofNets++;
                    }
                    mincost=int.MaxValue;
                    orgpad=-1;
                    newpad=-1;
                    conpad=-1;
                    while (true) {
                        for (i=0; i < Nrofpads; i++) {
                            if(opt[i] && net[i]==h) {
                                // find_b_uc skips only the tree pad itself, so it returns -1 only
                                // when no pad of net h is left outside the tree; that ends the
                                // while loop below.
                                orgpad=find_b_uc(h,i);                //find unconnected pad on next that is closest to optimized pad in the netlist
                                if(orgpad < 0) {
                                    break;
                                }
                                c=cost(orgpad,i);
                                if (c < mincost) {
                                    mincost=c;
                                    newpad=orgpad;
                                    conpad=i;
                                }
                            }
                        }
                        if (orgpad==-1) {
                            break;
                        }

                        // Resets the minimum so the next round picks a pair afresh rather than
                        // comparing with the pair it has just used.
                        mincost=int.MaxValue;
                        if(newpad >= 0) {
                            newcon[newpad]=pad_id[conpad];
                            opt[newpad]=true;
                            Calc_ConVec(newpad, conpad);
                            Totallength_new += dist(newpad, conpad);
                            Nrofconnections++;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the index of the pad in thisnet that is not yet in the tree and is closest to
        /// thispad by Manhattan cost, or -1 if there is none; on a tie the lower index wins.
        /// </summary>
        private static int find_b_uc(int thisnet, int thispad)
        {
            int tempcost=int.MaxValue;
            int cost_uc=int.MaxValue;
            int newpad=-1;

            for (int pad=0; pad < Nrofpads; pad++) {
                if (pad!=thispad && net[pad]==thisnet && !opt[pad]) {
                    if ((cost_uc=cost(pad,thispad)) < tempcost) {
                        tempcost=cost_uc;
                        newpad=pad;
                    }
                }
            }
            return(newpad);
        }

        private static bool Anyconnected(int thisnet)
        {
            for (int i=0; i < Nrofpads; i++) {
                if (net[i]==thisnet && opt[i]) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps a running mean of the offset from each pad to the pads it is linked to in other
        /// components, using integer division. Example: weight 0 and offset (100,-40) give
        /// (100,-40) with weight 1, and then offset (50,0) gives (75,-20) with weight 2. Links
        /// inside one component change nothing.
        /// </summary>
        private static void Calc_ConVec(int p, int q)
        {
            if (comp_nr[p]!=comp_nr[q]) {
                ConVecX[p] = (ConVecX[p] * ConVecWeight[p] + (x[q] - x[p])) / (ConVecWeight[p] + 1);
                ConVecY[p] = (ConVecY[p] * ConVecWeight[p] + (y[q] - y[p])) / (ConVecWeight[p] + 1);
                ConVecWeight[p]++;

                ConVecX[q] = (ConVecX[q] * ConVecWeight[q] + (x[p] - x[q])) / (ConVecWeight[q] + 1);
                ConVecY[q] = (ConVecY[q] * ConVecWeight[q] + (y[p] - y[q])) / (ConVecWeight[q] + 1);
                ConVecWeight[q]++;
            }
            return;
        }
        static int Main(string[] args)
        {
            bool select_all = false;

            // The first argument must be the input path; any argument equal to "/A" is also
            // required below.
            if (args.Length == 0 || args[0] == "") {
                Console.WriteLine("Error 129: No command line arguments found");
                Console.ReadLine();
                Environment.Exit(129);
            }
            foreach (string s in args) {
                Console.WriteLine(s);
            }

            foreach (string s in args) {
                if (s == "/A") {
                    select_all = true;
                }
            }

            if (!select_all) {
                Console.WriteLine("Error 130: Only incomplete board transferred. Unselect all or Select all");
                Console.ReadLine();
                Environment.Exit(130);
            }


            infile = args[0];
            // outfile is the path cut at its last '.'. The report goes in the input's folder,
            // which needs a '\' in the path.
            outfile = infile.Substring(0, infile.LastIndexOf('.'));
            reportfilename = infile.Substring(0, infile.LastIndexOf('\\'));
            // Example: C:\b\board.txt gives the output C:\b\board_out.tmp and the report
            // C:\b\Reconnect_rep.txt.
            outfile += "_out.tmp";
            reportfilename += "\\Reconnect_rep.txt";

            try {
                sr = new StreamReader(infile);
                sw = new StreamWriter(outfile);
            if (makereport) {
                    Console.WriteLine("Report file: " + reportfilename);
                    reportfile = new StreamWriter(reportfilename);
                }
            } catch (Exception) {
                Console.WriteLine("Error 131: Could not open a file");
                Environment.Exit(131);
            }

            DoTheWork();
            Console.WriteLine("Done. Press enter to exit program");
            Console.ReadLine();
            // Returns 1 after a full run; error paths end earlier through Environment.Exit with
            // codes 129 to 134.
            return(1);
        }
        /// <summary>
        /// The order matters: pads must be loaded before nets are merged, nets before Optimize, and
        /// Optimize before writing, because WriteOptimisedFile reads newcon and closes the reader.
        /// </summary>
        private static void DoTheWork()
        {      
            clear_arrays();
            ReadPadInfoFromFile(infile);
            ReadConInfoFromFile(infile);
            Optimize();
            WriteOptimisedFile(infile, outfile);
            if (makereport) {
                MakeReportLines();
            }
        }
        /// <summary>
        /// Writes one row per pad index with every array value, then the totals, and closes the
        /// report file.
        /// </summary>
        private static void MakeReportLines()
        {
            reportfile.WriteLine("\r\nTable of arrays:\r\n");
            reportfile.Write(String.Format("{0,-5} {1,-10} {2,-10} {3,-10} {4,-10} {5,-10} {6,-10} {7,-10} {8,-10} {9,-10}\r\n", "x", "pad_id", "x", "y", "net", "newcon", "ConVecX", "ConVecY", "ConVecWgt","comp_nr"));
            for (int i = 0;i < Nrofpads;i++) {
                reportfile.Write(string.Format("{0,-5} {1,-10} {2,-10} {3,-10} {4,-10} {5,-10} {6,-10} {7,-10} {8,-10} {9,-10}\n", i, pad_id[i], x[i], y[i], net[i], newcon[i],ConVecX[i],ConVecY[i],ConVecWeight[i],comp_nr[i]));
            }
            reportfile.Write(String.Format("Number of connected pads: {0:d}\r\n" , Nrofpads));
            reportfile.Write(String.Format("Number of nets: {0:d}\r\n", NrofNets));
            reportfile.Write(String.Format("Number of connections after: {0:d}\r\n", Nrofconnections));
            // The before-total is divided by twice the factor used for the after-total, and both
            // use integer division.
            reportfile.Write(String.Format("Total connection lenght before: {0:d} mm\r\n", Totallength_old / (10000 * 2)));
            reportfile.Write(String.Format("Total connection lenght after: {0:d} mm\r\n", Totallength_new / 10000));
            reportfile.Close();
        }
    }
}
