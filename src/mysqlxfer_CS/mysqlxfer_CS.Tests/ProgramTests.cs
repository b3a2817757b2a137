/*
 * End-to-end tests for a command-line loader that reads delimited text files into database tables.
 * Each test writes an input file into a temporary folder and starts the built program with dotnet
 * and the chosen flags. It then checks what the program printed and reads the tables back over
 * ODBC. The constructor recreates two empty three-column tables before each test, and run() swaps
 * the placeholder argument "DSN" for the real connection string.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace mysqlxfer.Tests
{
    // Runs the built program as its users do, against the MariaDB that .ci/run starts.
    public class ProgramTests
    {
        /// <summary>
        /// The connection string comes from MYSQLXFER_DSN when that is set, otherwise the local
        /// default. sql() uses it directly, and run() passes it to the program in place of "DSN".
        /// </summary>
        private static readonly String dsn = Environment.GetEnvironmentVariable("MYSQLXFER_DSN")
            ?? "Driver={MariaDB Unicode};Server=localhost;Database=mysqlxfer_test;User=mysqlxfer;Password=mysqlxfer;";
        /// <summary>
        /// Each test instance gets its own fresh folder, so files the program leaves behind, such
        /// as people.err, are not seen by other tests.
        /// </summary>
        private readonly String dir = Directory.CreateTempSubdirectory("mysqlxfer").FullName;

        public ProgramTests()
        {
            // xUnit creates a new instance for every test, so each test starts with both tables
            // empty and with identical columns.
            sql("DROP TABLE IF EXISTS people", "DROP TABLE IF EXISTS places",
                "CREATE TABLE people (id INT, name VARCHAR(50), age INT)",
                "CREATE TABLE places (id INT, name VARCHAR(50), age INT)");
        }

        // writes fileName into the working folder, runs the program there and returns what it printed
        private String run(String fileName, String text, params String[] args)
        {
            File.WriteAllText(Path.Combine(dir, fileName), text);
            // Only standard output is captured. It is read to the end before WaitForExit, so a
            // full pipe cannot leave the child blocked while the test waits.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // Runs the mysqlxfer.dll built next to the test assembly, the same way a user would
            // run it.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mysqlxfer.dll"));
            foreach (String arg in args)
                start.ArgumentList.Add(arg == "DSN" ? dsn : arg);
            using (Process p = Process.Start(start))
            {
                String output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        // runs each statement and returns the rows of the last one as "a|b|c"
        private static List<String> sql(params String[] statements)
        {
            List<String> rows = new List<String>();
            using (OdbcConnection conn = new OdbcConnection(dsn))
            {
                conn.Open();
                OdbcCommand cmd = conn.CreateCommand();
                foreach (String statement in statements)
                {
                    // Clearing on every statement means only the last statement's rows are
                    // returned. A statement that yields no rows, such as DROP or INSERT, leaves
                    // the list empty.
                    rows.Clear();
                    cmd.CommandText = statement;
                    using (OdbcDataReader reader = cmd.ExecuteReader())
                        while (reader.Read())
                            rows.Add(String.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                }
            }
            return rows;
        }

        [Fact]
        public void LoadFindsSeparatorAndKeepsQuotedValuesWhole()
        {
            // One quoted line plus lines for ids 2 through 24, since Range(2, 23) yields 2..24,
            // gives 24 lines in all.
            String text = "1,\"Smith, John\",30\n" + String.Concat(Enumerable.Range(2, 23).Select(i => i + ",n,1\n"));
            String output = run("in.csv", text, "-d", "DSN", "people", "in.csv");
            Assert.Contains("inserting rows:..\n24 rows inserted", output);
            List<String> rows = sql("SELECT * FROM people");
            Assert.Equal(24, rows.Count);
            Assert.Equal("1|Smith, John|30", rows[0]);
            // a field that is one quote, or opens a quote it never closes, does not stop the run
            run("in.csv", "25,\",\",1\n26,b,\"1\n27,c,1\n", "-t", "-d", "DSN", "people", "in.csv");
            Assert.Equal(new[] { "25|,|1", "27|c|1" }, sql("SELECT * FROM people WHERE id <> 26"));
        }

        [Fact]
        public void FieldFlagSetsSeparatorThatDetectionCannotFind()
        {
            String output = run("in.txt", "1;A.B;30\n2;C.D;40\n", "-d", "DSN", "people", "in.txt");
            // With ';' between fields and '.' inside them, detection fails. The program prints the
            // message and usage and inserts nothing.
            Assert.Contains("unable to detect field separator, use -field x option\nusage:", output);
            Assert.Empty(sql("SELECT * FROM people"));
            run("in.txt", "1;A.B;30\n2;C.D;40\n", "-f", ";", "-d", "DSN", "people", "in.txt");
            Assert.Equal(new[] { "1|A.B|30", "2|C.D|40" }, sql("SELECT * FROM people"));
        }

        [Fact]
        public void SkipDropsFirstLineOrFirstN()
        {
            run("in.csv", "0,h,0\n1,a,2\n2,b,3\n", "-s", "-d", "DSN", "people", "in.csv");
            Assert.Equal(new[] { "1|a|2", "2|b|3" }, sql("SELECT * FROM people"));
            // A number after -s skips that many lines, here both header lines. -t clears the rows
            // from the first run.
            run("in.csv", "x,y,z\nid,name,age\n3,c,4\n", "-t", "-s", "2", "-d", "DSN", "people", "in.csv");
            Assert.Equal(new[] { "3|c|4" }, sql("SELECT * FROM people"));
        }

        [Fact]
        public void TruncateEmptiesTableFirst()
        {
            sql("INSERT INTO people VALUES (9,'old',9), (8,'old',8)");
            run("in.csv", "1,a,2\n2,b,3\n", "-t", "-d", "DSN", "people", "in.csv");
            Assert.Equal(new[] { "1|a|2", "2|b|3" }, sql("SELECT * FROM people"));
        }

        [Fact]
        public void ErrorLogKeepsRefusedLineAndGoesOn()
        {
            // The third column "x" is not an INT, so the second line is refused while the lines
            // around it still load.
            String output = run("in.csv", "1,a,2\n2,b,x\n3,c,4\n", "-e", "-d", "DSN", "people", "in.csv");
            Assert.Contains("error: ", output);
            // With -e the refused line, newline included, goes to a file named after the table in
            // the working folder.
            Assert.Equal("2,b,x\n", File.ReadAllText(Path.Combine(dir, "people.err")));
            Assert.Equal(new[] { "1|a|2", "3|c|4" }, sql("SELECT * FROM people"));
        }

        [Fact]
        public void ResumeSkipsLinesAlreadyInTable()
        {
            sql("INSERT INTO people VALUES (1,'a',2), (2,'b',3)");
            // The two rows already present match the first two lines, so only the third is
            // inserted.
            String output = run("in.csv", "1,a,2\n2,b,3\n3,c,4\n", "-d", "DSN", "people", "in.csv");
            Assert.Contains("skipping 2 lines in in.csv", output);
            Assert.Equal(new[] { "1|a|2", "2|b|3", "3|c|4" }, sql("SELECT * FROM people"));
            // The table now holds three rows but the file has one line, and the program prints
            // usage and adds nothing.
            output = run("in.csv", "1,a,2\n", "-f", ",", "-d", "DSN", "people", "in.csv");
            Assert.Contains("usage:", output);
            Assert.Equal(3, sql("SELECT * FROM people").Count);
        }

        [Fact]
        public void VerbosePrintsEachLine()
        {
            String output = run("in.csv", "1,a,2\n2,b,3\n", "-v", "-d", "DSN", "people", "in.csv");
            // With -v every line is echoed after the "records" heading and before the summary.
            Assert.Contains("records\n1,a,2\n2,b,3\n2 rows inserted", output);
        }

        [Fact]
        public void SeveralPairsLoadEachTable()
        {
            // run() writes only one file, so the second input is written here beforehand.
            File.WriteAllText(Path.Combine(dir, "b.csv"), "2,b,3\n3,c,4\n");
            String output = run("a.csv", "1,a,2\n2,b,3\n", "-d", "DSN", "people", "a.csv", "places", "b.csv");
            Assert.Contains("a.csv => people", output);
            Assert.Contains("b.csv => places", output);
            Assert.Equal(2, sql("SELECT * FROM people").Count);
            Assert.Equal(new[] { "2|b|3", "3|c|4" }, sql("SELECT * FROM places"));
        }

        /// <summary>
        /// The cases are: no arguments, a table without a file, no -d, a file that does not exist,
        /// and a skip count that is not a number.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("-d", "DSN", "people", "in.csv", "places")]
        [InlineData("people", "in.csv")]
        [InlineData("-d", "DSN", "people", "missing.csv")]
        [InlineData("-s", "x", "-d", "DSN", "people", "in.csv")]
        public void BadArgumentsPrintUsageAndLoadNothing(params String[] args)
        {
            Assert.Contains("usage: mysqlxfer [flags] -d dsn", run("in.csv", "1,a,2\n2,b,3\n", args));
            Assert.Empty(sql("SELECT * FROM people"));
        }
    }
}
