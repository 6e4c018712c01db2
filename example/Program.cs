using System;
using System.Windows.Threading;
using Nova.LCT.Message.Client;
using SI.MarsProxy.Mars;
using SI.MarsProxy.Mode;

namespace SI.MarsProxy.Example
{
    public static class Program
    {
        public static void Main()
        {
            // The host's part: two controllers plugged into the (stand-in) Mars service.
            MarsServerProvider.Plug("COM3", new EquipmentInfo() { SenderName = "MCTRL4K", ModuleID = 0x1A, FirstSenderSN = "SN0001", MaxCommuPackageSize = 1024, EquipTypeCount = 1 });
            MarsServerProvider.Plug("COM4", new EquipmentInfo() { SenderName = "MCTRL660", ModuleID = 0x1B, FirstSenderSN = "SN0002", MaxCommuPackageSize = 512, EquipTypeCount = 1 });

            ILCTProxy proxy = LCTMarsServerProxy.Instance;
            proxy.ResetProxy();
            // The host's part too: run the dispatcher, as a WPF application's message loop does.
            while (proxy.IsOnline == null)
            {
                // Each pass runs the dispatcher until the posted stop action runs, so work the
                // proxy queued before it runs first; the loop ends once IsOnline is no longer
                // null.
                DispatcherFrame frame = new DispatcherFrame();
                // At the proxy's own priority: Mono's Dispatcher can lose a post made at another priority from another thread.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            Console.WriteLine("Online: " + proxy.IsOnline);

            // Connects every plugged controller; before this, COM3 and COM4 are plugged but not
            // listed.
            proxy.ConnectController();
            foreach (Equipment equipment in proxy.Equipments)
            {
                Console.WriteLine("{0} on {1}: model {2}, SN {3}", equipment.EquipmentName, equipment.PortName, equipment.ModuleID, equipment.SN);
            }

            byte[] written = { 0x11, 0x22, 0x33, 0x44 };
            Console.WriteLine("Write to COM4 at 0x02000010: " + proxy.WriteData(written, 0x02000010, "COM4"));
            byte[] read;
            // The concatenation runs ReadData before BitConverter.ToString, so read is already set
            // when it is formatted.
            Console.WriteLine("Read back: " + proxy.ReadData(out read, 0x02000010, written.Length, "COM4") + " " + BitConverter.ToString(read));

            // Close unregisters the client from the service.
            proxy.Close();
        }
    }
}
