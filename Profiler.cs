/*
 * Times method calls in a using-style pattern: constructing a Profiler records the calling
 * method's name and starts a stopwatch, and Dispose adds one call and the elapsed milliseconds to
 * a static per-method counter. StartSession sets the solution file and clears the counters when
 * profiling is enabled. EndSession writes a table sorted by total time next to the solution file,
 * then clears the file so timing stops until the next StartSession.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension
{
    class Profiler : IDisposable
    {
        /// <summary>
        /// Per-method tally keyed by method name; calls and total_milliseconds grow only in
        /// Dispose.
        /// </summary>
        private class Counter
        {
            public string method;
            public long calls;
            public long total_milliseconds;

            public Counter(string method)
            {
                this.method = method;
            }
        }

        private static Dictionary<string, Counter> counters = new Dictionary<string, Counter>();
        private static string currentSolutionFile = null;
        private static bool profilingEnabled = false;

        private Stopwatch watch;
        private Counter counter;

        public Profiler()
        {
            // If profiling is off or no session is open, watch and counter stay null, so Dispose
            // does nothing.
            if(profilingEnabled && currentSolutionFile != null)
            {
                watch = new Stopwatch();

                // Frame 1 is the method that constructed this Profiler; only the bare name is
                // kept, so same-named methods in different classes share one counter.
                string method = new StackTrace().GetFrame(1).GetMethod().Name;

                // The first use of a name creates and registers its counter; later uses reuse it.
                if(!counters.ContainsKey(method))
                {
                    counter = new Counter(method);
                    counters.Add(method, counter);
                }
                else
                {
                    counter = counters[method];
                }

                // Started after the lookup, so the dictionary work is not included in the timing.
                watch.Start();
            }            
        }

        public void Dispose()
        {
            if(watch != null)
            {
                watch.Stop();

                if(counter != null)
                {
                    counter.calls++;
                    // ElapsedMilliseconds truncates, so a call shorter than 1 ms adds 0 to the
                    // total while still counting as a call.
                    counter.total_milliseconds += watch.ElapsedMilliseconds;
                }
            }
        }

        public static void EndSession()
        {
            // calculate performance profile info and save it to a file.
            if (profilingEnabled && Utils.NotEmpty(currentSolutionFile))
            {
                if (File.Exists(currentSolutionFile))
                {
                    string folder = Path.GetDirectoryName(currentSolutionFile);
                    string filename = Path.GetFileNameWithoutExtension(currentSolutionFile);
                    // The timestamp suffix gives each session its own file; a solution Foo.sln
                    // yields Foo, then the timestamp, then .rhapsody.profile.txt in the same
                    // folder.
                    string date = DateTime.Now.ToString("-yyyy-MM-dd-HH-mm-ss");
                    string extension = ".rhapsody.profile.txt";

                    string path = Path.Combine(folder, filename + date + extension);

                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    StreamWriter writer = File.CreateText(path);

                    // The methods with the largest total time come first.
                    var result = counters.Values.OrderByDescending(x => x.total_milliseconds);

                    // Header columns are padded to widths 40, 15 and 15 to line up with the rows
                    // below.
                    string s1 = "Method";
                    writer.Write(s1);
                    writer.Write(new string(' ', 40 - s1.Length));

                    string s2 = "Count";
                    writer.Write(s2);
                    writer.Write(new string(' ', 15 - s2.Length));

                    string s3 = "Total (Msc)";
                    writer.Write(s3);
                    writer.Write(new string(' ', 15 - s3.Length));

                    writer.WriteLine("Avg (Msc)");

                    foreach (var counter in result)
                    {
                        // Names over 40 characters are cut to 40 and get no padding, so the count
                        // follows directly.
                        if(counter.method.Length <= 40)
                        {
                            writer.Write(counter.method);
                        }
                        else
                        {
                            writer.Write(counter.method.Substring(0, 40));
                        }

                        if(counter.method.Length < 40)
                        {
                            writer.Write(new string(' ', 40 - counter.method.Length));
                        }
                        writer.Write(counter.calls);

                        // A count of 15 or more digits gets no padding and runs into the next
                        // column.
                        if (counter.calls.ToString().Length < 15)
                        {
                            writer.Write(new string(' ', 15 - (counter.calls.ToString().Length)));
                        }
                        writer.Write(counter.total_milliseconds);

                        if (counter.total_milliseconds.ToString().Length < 15)
                        {
                            writer.Write(new string(' ', 15 - (counter.total_milliseconds.ToString().Length)));
                        }

                        // Integer division truncates, so 7 ms over 2 calls shows as 3; a method
                        // still running with no completed call shows 0.
                        writer.WriteLine(counter.calls > 0 ? counter.total_milliseconds / counter.calls : 0);
                    }

                    writer.Close();

                }
            }
           
            // Reset even when no file was written, so the constructor stops timing until
            // StartSession runs again.
            currentSolutionFile = null;
        }

        internal static void StartSession(string solutionFile)
        {
            // When profiling is disabled, the session file and counters are left unchanged.
            if (profilingEnabled)
            {
                currentSolutionFile = solutionFile;
                counters.Clear();
            }
        }
    }
}
