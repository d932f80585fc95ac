/*
 * Exercises the Mirotix.Platform library with one xUnit test per feature. Features covered include
 * the ObservableCollection's change notifications and locking, binary and XML serialisation,
 * complex numbers, ranges and angle helpers, and file, compression and timing utilities. WinForms
 * pieces are either shown on screen or fed window messages directly. Tests share no state. The
 * form and screen tests need a desktop, and one test starts a separate example program under mono
 * because the version it checks belongs to the entry assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Mirotix.Platform;
using Mirotix.Platform.Collections;
using Mirotix.Platform.UIElements;
using Mirotix.Platform.Xml;
using Xunit;

namespace Tests
{
    public class MirotixTests
    {
        [Fact]
        public void Logger_WritesOnlyWhenEnabled()
        {
            var buffer = new MemoryStream();
            // The test never flushes the writer, so the text reaches the MemoryStream only if Log
            // writes through by itself. The arguments fill the format to give "port 3 at 500 mA".
            var logger = new Logger(new StreamWriter(buffer), true);
            logger.Log("port {0} at {1} mA", 3, 500);
            logger.Enabled = false;
            logger.Log("hidden");
            string text = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
            Assert.Contains("port 3 at 500 mA", text);
            Assert.DoesNotContain("hidden", text);
        }

        [Fact]
        public void ObservableCollection_NotifiesAddsRemovesAndMoves()
        {
            var c = new ObservableCollection<int>(new[] { 1, 2 });
            var seen = new List<NotifyCollectionChangedEventArgs>();
            c.CollectionChanged += (s, e) => seen.Add(e);
            // AddRange raises a single Add event starting at index 2, the old count, since the
            // next event seen is already the Remove. The collection goes from [1,2] to [1,2,3,4],
            // then Remove(1) gives [2,3,4] and Move(0,2) gives [3,4,2].
            c.AddRange(new[] { 3, 4 });
            c.Remove(1);
            c.Move(0, 2);
            Assert.Equal(new[] { 3, 4, 2 }, c.ToArray());
            Assert.Equal(NotifyCollectionChangedAction.Add, seen[0].Action);
            Assert.Equal(2, seen[0].NewStartingIndex);
            Assert.Equal(NotifyCollectionChangedAction.Remove, seen[1].Action);
            Assert.Equal(NotifyCollectionChangedAction.Move, seen[2].Action);

            // Through IList<int>, Add(5) gives [3,4,2,5], the indexer makes it [7,4,2,5] with a
            // Replace event, and RemoveAt(3) leaves [7,4,2].
            IList<int> list = c;
            list.Add(5);
            list[0] = 7;
            list.RemoveAt(3);
            Assert.Equal(new[] { 7, 4, 2 }, c.ToArray());
            Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Remove },
                seen.Skip(3).Select(e => e.Action).ToArray());
        }

        [Fact]
        public void ObservableCollection_ReportsTheItemThatWasRemovedOrMoved()
        {
            var c = new ObservableCollection<string>(new[] { "a", "b", "c" });
            var reported = new List<object>();
            c.CollectionChanged += (s, e) => { if (e.OldItems != null) reported.Add(e.OldItems[0]); };
            foreach (Action edit in new Action[] { () => c.RemoveAt(0), () => c.Move(0, 2) })
            {
                var editor = new Thread(() => edit());
                lock (c.SyncRoot)
                {
                    // The edit waits for the lock while another item is put in front.
                    editor.Start();
                    // The pause lets RemoveAt(0) or Move(0,2) be called while a is still first, so
                    // the check is whether the item reported is the one in front once the lock is
                    // granted.
                    Thread.Sleep(200);
                    // First pass: [a,b,c] becomes [new0,a,b,c], and RemoveAt(0) then takes and
                    // reports new0, not a. Second pass: new1 goes in front and Move(0,2) moves it,
                    // giving [a,b,new1,c]. Insert events carry no OldItems, so only the edits add
                    // to reported.
                    c.Insert(0, "new" + reported.Count);
                }
                editor.Join();
            }
            Assert.Equal(new object[] { "new0", "new1" }, reported);
            Assert.Equal(new[] { "a", "b", "new1", "c" }, c.ToArray());
        }

        [Fact]
        public void ObservableCollection_AddRangeAddsWhatItReports()
        {
            var c = new ObservableCollection<int>();
            IList<int> reported = null;
            c.CollectionChanged += (s, e) => reported = e.NewItems.Cast<int>().ToList();
            int next = 0;
            // The source counts up each time it is enumerated. Read once it yields 0,1,2; read
            // again it would yield 3,4,5. The match therefore shows AddRange reports exactly the
            // items it stored.
            c.AddRange(Enumerable.Range(0, 3).Select(i => next++));
            Assert.Equal(reported, c.ToArray());

            // Adding the collection to itself doubles it to [0,1,2,0,1,2], so the source is read
            // in full before anything is appended.
            c.AddRange(c);
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 2 }, c.ToArray());
        }

        [Fact]
        public void ObservableCollection_ConcurrentAddsAllLand()
        {
            var c = new ObservableCollection<int>();
            // A thousand adds from parallel threads must each land once. Order is not checked, so
            // the contents are sorted before comparing.
            Parallel.For(0, 1000, i => c.Add(i));
            Assert.Equal(Enumerable.Range(0, 1000), c.ToArray().OrderBy(i => i));
        }

        [Fact]
        public void XmlSerializableDictionary_RoundTrips()
        {
            var d = new XmlSerializableDictionary<string, int> { { "Port1", 500 }, { "Port2", 750 } };
            var serializer = new XmlSerializer(typeof(XmlSerializableDictionary<string, int>));
            var text = new StringWriter();
            serializer.Serialize(text, d);
            var back = (XmlSerializableDictionary<string, int>)serializer.Deserialize(new StringReader(text.ToString()));
            // Both sides are sorted by key, so dictionary enumeration order plays no part in the
            // comparison.
            Assert.Equal(d.OrderBy(p => p.Key), back.OrderBy(p => p.Key));
        }

        [Fact]
        public void ComplexNumber_Arithmetic()
        {
            // (1+2i)/(3+4i) = (1+2i)(3-4i)/25 = (11+2i)/25 = 0.44+0.08i.
            var z = new ComplexNumber(1, 2) / new ComplexNumber(3, 4);
            Assert.Equal(0.44, z.Real, 10);
            Assert.Equal(0.08, z.Imag, 10);
            // 1/(2i) = -0.5i.
            var inverse = 1.0 / new ComplexNumber(0, 2);
            Assert.Equal(-0.5, inverse.Imag, 10);
            // (1+2i)(3+4i) = -5+10i, and subtracting the real 1.0 gives -6+10i.
            var product = new ComplexNumber(1, 2) * new ComplexNumber(3, 4) - 1.0;
            Assert.Equal(-6, product.Real, 10);
            Assert.Equal(10, product.Imag, 10);
        }

        /// <summary>
        /// Blue = 300 does not fit in a byte, so its round trip checks that enum values are not cut
        /// down to one byte.
        /// </summary>
        private enum Colour : short { Red = 1, Blue = 300 }

        [Fact]
        public void Serializer_RoundTripsValuesArraysAndEnums()
        {
            var bytes = new List<byte>();
            bytes.AddRange(Serializer.Serialize(42));
            bytes.AddRange(Serializer.Serialize(new ushort[] { 1, 65535 }));
            bytes.AddRange(Serializer.Serialize(Colour.Blue));
            bytes.AddRange(Serializer.Serialize(1.25, Serializer.Precision.Unsigned_16bit_2DP));
            byte[] all = bytes.ToArray();
            int index = 0;
            Assert.Equal(42, Serializer.Deserialize<int>(all, ref index));
            Assert.Equal(new ushort[] { 1, 65535 }, Serializer.Deserialize<ushort[]>(all, ref index));
            Assert.Equal(Colour.Blue, Serializer.Deserialize<Colour>(all, ref index));
            // The precision is given again when reading. 1.25 has two decimals, so it comes back
            // exactly.
            Assert.Equal(1.25, Serializer.Deserialize<double>(all, ref index, Serializer.Precision.Unsigned_16bit_2DP));
            // Each Deserialize advances index past what it consumed. Index ending at all.Length
            // shows the four items lie back to back with no bytes left over.
            Assert.Equal(all.Length, index);
        }

        [Fact]
        public void Serializer_OnePrecisionServesEveryFloatOfAnItem()
        {
            var z = new ComplexNumber(1.5, -2.25);
            // Without a precision the complex number round-trips exactly.
            byte[] plain = Serializer.Serialize(z);
            int index = 0;
            var back = Serializer.Deserialize<ComplexNumber>(plain, ref index);
            Assert.Equal(z.Imag, back.Imag);

            // With one precision the whole number takes 4 bytes, two for each part, so that
            // precision serves both Real and Imag; the signed form keeps -2.25.
            byte[] packed = Serializer.Serialize(z, Serializer.Precision.Signed_16bit_2DP);
            Assert.Equal(4, packed.Length);
            index = 0;
            back = Serializer.Deserialize<ComplexNumber>(packed, ref index, Serializer.Precision.Signed_16bit_2DP);
            Assert.Equal(-2.25, back.Imag);
        }

        [Fact]
        public void Serializer_QueueGivesEachFloatItsOwnPrecision()
        {
            // Precisions are taken in field order: Single for Real and the one-decimal 32-bit form
            // for Imag, 4 bytes each and 8 in all. Imag's 3.14 comes back as 3.1.
            var precisions = new Queue<Serializer.Precision>(new[] { Serializer.Precision.Single, Serializer.Precision.Signed_32bit_1DP });
            byte[] bytes = Serializer.Serialize(new ComplexNumber(0.5, 3.14), precisions);
            Assert.Equal(8, bytes.Length);
            int index = 0;
            var back = Serializer.Deserialize<ComplexNumber>(bytes, ref index,
                new Queue<Serializer.Precision>(new[] { Serializer.Precision.Single, Serializer.Precision.Signed_32bit_1DP }));
            Assert.Equal(3.1, back.Imag, 6);
        }

        [Fact]
        public void Ranges_ContainAndWorkAsKeys()
        {
            Assert.True(new RangeF(1, 5).Contains(3f));
            Assert.False(new RangeF(1, 5).Contains(6f));
            // 2 to 4 lies inside 1 to 5, so RangeM reports that it contains the inner range.
            Assert.True(new RangeM(1, 5).Contains(new RangeM(2, 4)));
            // A separately built equal range is found in a HashSet, which needs value-based
            // equality and hash codes for both range types.
            Assert.Contains(new RangeF(1, 5), new HashSet<RangeF> { new RangeF(1, 5) });
            Assert.Contains(new RangeM(1, 5), new HashSet<RangeM> { new RangeM(1, 5) });
        }

        [Fact]
        public void GZip_CompressesWithProgressTo100()
        {
            string src = Path.GetTempFileName(), dest = src + ".gz";
            // The data cycles through 0 to 6 for 100000 bytes. Decompressing with the framework's
            // GZipStream checks that the output is standard gzip, and the last progress report
            // must be 100.
            byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i % 7)).ToArray();
            File.WriteAllBytes(src, data);
            var progress = new List<int>();
            var gzip = new GZip();
            gzip.CompressProgress += p => progress.Add(p);
            gzip.Compress(src, dest);
            var unpacked = new MemoryStream();
            using (var stream = new GZipStream(File.OpenRead(dest), CompressionMode.Decompress))
                stream.CopyTo(unpacked);
            Assert.Equal(data, unpacked.ToArray());
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FileInfoComparer_SortsByLengthDescending()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // a holds 1 byte and b holds 3, so with the comparer set to length and true, b sorts
            // first.
            File.WriteAllText(Path.Combine(dir, "a"), "1");
            File.WriteAllText(Path.Combine(dir, "b"), "123");
            var files = new DirectoryInfo(dir).GetFiles().ToList();
            files.Sort(new FileInfoComparer(CompareBy.Length, true));
            Assert.Equal("b", files[0].Name);
        }

        [Fact]
        public void DateTimeFilename_IsUtcStamp()
        {
            // The stamp is year, month, day, hour, minute and second joined by hyphens with a
            // trailing Z, and it starts with the current UTC year.
            Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d-\d\d-\d\dZ$", DateTimeFilename.Now);
            Assert.StartsWith(DateTime.UtcNow.Year.ToString(), DateTimeFilename.Now);
        }

        [Fact]
        public void Maths_ReducesPhaseAndConvertsAngles()
        {
            // 190 - 360 = -170 and -190 + 360 = 170. For 540, subtracting 360 gives 180, which
            // comes out as -180 rather than 180.
            Assert.Equal(-170, Maths.ReducePhase(190));
            Assert.Equal(170, Maths.ReducePhase(-190));
            Assert.Equal(-180, Maths.ReducePhase(540));
            Assert.Equal(Math.PI, Maths.ToRadians(180), 10);
        }

        [Fact]
        public void Stopwatch_MeasuresWhileRunning()
        {
            var watch = new Mirotix.Platform.Stopwatch();
            watch.Start();
            Thread.Sleep(50);
            watch.Stop();
            long stopped = watch.ElapsedMilliseconds;
            // The 20 ms sleep after Stop shows the reading stays frozen. The 40 ms lower bound
            // leaves 10 ms of slack below the 50 ms sleep.
            Thread.Sleep(20);
            Assert.False(watch.IsRunning);
            Assert.InRange(stopped, 40, 5000);
            Assert.Equal(stopped, watch.ElapsedMilliseconds);
        }

        [Fact]
        public void SoftwareInfo_VersionKeepsOneFormPerFlag()
        {
            // The version is the entry assembly's, so it is read in the example program (1.2.3).
            var start = new System.Diagnostics.ProcessStartInfo("mono", "MirotixExample.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var example = System.Diagnostics.Process.Start(start))
            {
                // Output is read to the end before WaitForExit; waiting first could block if the
                // child fills the redirected pipe.
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                // The expected line gives the one version in two forms: two parts plainly, and
                // three parts in the build form.
                Assert.Contains("Version 1.2, with build 1.2.3", output);
            }
        }

        public class Setting
        {
            public string Name;
            public int Value;
        }

        [Fact]
        public void XmlUtilities_SerialiseIntoAnyElementAndBack()
        {
            var doc = new XmlDocument();
            XmlElement element = doc.CreateElement("Stored");
            // The first element has no namespace. The second has urn:pdu, matching SpacedSetting's
            // XmlRoot, and both round-trip through their element.
            XmlUtilities.Serialise(new Setting { Name = "Retry", Value = 3 }, element);
            var back = (Setting)XmlUtilities.Deserialise(typeof(Setting), element);
            Assert.Equal("Retry", back.Name);
            Assert.Equal(3, back.Value);

            XmlElement spaced = doc.CreateElement("Stored", "urn:pdu");
            XmlUtilities.Serialise(new SpacedSetting { Name = "Fan" }, spaced);
            Assert.Equal("Fan", ((SpacedSetting)XmlUtilities.Deserialise(typeof(SpacedSetting), spaced)).Name);
        }

        [XmlRoot(Namespace = "urn:pdu")]
        public class SpacedSetting
        {
            public string Name;
        }

        [Fact]
        public void CustomNumericUpDown_ReportsFirstChangeAtOnceAndSettledValueLater()
        {
            var form = new Form();
            var upDown = new CustomNumericUpDown { Maximum = 100 };
            form.Controls.Add(upDown);
            form.Show();
            var values = new List<decimal>();
            upDown.SmartValueChanged += (s, e) => values.Add(upDown.Value);
            // Three quick changes report only the first at once. The settled value 3 is reported
            // later, and 2 is never reported.
            upDown.Value = 1;
            upDown.Value = 2;
            upDown.Value = 3;
            Assert.Equal(new decimal[] { 1 }, values);
            // Messages are pumped on this thread for up to 50 × 20 ms, about one second, while
            // waiting for the delayed report.
            for (int i = 0; i < 50 && values.Count < 2; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal(new decimal[] { 1, 3 }, values);
            Assert.False(upDown.IsChanging);
            form.Close();
        }

        private class Detector : USBDetector
        {
            public void Deliver(int wParam, IntPtr lParam)
            {
                // Builds a message for the detector's own Handle and hands it straight to the
                // protected WndProc, so device events can be fed in without hardware.
                Message m = Message.Create(Handle, 0x0219, (IntPtr)wParam, lParam);
                WndProc(ref m);
            }
        }

        [Fact]
        public void USBDetector_RaisesEventsForDeviceMessages()
        {
            var detector = new Detector();
            var added = new BlockingQueue();
            var changed = new ManualResetEvent(false);
            detector.DeviceAdded += name => added.Add("added " + name);
            detector.DeviceRemoved += name => added.Add("removed " + name);
            detector.DevicesChanged += (s, e) => changed.Set();

            var port = new USBDetector.DEV_BROADCAST_PORT { dbcp_devicetype = 3, dbcp_name = "COM7" };
            // The struct records its own marshalled size and is copied into unmanaged memory,
            // where WndProc reads it through lParam. The same block serves both the add and the
            // remove message and is freed after both.
            port.dbcp_size = Marshal.SizeOf(port);
            IntPtr lParam = Marshal.AllocHGlobal(port.dbcp_size);
            Marshal.StructureToPtr(port, lParam, false);
            // The first wParam yields DeviceAdded and the second DeviceRemoved, each with the port
            // name read back from the struct. A third code with no struct raises DevicesChanged.
            detector.Deliver(0x8000, lParam);
            Assert.Equal("added COM7", added.Take());
            detector.Deliver(0x8004, lParam);
            Assert.Equal("removed COM7", added.Take());
            Marshal.FreeHGlobal(lParam);

            detector.Deliver(0x0007, IntPtr.Zero);
            Assert.True(changed.WaitOne(5000));
        }

        private class BlockingQueue
        {
            private readonly System.Collections.Concurrent.BlockingCollection<string> m_items = new System.Collections.Concurrent.BlockingCollection<string>();
            public void Add(string item) { m_items.Add(item); }
            /// <summary>
            /// Waits up to five seconds, so a missing event fails the test instead of blocking it.
            /// </summary>
            public string Take()
            {
                string item;
                Assert.True(m_items.TryTake(out item, 5000));
                return item;
            }
        }

        [Fact]
        public void ScreenCapture_CapturesTheDisplay()
        {
            // The captured bitmap matches the primary screen's bounds. The file form is then saved
            // as PNG and reopened to show it holds an image.
            using (Bitmap screen = ScreenCapture.CaptureScreen())
            {
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, screen.Size);
            }
            string file = Path.GetTempFileName();
            ScreenCapture.Capture(file, System.Drawing.Imaging.ImageFormat.Png);
            using (var image = Image.FromFile(file))
                Assert.True(image.Width > 0);
        }

        [Fact]
        public void RingBuffer_KeepsOrderAcrossWrapAndGrowth()
        {
            var ring = new RingBuffer<int>();
            var outBuf = new int[10000];
            // Writes 0 to 2999 and reads 2000 back, leaving 2000 to 2999 inside. Writing 3000 to
            // 8999 then holds 7000 items at once, more than ever before. A request for 10000
            // returns only those 7000, in order from 2000 to 8999. Flush drops the last two items,
            // so the read after it returns 0.
            ring.WriteFrom(Enumerable.Range(0, 3000).ToArray(), 0, 3000);
            Assert.Equal(2000, ring.ReadTo(outBuf, 0, 2000));
            ring.WriteFrom(Enumerable.Range(3000, 6000).ToArray(), 0, 6000);
            Assert.Equal(7000, ring.ReadTo(outBuf, 0, 10000));
            Assert.Equal(Enumerable.Range(2000, 7000), outBuf.Take(7000));
            ring.WriteFrom(new[] { 1, 2 }, 0, 2);
            ring.Flush();
            Assert.Equal(0, ring.ReadTo(outBuf, 0, 10));
        }

        [Fact]
        public void SystemUtilities_IsMonoMatchesTheRuntime()
        {
            // The expected answer comes straight from the runtime's framework description,
            // independent of SystemUtilities.
            Assert.Equal(RuntimeInformation.FrameworkDescription.StartsWith("Mono"), SystemUtilities.IsMono());
        }
    }
}
