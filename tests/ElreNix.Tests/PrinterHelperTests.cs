/*
 * Exercises PrinterHelper against live test queues. It covers listing, default-first ordering,
 * listing and counting and cancelling jobs per printer, printing a test page, restarting a stopped
 * queue, deletion, and calls on a missing printer. Queues are made in using blocks so they are
 * disposed even when an assert fails.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ElreNix.Tests
{
    public class PrinterHelperTests
    {
        [Fact]
        public void GetPrintersDescribesEachQueue()
        {
            // The -D and -L options come back as Comment and Location. Stop() returns the queue,
            // so it chains inside using, and the stopped queue reads as WorkOffline and Offline.
            using (TestQueue plain = new TestQueue(options: new[] { "-D", "Front desk", "-L", "Room 2" }))
            using (TestQueue tcp = new TestQueue("socket://127.0.0.1:9", "raw"))
            using (TestQueue stopped = new TestQueue().Stop())
            {
                List<PrinterInfo> all = PrinterHelper.GetPrinters();
                PrinterInfo p = all.Single(x => x.Name == plain.Name);
                Assert.Equal("Generic PostScript Printer", p.DriverName);
                Assert.Equal("Front desk", p.Comment);
                Assert.Equal("Room 2", p.Location);
                // A queue built without a URI reports FILE: as its port.
                Assert.Equal("FILE:", p.PortName);
                Assert.True(p.Local);
                Assert.Equal("空闲/就绪", p.StatusText);
                Assert.False(p.HasProblem);

                PrinterInfo t = all.Single(x => x.Name == tcp.Name);
                // For a socket URI, PortName keeps the whole URI while PortAddress is host:port.
                Assert.Equal("socket://127.0.0.1:9", t.PortName);
                Assert.Equal("127.0.0.1:9", t.PortAddress);

                PrinterInfo s = all.Single(x => x.Name == stopped.Name);
                Assert.True(s.WorkOffline);
                Assert.True(s.Offline);
            }
        }

        [Fact]
        public void GetPrintersPutsTheDefaultFirstThenSortsByNameIgnoringCase()
        {
            // The prefixes differ in case. An ordinal sort puts 'E' (0x45) before 'e' (0x65), so b
            // would precede A. The A-before-b check therefore only passes when the sort ignores
            // case.
            using (TestQueue b = new TestQueue(prefix: "ElreNixTest_b"))
            using (TestQueue a = new TestQueue(prefix: "elreNixTest_A"))
            using (TestQueue z = new TestQueue(prefix: "ElreNixTest_z"))
            {
                Assert.True(PrinterHelper.SetDefaultPrinter(z.Name));
                List<string> names = PrinterHelper.GetPrinters().Select(x => x.Name).ToList();
                // z sorts last by name, yet it comes first because it is the default.
                Assert.Equal(z.Name, names[0]);
                Assert.True(PrinterHelper.FindPrinter(z.Name).IsDefault);
                Assert.True(names.IndexOf(a.Name) < names.IndexOf(b.Name));
            }
        }

        [Fact]
        public void JobsAreListedCountedAndCancelledPerPrinter()
        {
            // Both queues are stopped, so submitted jobs stay listed. The second prefix contains
            // commas to test how job names are split.
            using (TestQueue q = new TestQueue().Stop())
            using (TestQueue other = new TestQueue(prefix: "ElreNixTest,2F,").Stop())
            {
                // Submit returns the job id that GetJobs and CancelJob use.
                uint first = q.Submit("first doc");
                q.Submit("second doc");
                other.Submit("elsewhere");

                List<JobInfo> jobs = PrinterHelper.GetJobs(q.Name);
                // The listing order is not guaranteed, so documents are sorted before comparing.
                Assert.Equal(new[] { "first doc", "second doc" }, jobs.Select(j => j.Document).OrderBy(d => d));
                JobInfo job = jobs.Single(j => j.Id == first);
                Assert.Equal("root", job.Owner);
                Assert.Equal("已缓存待打", job.StatusText);
                Assert.NotEqual(System.DateTime.MinValue, job.Submitted);

                // The printer part of "name, id" keeps the commas of the printer's name.
                Assert.Equal("elsewhere", PrinterHelper.GetJobs(other.Name).Single().Document);
                Assert.Equal(2, PrinterHelper.FindPrinter(q.Name).JobCount);
                Assert.Equal(1, PrinterHelper.FindPrinter(other.Name).JobCount);

                PrinterHelper.CancelJob(other.Name, first); // the id is not that printer's: nothing happens
                PrinterHelper.CancelJob(q.Name, first);
                Assert.DoesNotContain(PrinterHelper.GetJobs(q.Name), j => j.Id == first);
                // After first is cancelled only "second doc" remains, so CancelAllJobs returns 1,
                // the number it removed.
                Assert.Equal(1, PrinterHelper.CancelAllJobs(q.Name));
                Assert.Empty(PrinterHelper.GetJobs(q.Name));
                // Cancelling on q leaves the other printer's job in place.
                Assert.Single(PrinterHelper.GetJobs(other.Name));
            }
        }

        [Fact]
        public void PrintTestPageQueuesAJobOnAStoppedPrinter()
        {
            // The queue is stopped, so the test page stays queued and can be counted.
            using (TestQueue q = new TestQueue().Stop())
            {
                // As in the main window, the printer is picked from a fresh list.
                Assert.NotNull(PrinterHelper.FindPrinter(q.Name));
                PrinterHelper.PrintTestPage(q.Name);
                Assert.Single(PrinterHelper.GetJobs(q.Name));
            }
        }

        [Fact]
        public void SetWorkOfflineFalseRestartsAStoppedQueue()
        {
            using (TestQueue q = new TestQueue().Stop())
            {
                // Returns true and restarts the queue, which then reads as not WorkOffline and
                // idle.
                Assert.True(PrinterHelper.SetWorkOffline(q.Name, false));
                PrinterInfo p = PrinterHelper.FindPrinter(q.Name);
                Assert.False(p.WorkOffline);
                Assert.Equal("空闲/就绪", p.StatusText);
            }
        }

        [Fact]
        public void DeletePrinterRemovesTheQueue()
        {
            using (TestQueue q = new TestQueue())
            {
                PrinterHelper.DeletePrinter(q.Name);
                // FindPrinter now returns null; the using block still disposes q afterwards.
                Assert.Null(PrinterHelper.FindPrinter(q.Name));
            }
        }

        [Fact]
        public void AMissingPrinterGivesFalseOrNothing()
        {
            Host.Ready();
            const string missing = "ElreNixTest_missing";
            // For a missing or empty name, lookups give null, false, 0 or an empty list.
            // DeletePrinter and CancelJob return without throwing.
            Assert.Null(PrinterHelper.FindPrinter(missing));
            Assert.Null(PrinterHelper.FindPrinter(""));
            Assert.False(PrinterHelper.SetDefaultPrinter(missing));
            Assert.False(PrinterHelper.SetWorkOffline(missing, false));
            PrinterHelper.DeletePrinter(missing);
            PrinterHelper.CancelJob(missing, 1);
            Assert.Equal(0, PrinterHelper.CancelAllJobs(missing));
            Assert.Empty(PrinterHelper.GetJobs(missing));
        }
    }
}
