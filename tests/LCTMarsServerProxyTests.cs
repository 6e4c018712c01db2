/*
 * Drives LCTMarsServerProxy.Instance against the in-process MarsServerProvider: it plugs
 * controllers into named COM ports, connects them, and checks the proxy's equipment list, events,
 * reads and writes. Both the proxy and the provider are process-wide, so the constructor runs
 * Dispose first and Dispose resets the same state afterwards: no ports plugged, auto-connect off
 * and the shared flags cleared. Most tests go Plug, then Connect (ResetProxy plus a dispatcher
 * pump until proxy.Proxy is set), then ConnectController, and only then exercise the proxy. The
 * expected values follow the provider's rules: bytes are kept per port by address, bytes never
 * written read as 0, and a port is reachable only while it is both plugged and connected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Frame.CustomCommon.CommonApplication;
using FrameWork.GlobalCommon.CommonApplication;
using Nova.LCT.Message.Client;
using SI.ControllerMode.Equipment;
using SI.MarsProxy.Commom;
using SI.MarsProxy.Mars;
using SI.MarsProxy.Mode;
using Singleton;
using Xunit;

// The proxy is a singleton and the stand-in service is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SI.MarsProxy.Tests
{
    /// <summary>
    /// The jobs of shared/JOBS.md, run through LCTMarsServerProxy.Instance against the stand-in Mars service.
    /// </summary>
    public class LCTMarsServerProxyTests : IDisposable
    {
        private readonly LCTMarsServerProxy proxy = LCTMarsServerProxy.Instance;

        /// <summary>
        /// Runs the same reset before each test, so the first test in the process also starts from
        /// an empty provider and cleared flags.
        /// </summary>
        public LCTMarsServerProxyTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            // IsEquipsForeach is cleared first. EquipmentChange_RebuildsEquipmentsUnlessForeach
            // shows that while it is true, the equipment list is left as it is when a change
            // arrives.
            proxy.IsEquipsForeach = false;
            proxy.Close();
            // Unplugging a connected port notifies every registered client. The proxy was closed
            // just before, so, as Close_UnregistersAndClearsEquipments expects, it no longer hears
            // these changes.
            MarsServerProvider.Unplug("COM1");
            MarsServerProvider.Unplug("COM2");
            MarsServerProvider.Unplug("COM3");
            MarsServerProvider.AutoConnect = false;
            ConstValue.isLCTStartImage = false;
            NormalSingleton<SelectedEquipmentManager>.Instance.IsSelectAll = false;
        }

        /// <summary>
        /// Builds the controller's fields from the port and the model id. For example, Plug("COM1",
        /// 0x1A) gives the sender name MCTRL26, because the id is formatted in decimal, and the
        /// serial number SNCOM1.
        /// </summary>
        private static void Plug(string port, int modelId)
        {
            MarsServerProvider.Plug(port, new EquipmentInfo()
            {
                SenderName = "MCTRL" + modelId,
                ModuleID = modelId,
                FirstSenderSN = "SN" + port,
                MaxCommuPackageSize = 1024,
                EquipTypeCount = 2
            });
        }

        /// <summary>
        /// ResetProxy, then run this thread's dispatcher until the proxy is made, as a WPF application's loop does.
        /// </summary>
        private void Connect()
        {
            proxy.ResetProxy();
            // Pumps for at most 10 seconds. Each pass pushes a frame that ends once the posted
            // callback runs, so work already queued on this dispatcher at the same or a higher
            // priority runs first.
            for (DateTime end = DateTime.Now.AddSeconds(10); proxy.Proxy == null && DateTime.Now < end; )
            {
                DispatcherFrame frame = new DispatcherFrame();
                // At the proxy's own priority: Mono's Dispatcher can lose a post made at another priority from another thread.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            Assert.NotNull(proxy.Proxy);
        }

        private void ConnectAll()
        {
            Plug("COM1", 1);
            Plug("COM2", 2);
            Connect();
            proxy.ConnectController();
        }

        [Fact]
        public void ResetProxy_RegistersAndListsConnectedControllers()
        {
            // Auto-connect is on only for this Plug, so COM1 is connected in the provider before
            // the proxy registers. ResetProxy is then expected to list it without any
            // ConnectController call.
            MarsServerProvider.AutoConnect = true;
            Plug("COM1", 0x1A);
            MarsServerProvider.AutoConnect = false;

            Connect();

            Assert.True(proxy.IsOnline);
            Equipment equipment = Assert.Single(proxy.Equipments);
            // Count is expected to carry EquipTypeCount (2), and MaxCommPackageSize the 1024 given
            // as MaxCommuPackageSize.
            Assert.Equal(("MCTRL26", 0x1A, "COM1", "SNCOM1", 1024, 2, true), (equipment.EquipmentName, equipment.ModelId,
                equipment.PortName, equipment.SN, equipment.MaxCommPackageSize, equipment.Count, equipment.IsOnline));
        }

        [Fact]
        public void ResetProxy_WithLCTStartImage_GuardConnectsControllers()
        {
            Plug("COM1", 1);
            // With isLCTStartImage set, the test expects the proxy to connect the plugged
            // controller itself. It therefore polls Complated for up to 100 × 50 ms = 5 s instead
            // of calling ConnectController.
            ConstValue.isLCTStartImage = true;

            Connect();
            for (int i = 0; i < 100 && !proxy.Complated; i++)
            {
                Thread.Sleep(50);
            }

            Assert.Equal("COM1", Assert.Single(proxy.Equipments).PortName);
        }

        [Fact]
        public void ConnectController_ConnectsOnePortThenAll()
        {
            Plug("COM1", 1);
            Plug("COM2", 2);
            Connect();
            var connected = new List<string>();
            List<Equipment> all = null;
            // The handlers record what the proxy reports. Distinct is applied below because the
            // test allows the same port to be reported more than once.
            proxy.OnComplateConnectControllerEvent += equipment => connected.Add(equipment.PortName);
            proxy.OnComplateConnectAllControllerEvent += equipments => all = equipments;

            Assert.True(proxy.ConnectController("COM2"));
            Assert.Equal(new[] { "COM2" }, connected.Distinct());
            // Only COM2 is connected in the provider at this point, so the list holds just COM2
            // although COM1 is plugged.
            Assert.Equal("COM2", Assert.Single(proxy.Equipments).PortName);

            Assert.True(proxy.ConnectController());
            Assert.True(proxy.Complated);
            // The all-connected event is expected to pass the proxy's own Equipments list, the
            // same reference rather than a copy. Order is not fixed, hence the OrderBy.
            Assert.Same(proxy.Equipments, all);
            Assert.Equal(new[] { "COM1", "COM2" }, all.Select(e => e.PortName).OrderBy(p => p));
        }

        [Fact]
        public void ConnectController_AnswersFalseBeforeResetProxyOrForUnknownPort()
        {
            Plug("COM1", 1);
            // Before ResetProxy, both overloads are expected to answer false even though COM1 is
            // plugged.
            Assert.False(proxy.ConnectController());
            Assert.False(proxy.ConnectController("COM1"));

            Connect();
            // COM9 was never plugged, so the provider's Connect finds no controller and nothing
            // gets listed.
            Assert.False(proxy.ConnectController("COM9"));
            Assert.Empty(proxy.Equipments);
        }

        [Fact]
        public void EquipmentChange_RebuildsEquipmentsUnlessForeach()
        {
            ConnectAll();

            // Unplug drops COM1 from the connected ports and raises EquipmentChangeEvent. With
            // IsEquipsForeach set, the proxy keeps both entries; once it is cleared, the next
            // change rebuilds the list from the provider, which is now empty.
            proxy.IsEquipsForeach = true;
            MarsServerProvider.Unplug("COM1");
            Assert.Equal(2, proxy.Equipments.Count);

            proxy.IsEquipsForeach = false;
            MarsServerProvider.Unplug("COM2");
            Assert.Empty(proxy.Equipments);
        }

        [Fact]
        public void AutoConnectSwitch_ConnectsPluggedControllerOnlyWhileOn()
        {
            Connect();

            // OpenRefresh(true) and AutoDetectEnable(false) are expected to switch the provider's
            // AutoConnect. While it is on, Plug connects the port at once and notifies the proxy.
            Assert.True(proxy.OpenRefresh(true));
            Plug("COM1", 1);
            Assert.Equal("COM1", Assert.Single(proxy.Equipments).PortName);

            proxy.AutoDetectEnable(false);
            Plug("COM2", 2);
            Assert.Single(proxy.Equipments);
        }

        [Fact]
        public void AddAndRemove_KeepEquipmentOnce()
        {
            var equipment = new Equipment("MCTRL");

            // The test calls neither Plug nor Connect, so Add and Remove must work without a
            // registered client. Adding the same instance twice answers true both times and keeps
            // one entry.
            Assert.True(proxy.Add(equipment));
            Assert.True(proxy.Add(equipment));
            Assert.Same(equipment, Assert.Single(proxy.Equipments));

            Assert.True(proxy.Remove(equipment));
            Assert.Empty(proxy.Equipments);
        }

        [Fact]
        public void WriteData_ReachesOneController()
        {
            ConnectAll();
            Equipment com1 = proxy.Equipments.Single(e => e.PortName == "COM1");
            byte[] data;

            // The second write starts at 0x02000013, right after the three bytes at 0x02000010 to
            // 0x02000012, so a five-byte read from 0x02000010 gives 1, 2, 3, 4, 5.
            Assert.True(proxy.WriteData(new byte[] { 1, 2, 3 }, 0x02000010, com1));
            Assert.True(proxy.WriteData(new byte[] { 4, 5 }, 0x02000013, "COM1"));
            // COM9 is not plugged, so the provider's Write finds no controller, and the proxy is
            // expected to pass that on as false.
            Assert.False(proxy.WriteData(new byte[] { 6 }, 0x02000010, "COM9"));

            Assert.True(proxy.ReadData(out data, 0x02000010, 5, com1));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, data);
            // COM2 has its own memory in the provider, so the same address there reads as five
            // zeros.
            Assert.True(proxy.ReadData(out data, 0x02000010, 5, "COM2"));
            Assert.Equal(new byte[5], data);
        }

        [Fact]
        public void WriteToAll_ReachesEveryController()
        {
            // Before ResetProxy there are no equipments, and writing to all of them is expected to
            // answer false.
            Assert.False(proxy.WriteAllEquipmentsData(new byte[] { 7 }, 0x100));
            ConnectAll();

            Assert.True(proxy.WriteAllEquipmentsData(new byte[] { 7 }, 0x100));
            // With IsSelectAll set, a write addressed to COM1 is expected to reach every connected
            // controller. Both ports should then read 7 at 0x100 and 8 at 0x101.
            NormalSingleton<SelectedEquipmentManager>.Instance.IsSelectAll = true;
            Assert.True(proxy.WriteData(new byte[] { 8 }, 0x101, "COM1"));

            foreach (string port in new[] { "COM1", "COM2" })
            {
                byte[] data;
                Assert.True(proxy.ReadData(out data, 0x100, 2, port));
                Assert.Equal(new byte[] { 7, 8 }, data);
            }

            // A controller connected while the bytes go out is listed once every listed controller has them.
            Plug("COM3", 3);
            bool written = false;
            // A buffer of 1 << 20 = 1,048,576 bytes, stored byte by byte in the provider's
            // dictionary, keeps the write-to-all busy long enough to see IsEquipsForeach true and
            // to connect COM3 meanwhile. After Join the flag must be clear and COM3 listed, giving
            // three equipments.
            var writeAll = new Thread(() => written = proxy.WriteAllEquipmentsData(new byte[1 << 20], 0));
            writeAll.Start();
            Assert.True(SpinWait.SpinUntil(() => proxy.IsEquipsForeach, 5000));
            Assert.True(proxy.ConnectController("COM3"));
            writeAll.Join();
            Assert.True(written);
            Assert.False(proxy.IsEquipsForeach);
            Assert.Equal(3, proxy.Equipments.Count);
        }

        [Fact]
        public void ReadData_AnswersFalseForBadRequests()
        {
            byte[] data;
            Plug("COM1", 1);
            var com1 = new Equipment() { PortName = "COM1" };
            // Before Connect, even a plugged port is refused, whether given as an Equipment or by
            // name.
            Assert.False(proxy.ReadData(out data, 0, 4, com1));
            Assert.False(proxy.ReadData(out data, 0, 4, "COM1"));

            Connect();
            // After Connect but before ConnectController, each of these is refused: null, a blank
            // Equipment, an empty name, and COM1, which is still unconnected.
            Assert.False(proxy.ReadData(out data, 0, 4, (Equipment)null));
            Assert.False(proxy.ReadData(out data, 0, 4, new Equipment()));
            Assert.False(proxy.ReadData(out data, 0, 4, ""));
            Assert.False(proxy.ReadData(out data, 0, 4, com1));
            Assert.False(proxy.ReadData(out data, 0, 4, "COM1"));

            proxy.ConnectController();
            // Lengths of 0 and -1 are refused although COM1 is connected; the same read with
            // length 4 succeeds.
            Assert.False(proxy.ReadData(out data, 0, 0, com1));
            Assert.False(proxy.ReadData(out data, 0, -1, "COM1"));
            Assert.True(proxy.ReadData(out data, 0, 4, com1));
        }

        [Fact]
        public void ReadData_ByPortAbove64KiB_ReadsThroughTempFile()
        {
            ConnectAll();
            // 70000 is above 65536 (64 KiB), the size the test name ties to reading through the
            // temp file. Casting i to byte cycles through 0 to 255, so the content is checked and
            // not just the length.
            byte[] written = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
            byte[] data;

            Assert.True(proxy.WriteData(written, 0x10000, "COM1"));
            Assert.True(proxy.ReadData(out data, 0x10000, written.Length, "COM1"));

            Assert.Equal(written, data);
            // The temp file is expected to still hold the bytes of the last read after ReadData
            // returns.
            Assert.Equal(written, File.ReadAllBytes(ApplicationConstants.TEMP_BIN_FILE));
        }

        [Fact]
        public void ReadFileData_ReturnsFileOfRequestedLength()
        {
            ConnectAll();
            string file = Path.Combine(Path.GetTempPath(), "SI.MarsProxy.Tests.bin");
            byte[] data;
            proxy.WriteData(new byte[] { 1, 2, 3, 4 }, 0x20, "COM1");

            Assert.True(proxy.ReadFileData(out data, 0x20, 4, "COM1", fileName: file));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, data);

            // No controller on COM9: the file of the last read stays, and the read failed or its length does not match.
            Assert.False(proxy.ReadFileData(out data, 0x20, 4, "COM9", fileName: file));
            Assert.False(proxy.ReadFileData(out data, 0x20, 8, "COM9", fileName: file));
            File.Delete(file);
        }

        [Fact]
        public void Close_UnregistersAndClearsEquipments()
        {
            ConnectAll();
            LCTServerMessageProxy client = proxy.Proxy;
            int changes = 0;
            // The handler is attached to the client directly. After Close that client must no
            // longer be registered in the provider, so unplugging COM1 raises nothing and changes
            // stays 0.
            client.EquipmentChangeEvent += (sender, e) => changes++;
            byte[] data;

            Assert.True(proxy.Close());
            MarsServerProvider.Unplug("COM1");

            Assert.Equal(0, changes);
            Assert.Null(proxy.Proxy);
            Assert.Empty(proxy.Equipments);
            // COM2 is still plugged and connected in the provider, so this false comes from the
            // closed proxy and not from the port.
            Assert.False(proxy.ReadData(out data, 0, 4, "COM2"));
        }

        [Fact]
        public void CloseServer_EndsMarsProcessWhenInstalled()
        {
            // The path is joined with backslashes; on a system that does not use them as
            // separators it is a single file name in the current directory, which the test creates
            // and deletes itself.
            string exe = Environment.CurrentDirectory + "\\Resource\\Mars\\MarsServerProvider.exe";
            string copy = Path.Combine(Path.GetTempPath(), MarsConstValue.SERVICENAME);
            // Runs /bin/sleep for 60 s under the file name MarsConstValue.SERVICENAME, so that a
            // process of that name exists.
            File.Copy("/bin/sleep", copy, true);
            Process mars = Process.Start(copy, "60");
            try
            {
                // While the exe file is absent, CloseServer is expected to leave the process
                // running; once the file exists, it is expected to end the process within 5 s.
                proxy.CloseServer();
                Assert.False(mars.WaitForExit(200));

                File.WriteAllText(exe, "");
                proxy.CloseServer();
                Assert.True(mars.WaitForExit(5000));
            }
            finally
            {
                // The file and the process are removed even when an assertion fails, so later
                // tests and runs do not find them.
                File.Delete(exe);
                if (!mars.HasExited)
                {
                    mars.Kill();
                }
            }
        }

        [Fact]
        public void Equipment_RaisesPropertyChangedWithPropertyName()
        {
            var equipment = new Equipment();
            var names = new List<string>();
            equipment.PropertyChanged += (sender, e) => names.Add(e.PropertyName);

            // Each setter is expected to raise PropertyChanged once with its own property name, in
            // the order the properties are set.
            equipment.IsOnline = true;
            equipment.SN = "SN";
            equipment.BarCode = "BC";
            equipment.BColor = System.Drawing.Brushes.Red;
            equipment.IsNewDevice = true;
            equipment.PortName = "COM1";
            equipment.UsbType = 1;
            equipment.AndriodID = 2;

            Assert.Equal(new[] { "IsOnline", "SN", "BarCode", "BColor", "IsNewDevice", "PortName", "UsbType", "AndriodID" }, names);
        }
    }
}
