/*
 * Loads delimited text files into database tables over ODBC, one table and file pair at a time.
 * Command-line flags are parsed once into shared static state that the transfer step reads: the
 * DSN, truncate, error-log, skip and separator options. For each pair, the field separator is
 * either taken from the flag or detected by comparing per-line character counts. Then as many file
 * lines are skipped as the table already has rows, and each remaining line is inserted as a
 * parameterised row. A failed transfer stops the run and prints usage.
 */
using System;
using System.Text;
using System.Data.Odbc;
using System.Data;
using System.IO;
using System.Collections;

namespace mysqlxfer
{
    class Program
    {

        /// <summary>
        /// Both quote characters recognised around values: double and single.
        /// </summary>
        private const String QUOTES = "\"'";
        /// <summary>
        /// Maps the lower-cased first two characters of each flag to its value, or to null when no
        /// value followed.
        /// </summary>
        private static Hashtable clArgs = new Hashtable();
        /// <summary>
        /// Positional arguments in order, read by Main as table_name/file_name pairs.
        /// </summary>
        private static ArrayList otherArgs = new ArrayList();
        /// <summary>
        /// A null character here means no separator was determined.
        /// </summary>
        private static Char fieldSep = '\0';
        private static Boolean verbose = false;

        protected static void printUsage()
        {
            Console.WriteLine("usage: mysqlxfer [flags] -d dsn table_name file_name [table_name file_name]");
            Console.WriteLine("find the latest release and documentation at https://releases.example/mysqlxfer/");
            Console.WriteLine("flags:");
            Console.WriteLine("\t-d[sn] dsn_string\tODBC dsn of target database");
            Console.WriteLine("\t-t[runcate]\ttruncate the table first");
            Console.WriteLine("\t-e[rrorlog]\tlog failed inserts (table_name.err)");
            Console.WriteLine("\t-s[kip] [lines]\tskip first row[s]");
            Console.WriteLine("\t-f[ield] [separator]\tfield separator character (overrides automatic detection)");
        }

        /// <summary>
        /// Any flag followed by a token not starting with '-' takes that token as its value, and
        /// only the first two characters of the flag form the key. For example, "-skip 2 -truncate
        /// t f" gives "-s"="2" and "-t"="t", leaving only "f" as a positional argument.
        /// </summary>
        protected static void parseArgs(String[] args)
        {
            int i = 0;
            while (i < args.Length)
            {
                if (args[i].StartsWith("-") && args[i].Length > 1)
                {
                    if (++i < args.Length && !args[i].StartsWith("-"))
                    {
                        clArgs[args[i - 1].Substring(0, 2).ToLower()] = args[i++];
                    }
                    else
                        clArgs[args[i - 1].Substring(0, 2).ToLower()] = null;
                }
                else
                    otherArgs.Add(args[i++]);
            }
        }

        /// <summary>
        /// Counts the non-alphanumeric characters outside quotes on each line, leaving out quotes
        /// and characters already rejected. Each later line is compared against the first line's
        /// counts, since `last` is set only once. A character that is new or has a different count
        /// is rejected. For example, "a, b,c" and then "p,q,r" leaves ',' as the only counted key
        /// with a matching count (2), so ',' is returned.
        /// </summary>
        protected static Char findFieldSeparator(string fileName)
        {
            TextReader infile = new StreamReader(fileName);
            Hashtable last = null;
            Hashtable current = new Hashtable();
            StringBuilder seps = new StringBuilder(QUOTES);

            String line;
            Char quote;
            int i;
            Boolean found;

            while ((line = infile.ReadLine()) != null)
            {
                // strip out doubled quotes
                line = line.Replace("\"\"", "x").Replace("''", "x");
                quote = '\0';
                for (i = 0; i < line.Length; i++)
                {
                    if (QUOTES.Contains(line[i].ToString()))
                    {
                        // While inside a quote, only the same quote character closes it, so an
                        // apostrophe inside double quotes is ignored.
                        if (quote != '\0')
                        {
                            if (quote == line[i])
                                quote = '\0';
                        }
                        else
                            quote = line[i];
                    }
                    else if (quote == '\0')
                    { // don't bother counting ones in quotations
                        if (!(seps.ToString()).Contains(line[i].ToString()) && (Char.IsLetterOrDigit(line[i]) == false))
                        {
                            // new character
                            if (current.ContainsKey(line[i]))
                                current[line[i]] = (int)current[line[i]] + 1;
                            else
                                current.Add(line[i], 1);
                        }
                    }
                }
                found = false;
                if (last == null)
                {
                    last = current;
                    current = new Hashtable();
                }
                else
                {
                    foreach (Char c in current.Keys)
                    {
                        if (last.ContainsKey(c))
                        {
                            if ((int)last[c] != (int)current[c])
                            {
                                seps.Append(c);
                                found = true;
                            }
                        }
                        else
                        {
                            seps.Append(c);
                            found = true;
                        }
                    }
                    // A line with a single candidate whose count matches the first line decides
                    // the result. Lines with several candidates keep going.
                    if (!found)
                    { // done, but might be a length one hash
                        if (current.Keys.Count == 1)
                            foreach (Char c in current.Keys)
                            {
                                infile.Close();
                                return c;
                            }
                    }
                    current.Clear();
                }
            }

            // shouldn't really get here
            infile.Close();
            // Reached when the file ends without a decision, including a one-line file. The caller
            // treats the null character as a failure.
            return '\0';
        }

        /// <summary>
        /// Removes one pair of matching outer quotes. "'abc'" becomes "abc", while "'abc\"" and a
        /// lone quote are returned unchanged.
        /// </summary>
        protected static String stripQuotes(String value)
        {
            if (value.Length > 1)
            {
                if (QUOTES.Contains(value[0].ToString()) && value[0] == value[value.Length - 1])
                    return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        /// <summary>
        /// Returns false on a missing file, a flag without its needed value, an unparsable skip
        /// count or no separator. Main then prints usage and stops.
        /// </summary>
        protected static Boolean doTransfer(String tableName, String fileName)
        {
            TextWriter errFile = null;
            if (clArgs.ContainsKey("-e"))
                errFile = new StreamWriter(string.Format("{0}.err", tableName), false);
            if (!File.Exists(fileName))
                return false;
            if (clArgs.ContainsKey("-f"))
            {
                if (clArgs["-f"] == null)
                    return false;
                // Only the first character of the -f value is used.
                fieldSep = ((String)clArgs["-f"])[0];
            }
            else
                fieldSep = findFieldSeparator(fileName);
            if (fieldSep == '\0')
            {
                Console.WriteLine("unable to detect field separator, use -field x option");
                return false;
            }
            TextReader infile = new StreamReader(fileName);

            // process skipping first line[s]
            if (clArgs.ContainsKey("-s"))
            {
                // A bare -s skips exactly one line.
                int skipLines = 1;
                if (clArgs["-s"] != null)
                {
                    if (!Int32.TryParse((String)clArgs["-s"], out skipLines))
                        return false;
                }
                while (skipLines-- > 0)
                    infile.ReadLine();
            }

            String dsn = (String)clArgs["-d"];
            if (dsn == null)
                return false;

            OdbcConnection conn = new OdbcConnection(dsn);
            conn.Open();
            OdbcCommand command = conn.CreateCommand();

            // process truncate request
            if (clArgs.ContainsKey("-t"))
            {
                command.CommandText = string.Format("TRUNCATE TABLE {0};", tableName);
                command.ExecuteNonQuery();
            }

            // now get number of lines in table, so skip that many lines from text file
            command.CommandText = string.Format("SELECT COUNT(*) FROM {0}", tableName);
            int lines = 0;
            if (!Int32.TryParse(command.ExecuteScalar().ToString(), out lines))
            {
                Console.WriteLine("unable to determine current number of records in table");
            }
            Console.WriteLine("table currently contains {0} records", lines);
            if (lines > 0)
                Console.WriteLine("skipping {0} lines in {1}", lines, fileName);
            while (lines-- > 0 && infile.ReadLine() != null)
                ;
            if (lines > 0)
                return false;

            // then start transfering
            String line;
            int count = 0;
            if (!verbose)
                Console.Write("inserting rows:");
            // Stops early if the connection leaves the Open state.
            while ((line = infile.ReadLine()) != null && (conn.State & ConnectionState.Open) == ConnectionState.Open)
            {
                // A quoted value containing the separator is split into several pieces here and
                // rejoined below.
                String[] vals = line.Split(fieldSep);
                StringBuilder ins = new StringBuilder();
                // Parameters are reused across rows on one command, so they are cleared before
                // each row.
                command.Parameters.Clear();
                ins.Append(string.Format("INSERT INTO {0} VALUES(", tableName));
                int i = 0;
                Boolean first = true;
                while (i < vals.Length)
                {
                    String val = stripQuotes(vals[i++]);
                    if (val.Length > 0)
                    {
                        if (QUOTES.Contains(val[0].ToString()))
                        { // value was enclosed in quotes so rejoin in case any field separators were actually in value
                            Char q = val[0];
                            StringBuilder newVal = new StringBuilder(val);
                            // Appends the following pieces until one ends with the opening quote.
                            // For "1,\"a,b\",3", the pieces "\"a" and "b\"" rejoin as "\"a,b\"",
                            // which is stripped to "a,b". The `i++` after the loop steps past the
                            // closing piece.
                            for (; i < vals.Length; i++)
                            {
                                newVal.Append(fieldSep);
                                newVal.Append(vals[i]);
                                if (vals[i].Length > 0 && vals[i][vals[i].Length - 1] == q)
                                    break;
                            }
                            i++;
                            val = stripQuotes(newVal.ToString());
                        }
                    }
                    if (!first)
                        ins.Append(',');
                    else
                        first = false;
                    // ODBC parameters are positional '?' markers, so the "p" names only need to be
                    // distinct. Every value is bound as a string.
                    ins.Append('?');
                    command.Parameters.AddWithValue("p" + command.Parameters.Count, val);
                }
                ins.Append(')');
                command.CommandText = ins.ToString();
                try
                {
                    // A row counts as inserted only when exactly one row is reported affected.
                    if (command.ExecuteNonQuery() != 1 && errFile != null)
                    {
                        errFile.WriteLine(line);
                        errFile.Flush();
                    }
                    else
                    {
                        count++;
                        if (verbose)
                            Console.WriteLine(line);
                        else if (count % 10 == 0)
                            Console.Write(".");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                    if (errFile != null)
                    {
                        errFile.WriteLine(line);
                        errFile.Flush();
                    }
                }
            }
            if (verbose == false)
                Console.WriteLine("");
            Console.WriteLine("{0} rows inserted", count);
            // cleanup
            command.Dispose();
            conn.Close();
            infile.Close();
            if (errFile != null)
                errFile.Close();
            return true;
        }

        public static void Main(string[] args)
        {
            parseArgs(args);
            verbose = clArgs.ContainsKey("-v");
            // Requires at least one complete table/file pair. An odd number of positional
            // arguments prints usage without transferring anything.
            if (otherArgs.Count / 2 > 0 && otherArgs.Count % 2 == 0)
            {
                for (int i = 0; i < otherArgs.Count; i += 2)
                {
                    // Prints the file, then the table it loads into.
                    Console.WriteLine("{0} => {1}", otherArgs[i + 1], otherArgs[i]);
                    if (doTransfer((String)otherArgs[i], (String)otherArgs[i + 1]) == false)
                    {
                        printUsage();
                        return;
                    }
                }
            }
            else
                printUsage();
        }
    }
}
