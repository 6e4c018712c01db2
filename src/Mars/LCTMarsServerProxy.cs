/*
 * Keeps one process-wide link to the Mars message service: it starts or restarts the
 * MarsServerProvider executable, then creates and registers an LCTServerMessageProxy on the
 * dispatcher that was current when startup began, and mirrors the proxy's equipment table into the
 * local Equipments list. ResetProxy runs the startup chain StartMarsAsync, Register, SetDevice and
 * MarsGuard, whose background loop checks the service process and re-registers every ten seconds
 * while the same proxy instance stays current. Proxy events rebuild or extend Equipments and raise
 * the per-equipment and all-controller events. Add, Remove, Close and the proxy event handlers
 * wait or skip while IsEquipsForeach is set. Reads and writes turn the proxy's asynchronous
 * completion callbacks into blocking calls through an AutoResetEvent.
 */
#region Using Derectives

using Common.Log;
using FrameWork.GlobalCommon.CommonApplication;
using Frame.CustomCommon.CommonApplication;
using Nova.IO.Port;
using Nova.LCT.Message.Client;
using Nova.Message.Common;
using Nova.SampleFrameWork.Utilities;
using SI.MarsProxy.Commom;
using SI.MarsProxy.Mode;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Singleton;
using System.Windows.Threading;
using System.Threading.Tasks;

#endregion Using Derectives

namespace SI.MarsProxy.Mars
{
    /// <summary>
    /// 与Mars的Message平台进行通讯的Service;
    /// 1、从Message平台获取连接的设备列表;
    /// 2、发送对该设备的读写请求;
    ///
    /// 注：内部维护的Equipments是一个副本，Message消息推送时会更新该列表；
    ///  遍历该列表时需先将IsEquipsForeach置为true，以使Message消息被忽略，
    ///  以防出现由Add或Remove方法内部导致的集合修改异常;
    /// </summary>
    public class LCTMarsServerProxy : ILCTProxy
    {
        /// <summary>
        /// Created lazily by Instance under the static locker object declared at the end of the
        /// class.
        /// </summary>
        private static LCTMarsServerProxy instance;

        /// <summary>
        /// 获取或设置 服务在线状态，null=未知
        /// </summary>
        public bool? IsOnline { get; private set; }

        /// <summary>
        /// The process found running under MarsConstValue.SERVICENAME right after the last
        /// ConnectMars registration; StartMarsProcess compares its Id with the currently running
        /// service to decide whether IsOnline must fall back to false.
        /// </summary>
        private Process _registeredMars = null;
        /// <summary>
        /// WriteAllEquipmentsData sets this while it enumerates Equipments and then restores the
        /// previous value. Add, Remove, Close and Proxy_CompleteConnectEquipment poll until it
        /// clears, while the change and connect-all handlers drop their notification instead.
        /// </summary>
        public bool IsEquipsForeach = false;

        /// <summary>
        /// 备份管
        /// </summary>
        public List<Equipment> Equipments { get; set; } = new List<Equipment>();


        /// <summary>
        /// Private, so Instance is the only way to obtain the object.
        /// </summary>
        private LCTMarsServerProxy()
        {
        }
     
        /// <summary>
        /// 单例模式;
        /// </summary>
        public static LCTMarsServerProxy Instance
        {
            get
            {
                // The first null test avoids taking the lock once the instance exists.
                if (instance == null)
                {
                    lock (locker)
                    {
                        // Tested again inside the lock so two threads that both passed the first
                        // test cannot each construct an instance.
                        if (instance == null)
                        {
                            instance = new LCTMarsServerProxy();
                        }
                    }
                }
                return instance;
            }
        }



        /// <summary>
        /// Cleared when StartServiceAndRegist begins, and set to true only after
        /// Proxy_CompleteConnectAllController has rebuilt the list and raised the all-controller
        /// event.
        /// </summary>
        public bool Complated
        {
            get;
            set;
        }

        /// <summary>
        /// The all-controller event receives the whole Equipments list. The per-controller event
        /// receives one Equipment built from the proxy table, raised by both the change handler and
        /// the single-connect handler.
        /// </summary>
        public event OnComplateConnectAllControllerEventHandler OnComplateConnectAllControllerEvent;
        public event OnComplateConnectControllerEventHandler OnComplateConnectControllerEvent;

        public Action<bool, Equipment> EquipmentAct
        {
            get;
            set;
        }

        /// <summary>
        /// Marss的服务接口Proxy，负责进行设备管理，与数据读写;
        /// </summary>
        public LCTServerMessageProxy Proxy
        {
            // Replaced by StartMarsAsync on each startup and set to null by Close; MarsGuard's
            // loop compares this property with the instance it captured to know when to stop.
            get;
            set;
        }

        public Dictionary<string, EquipmentInfo> EquipmentTable
        {
            get;
            set;
        }

      

        /// <summary>
        /// 将设备添加到设备列表中，通常在他初始化时调用;
        /// </summary>
        /// <param name="equipment"></param>
        /// <returns></returns>
        public bool Add(Equipment equipment)
        {
            // Returns true both when the equipment is added and when Contains already finds it, so
            // the result does not tell the caller which case happened.
            if (!Equipments.Contains(equipment))
            {
                // Polls through ThreadNewUtils.Delay until no enumeration is in progress, so the
                // Add cannot change the list under an active foreach.
                while (this.IsEquipsForeach)
                {
                    ThreadNewUtils.Delay(1000, 10);
                }
                Equipments.Add(equipment);
                return true;
            }
            else
                return true;
        }

        /// <summary>
        /// Detaches the handlers before dropping Proxy so late events from the old proxy no longer
        /// touch Equipments. Setting Proxy to null also ends the MarsGuard loop, which runs only
        /// while Proxy equals its captured instance.
        /// </summary>
        public bool Close()
        {
            if (Proxy != null)
            {
                Proxy.UnRegister();
                Proxy.CompleteConnectEquipment -= Proxy_CompleteConnectEquipment;
                Proxy.NotifyRegisterErrEvent -= RegisterErr;
                Proxy.CompleteConnectAllController -= Proxy_CompleteConnectAllController;
                Proxy.EquipmentChangeEvent -= Proxy_EquipmentChangeEvent;
                Proxy = null;
            }
            while (this.IsEquipsForeach)
            {
                ThreadNewUtils.Delay(1000, 10);
            }
            Equipments.Clear();
            return true;
        }

        /// <summary>
        /// 关闭管理
        /// </summary>
        public void CloseServer()
        {
            // The executable's existence only gates the kill. The kill targets the first running
            // process whose name equals MarsConstValue.SERVICENAME, and only that one because of
            // the break. Errors from enumerating or killing are logged rather than thrown.
            string filename = Environment.CurrentDirectory + "\\Resource\\Mars\\MarsServerProvider.exe";

            if (!File.Exists(filename))
            {
                return;
            }
            try
            {
                Process[] arrs = Process.GetProcesses();
                foreach (Process pro in arrs)
                {
                    if (pro.ProcessName == MarsConstValue.SERVICENAME)
                    {
                        pro.Kill();
                        break;
                    }
                }
            }
            catch (Exception err)
            {
                LogHelper.WriteLog("LCTMarsServerProxy.CloseServer", err);
            }
        }

        /// <summary>
        /// A reply counts as success only when all three checks pass. A package with PackResult Ok
        /// and CommResult Suc but AckCode 1 is still a failure.
        /// </summary>
        private bool IsCompleteOK(PackageBase pack)
        {
            return pack.PackResult == PackageResults.Ok &&
               pack.CommResult == CommResults.Suc && pack.AckCode == 0;
        }

        /// <summary>
        /// 将设备从设备列表中移除，通常是在关闭时调用;
        /// </summary>
        /// <param name="equipment"></param>
        /// <returns></returns>
        public bool Remove(Equipment equipment)
        {
            // Returns List.Remove's result, which is false when the equipment was not in the list.
            while (this.IsEquipsForeach)
            {
                ThreadNewUtils.Delay(1000, 10);
            }
            return Equipments.Remove(equipment);
        }

        /// <summary>
        /// Returns true once startup has been scheduled. Registration itself happens later on a
        /// worker task and the dispatcher, so the result does not say whether registration
        /// succeeded.
        /// </summary>
        public bool ResetProxy()
        {
            return StartServiceAndRegist();
        }

        /// <summary>
        /// 注册并初始化服务;
        /// </summary>
        private bool StartServiceAndRegist()
        {
            try
            {
                // Cleared before the new proxy exists, so callers can wait for the next
                // all-controller notification instead of seeing the previous one.
                this.Complated = false;

                InitalizeServerProxy();
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 初始化Mars服务;
        /// </summary>
        private void InitalizeServerProxy()
        {
            // Unregisters and detaches the old proxy before StartMarsAsync replaces it, so events
            // from the old instance stop reaching these handlers.
            if (this.Proxy != null)
            {
                this.Proxy.UnRegister();
                Proxy.CompleteConnectEquipment -= Proxy_CompleteConnectEquipment;
                Proxy.NotifyRegisterErrEvent -= RegisterErr;
                Proxy.CompleteConnectAllController -= Proxy_CompleteConnectAllController;
                Proxy.EquipmentChangeEvent -= Proxy_EquipmentChangeEvent;
            }

            StartMarsAsync();
        }

        private void StartMarsAsync()
        {
            // Captures the calling thread's dispatcher before the hop to the thread pool, because
            // inside Task.Run Dispatcher.CurrentDispatcher would give the worker thread's
            // dispatcher. Proxy creation and registration are posted back to this captured
            // dispatcher.
            var main = Dispatcher.CurrentDispatcher;

            Task.Run(() =>
            {
                // When isLCTStartImage is false, the running service is killed and a fresh one is
                // started before registering. When it is true, the running process is left alone.
                if (!Frame.CustomCommon.CommonApplication.ConstValue.isLCTStartImage)
                {
                    StartMarsProcess(true);
                }

                main.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {      

                    Proxy = new LCTServerMessageProxy();
                    Proxy.Initalize();
                    Proxy.HandshakeServerProviderInterval = 20000;
                    Proxy.CompleteConnectEquipment += Proxy_CompleteConnectEquipment;
                    Proxy.NotifyRegisterErrEvent += RegisterErr;
                    Proxy.CompleteConnectAllController += Proxy_CompleteConnectAllController;
                    Proxy.EquipmentChangeEvent += Proxy_EquipmentChangeEvent;

                    var errMsg = "";
                    // Register's boolean becomes IsOnline and its error text is discarded.
                    // SetDevice then fills Equipments from the table even after a failed
                    // registration, and MarsGuard takes over the retrying.
                    IsOnline = Proxy.Register(MarsConstValue.SERVICEGUID, out errMsg);
                    SetDevice();
                    MarsGuard();
                }));
            });
        }

        /// <summary>
        /// Returns false only when the executable is missing, and true otherwise whether or not a
        /// process was started. With killOld true, the existing service is killed and a new one is
        /// always started. With false, one is started only if none is running. The one-second sleep
        /// follows a start before the caller continues.
        /// </summary>
        private bool StartMarsProcess(bool killOld)
        {
            string filename = Environment.CurrentDirectory + "\\Resource\\Mars\\MarsServerProvider.exe";

            if (!File.Exists(filename))
            {
                return false;
            }

            // Process since service running
            List<Process> processes = Process.GetProcesses().ToList();
            // Find yields the first process with the service name, or null when none is running.
            Process target = processes.Find(p => p.ProcessName == MarsConstValue.SERVICENAME);

            if (killOld)
            {
                target?.Kill();
                target = null;
            }

            if (target == null)
            {
                
                Process.Start(filename);
                Thread.Sleep(1000);
            }
            // check ture state.
            if (_registeredMars == null || target == null || _registeredMars.Id != target.Id)
            {
                // Offline whenever the running process is not the one recorded at the last
                // ConnectMars. For example, if ConnectMars recorded Id 1200 and a restart produced
                // Id 1350, the Ids differ and the next guard pass registers again. After a fresh
                // start target is null, so this branch is also taken.
                IsOnline = false;
            }
            return true;
        }

        /// <summary>
        /// Requires IsOnline to hold a value, which StartMarsAsync sets from Register before
        /// MarsGuard starts. It returns at once when online. Otherwise it registers again with the
        /// same service GUID, asks the proxy to connect controllers, and records the running
        /// service process so StartMarsProcess can detect a later restart.
        /// </summary>
        private void ConnectMars()
        {
            // Process since service running
            if (IsOnline.Value)
            {
                return;
            }
            string errMsg;
            IsOnline = Proxy.Register(MarsConstValue.SERVICEGUID, out errMsg);
            Proxy.ConnectController();
            // record running mars service .
            _registeredMars = Process.GetProcesses().ToList().Find(p => p.ProcessName == MarsConstValue.SERVICENAME);
        }

        /// <summary>
        /// Captures Proxy so the loop below ends once a new startup replaces it or Close clears it.
        /// The first pass restarts the service when registration failed, or asks for controller
        /// connection when online and isLCTStartImage is set.
        /// </summary>
        private void MarsGuard()
        {
            var proxy = Proxy;
            Task.Run(() =>
            {

                if (!IsOnline.Value)
                {
                    StartMarsProcess(true);
                }
                else
                {
                    // 开启掉线自动重连功能
                    if (Frame.CustomCommon.CommonApplication.ConstValue.isLCTStartImage)
                    {
                        Proxy.ConnectController();
                    }
                }


                // Each pass, about ten seconds apart, starts the service only if none is running.
                // StartMarsProcess marks the proxy offline when the process changed, and
                // ConnectMars then re-registers. A pass where the executable is missing skips the
                // reconnect.
                while (Proxy == proxy)
                {
                    if (StartMarsProcess(false))
                    {
                        ConnectMars();
                    }
                    Thread.Sleep(10000);
                }
            });
        }

        /// <summary>
        /// 当设备发生上线，掉线时，会产生该消息，所以在此可以获取通讯端口对象。
        /// </summary>
        /// <param name="sender">Message.Proxy</param>
        /// <param name="e"></param>
        private void Proxy_EquipmentChangeEvent(object sender, EventArgs e)
        {
            // Ignores senders that are not an LCTServerMessageProxy. While a caller enumerates
            // Equipments, the notification is dropped after a short delay rather than queued, so
            // the list keeps its old content until the next event.
            LCTServerMessageProxy proxy = sender as LCTServerMessageProxy;
            if (proxy != null)
            {
                if (this.IsEquipsForeach)
                {
                    ThreadNewUtils.Delay(100, 10);
                    return;
                }
                // Clears and refills rather than comparing, so Equipment objects a caller already
                // holds are no longer members of the list after this.
                Equipments.Clear();
                foreach (KeyValuePair<string, EquipmentInfo> kw in proxy.EquipmentTable)
                {
                    EquipmentInfo info = kw.Value;
                    // The table key becomes PortName, which is the identifier the read and write
                    // methods send to the proxy. Every rebuilt entry is marked online and raises
                    // the per-controller event before being appended.
                    Equipment equ = new Equipment(info.SenderName)
                    {
                        ModelId = info.ModuleID,
                        PortName = kw.Key,
                        SN = info.FirstSenderSN,
                        MaxCommPackageSize = info.MaxCommuPackageSize,
                        Count = info.EquipTypeCount,
                        IsOnline = true
                    };
                    OnComplateConnectControllerEvent?.Invoke(equ);
                    Equipments.Add(equ);
                }
            }
        }

        /// <summary>
        /// Dropped, like the change handler, while an enumeration is running, and in that case
        /// Complated stays false. Otherwise SetDevice rebuilds the list, the listeners receive it,
        /// and only then is Complated set.
        /// </summary>
        private void Proxy_CompleteConnectAllController(object sender, EventArgs e)
        {
            if (this.IsEquipsForeach)
            {
                ThreadNewUtils.Delay(100, 10);
                return;
            }
            SetDevice();
            OnComplateConnectAllControllerEvent?.Invoke(Equipments);
            Complated = true;
        }

        /// <summary>
        /// Assigns a new list instead of clearing, so a caller still enumerating the previous list
        /// keeps a reference that this method does not change. Unlike the change handler, it raises
        /// no per-equipment event and does not check IsEquipsForeach. Any exception, including a
        /// missing Proxy, is written to the console and leaves the list as filled so far.
        /// </summary>
        public void SetDevice()
        {
            Equipments = new List<Equipment>();
            try {
                foreach (KeyValuePair<string, EquipmentInfo> kw in Proxy.EquipmentTable) {
                    EquipmentInfo info = kw.Value;
                    Equipment equ = new Equipment(info.SenderName)
                    {
                        ModelId = info.ModuleID,
                        PortName = kw.Key,
                        SN = info.FirstSenderSN,
                        MaxCommPackageSize = info.MaxCommuPackageSize,
                        Count = info.EquipTypeCount,
                        IsOnline = true
                    };
                    Equipments.Add(equ);
                }
            } catch (Exception ex) {
                Console.WriteLine("刷新失败;" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only prints the error text; IsOnline is not changed here.
        /// </summary>
        private void RegisterErr(object sender, NotifyRegisterErrorEventArgs e)
        {
            Console.WriteLine("错误：" + e.ErrInfo);
        }

        /// <summary>
        /// Adds one equipment when a port finishes connecting, but only if the proxy table holds
        /// that port and no existing entry uses it. The per-controller event fires only for a newly
        /// added entry. The parameterless Equipment constructor is used here, so no SenderName is
        /// passed as in the other handlers.
        /// </summary>
        private void Proxy_CompleteConnectEquipment(object sender, ConnectEquipmentEventArgs e)
        {
            string port = e.PortName;
            // Equipments has a public setter, so it is recreated here if it was set to null.
            if (Equipments == null)
            {
                Equipments = new List<Equipment>();
            }
            if (Proxy.EquipmentTable.ContainsKey(port))
            {
                Equipment equ = null;
                if (!Equipments.Exists(s => s.PortName == port))
                {
                    EquipmentInfo info = Proxy.EquipmentTable[port];
                    if (info != null)
                    {
                        equ = new Equipment()
                        {
                            ModelId = info.ModuleID,
                            PortName = port,
                            SN = info.FirstSenderSN,
                            MaxCommPackageSize = info.MaxCommuPackageSize,
                            Count = info.EquipTypeCount,
                            IsOnline = true
                        };
                        // Waits instead of dropping, so this single-port addition is not lost
                        // while a caller enumerates.
                        while (this.IsEquipsForeach)
                        {
                            ThreadNewUtils.Delay(1000, 10);
                        }
                        Equipments.Add(equ);
                    }
                }
                if (equ != null)
                {
                    OnComplateConnectControllerEvent?.Invoke(equ);
                }
            }
        }

        /// <summary>
        /// 打开或关闭自动刷新功能;
        /// </summary>
        /// <param name="isOpen"></param>
        /// <returns></returns>
        public bool OpenRefresh(bool isOpen)
        {
            // Polls up to 200 times at 100 ms each, about 20 seconds in all, for StartMarsAsync to
            // assign Proxy on the dispatcher before switching automatic connection.
            int count = 200;
            while (Proxy == null && count > 0)
            {
                Thread.Sleep(100);
                count--;
            }
            return Proxy.SetAutoConnectSwitch(isOpen);
        }

        public void AutoDetectEnable(bool enable)
        {
            // Same switch without waiting; it does nothing when Proxy is null, and the result is
            // discarded.
            Proxy?.SetAutoConnectSwitch(enable);
        }

        public bool ConnectController(string port)
        {
            // Returns false without a proxy instead of throwing.
            if (Proxy == null) return false;
            return Proxy.ConnectController(port);
        }

        public bool ConnectController()
        {
            if (Proxy == null) return false;
            return Proxy.ConnectController();
        }

        /// <summary>
        /// syncRoot serializes the Equipment-based WriteData and lockobj serializes InnerWriteData.
        /// Because they are different locks, calls to the two overloads can overlap each other.
        /// </summary>
        private static readonly object syncRoot = new object();
        private static object lockobj = new object();

        /// <summary>
        /// Sends one write and blocks until the completion callback signals. The 32-bit address is
        /// split into high and low 16-bit halves, so 0x00020010 becomes 0x0002 and 0x0010. Sender
        /// index 0 and send type 1 are fixed. The timeout travels with the request, and WaitOne
        /// itself has no limit.
        /// </summary>
        public bool WriteData(byte[] data, uint address, Equipment equipment, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 1500, string tag = "")
        {
            lock (syncRoot)
            {
                bool res = false;
                AutoResetEvent locker = new AutoResetEvent(false);
                byte senderIndex = 0;
                byte sendType = 1;
                PackageRequestWriteData pWrite = new PackageRequestWriteData(equipment.PortName, 0xFE, senderIndex,
                    sendType, portNum, cardIndex, (ushort)(address >> 16), (ushort)(address), 0, timeout, tag, false, data,
                    data.Length, null, (object sender, CompletePackageRequestEventArgs writeResult) =>
                    {
                        res = IsCompleteOK(writeResult.Request);
                        locker.Set();
                    });
                // Waits only when the proxy accepted the request. A rejected send returns false at
                // once with res untouched.
                if (Proxy.SendRequestWriteData(pWrite))
                {
                    locker.WaitOne();
                }
                return res;
            }
        }

        public bool WriteData(byte[] data, uint address, string equipment, byte senderId = 0, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 10000, string tag = "", byte deviceType = 1)
        {
            // When SelectedEquipmentManager reports IsSelectAll, the equipment argument is ignored
            // and every listed port is written; otherwise only the named port is written.
            return NormalSingleton<SI.ControllerMode.Equipment.SelectedEquipmentManager>.Instance.IsSelectAll
                ? WriteAllEquipmentsData(data, address, senderId, portNum, cardIndex, timeout, tag, deviceType)
                : InnerWriteData(data, address, equipment, senderId, portNum, cardIndex, timeout, tag, deviceType);
        }

        private bool InnerWriteData(byte[] data, uint address, string equipment, byte senderId = 0, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 10000, string tag = "", byte deviceType = 1)
        {
            // Raises short timeouts to 1000, so a caller passing 500 gets 1000.
            if (timeout < 1000)
            {
                timeout = 1000;
            }
            lock (lockobj)
            {
                bool res = false;
                AutoResetEvent locker = new AutoResetEvent(false);
                PackageRequestWriteData pWrite = new PackageRequestWriteData(equipment, 0xFE, senderId,
                    deviceType, portNum, cardIndex, (ushort)(address >> 16), (ushort)(address), 0, timeout, tag, false, data,
                    data.Length, null, (object sender, CompletePackageRequestEventArgs writeResult) =>
                    {
                        res = IsCompleteOK(writeResult.Request);
                        locker.Set();
                    });
                if (Proxy.SendRequestWriteData(pWrite))
                {
                    locker.WaitOne();
                }
                return res;
            }
        }

        public bool WriteAllEquipmentsData(byte[] data, uint address, byte senderId = 0, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 10000, string tag = "", byte deviceType = 1)
        {
            // An empty list returns false without sending anything.
            if (Equipments?.Any() == false) return false;
            var results = new List<bool>();
            // Saves the previous flag and restores it in finally, so a nested call does not clear
            // a flag an outer enumeration still needs, and an exception cannot leave it stuck.
            bool isEquipsForeach = IsEquipsForeach;
            IsEquipsForeach = true;
            try
            {
                foreach (var equipment in Equipments)
                {
                    // Sender, port and card are fixed to 255, 255 and 65535 instead of the
                    // caller's values. Each write is a full blocking InnerWriteData under lockobj,
                    // so devices are written one after another. The method returns true only if
                    // every write succeeded.
                    results.Add(InnerWriteData(data, address, equipment.PortName, 255, 255, 65535, timeout, tag, deviceType));
                }
            }
            finally
            {
                IsEquipsForeach = isEquipsForeach;
            }
            return results.All(r => r);
        }


        /// <summary>
        /// Validates in order: proxy present, IsOnline exactly true (null counts as offline),
        /// equipment and port name present, port in the proxy table, and a positive length. Each
        /// failure is logged and returns false with data null. Unlike the string overload, lengths
        /// above 65536 still use a normal read request.
        /// </summary>
        public bool ReadData(out byte[] data, uint address, int readLength, Equipment equipment, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 1500, string tag = "", byte senderIndex = 0, byte sendType = 1)
        {
            bool res = false;
            byte[] tempData = null;
            data = null;

            if (Proxy == null)
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"Proxy 未初始化，设备={equipment?.PortName}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (IsOnline != true)
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"服务未连接(IsOnline={IsOnline})，设备={equipment?.PortName}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (equipment == null || string.IsNullOrEmpty(equipment.PortName))
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"设备对象为空或端口名为空，地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (!Proxy.EquipmentTable.ContainsKey(equipment.PortName))
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"设备不存在于设备表中，设备={equipment.PortName}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (readLength <= 0)
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"读取长度无效({readLength})，设备={equipment.PortName}, 地址=0x{address:X}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (readLength > 65536)
            {
                // Replaces the caller's timeout with 10000 per 131072 bytes. For example, 262144
                // bytes gives 20000, and 100000 bytes gives 7629.
                timeout = (int)(readLength / 131072d * 10000d);
            }

            AutoResetEvent locker = new AutoResetEvent(false);

            var pRead = new PackageRequestReadData(equipment.PortName, 0xFE, senderIndex, sendType, portNum,
                cardIndex, (ushort)(address >> 16), (ushort)(address), 0, timeout, tag, readLength, null,
                (object sender, CompletePackageRequestEventArgs readResult) =>
                {
                    var request = readResult.Request as PackageRequestReadData;
                    res = IsCompleteOK(readResult.Request);
                    tempData = request.Data;
                    locker.Set();
                });

            if (Proxy.SendRequestReadData(pRead))
            {
                bool signaled = locker.WaitOne();

                if (signaled && res)
                {
                    // data is assigned only on success; on failure it stays null even when the
                    // reply carried bytes.
                    data = tempData;
                    LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                        $"读取成功，设备={equipment.PortName}, 地址=0x{address:X}, 长度={readLength}, 实际读取={tempData?.Length ?? 0}, 标识={tag}",
                        ErrLevel.Info);
                    return true;
                }
                else
                {
                    string failReason = !signaled ? "等待超时" : (!res ? "读取结果失败(IsCompleteOK=false)" : "未知错误");
                    LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                        $"读取失败: {failReason}，设备={equipment.PortName}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                        ErrLevel.Error);
                    return false;
                }
            }
            else
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"发送读取请求失败，设备={equipment.PortName}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="address"></param>
        /// <param name="readLength"></param>
        /// <param name="equipment"></param>
        /// <param name="portNum"></param>
        /// <param name="cardIndex"></param>
        /// <param name="timeout"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public bool ReadData(out byte[] data, uint address, int readLength, string equipment, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 5000, string tag = "", byte senderIndex = 0)
        {
            // Runs the same checks as the Equipment overload, but fixes the send type to 1 and
            // hands lengths above 65536 to ReadFileData. After a signaled reply, data is set even
            // when the reply failed IsCompleteOK, and the method returns that check's result.
            LogHelper.WriteLog(new MsgInfo() { Caption = "LCTMarsServerProxy.ReadData Start", ErrLevel = ErrLevel.Info });
            data = null;

            if (Proxy == null)
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"Proxy 未初始化，设备={equipment}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (IsOnline != true)
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"服务未连接(IsOnline={IsOnline})，设备={equipment}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (string.IsNullOrEmpty(equipment))
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"设备对象为空或端口名为空，地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (!Proxy.EquipmentTable.ContainsKey(equipment))
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"设备不存在于设备表中，设备={equipment}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (readLength <= 0)
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"读取长度无效({readLength})，设备={equipment}, 地址=0x{address:X}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }

            if (readLength > 65536)
            {
                timeout = (int)(readLength / 131072d * 10000d);
                // Passing an empty fileName makes ReadFileData use
                // ApplicationConstants.TEMP_BIN_FILE; ReadFileData recomputes the same timeout.
                return ReadFileData(out data, address, readLength, equipment, portNum, cardIndex, timeout, tag, "", senderIndex);
            }

            bool res = false;
            byte[] tempData = null;
            AutoResetEvent locker = new AutoResetEvent(false);

            var pRead = new PackageRequestReadData(equipment, 0xFE, senderIndex, 1, portNum,
                cardIndex, (ushort)(address >> 16), (ushort)(address), 0, timeout, tag, readLength, null,
                (object sender, CompletePackageRequestEventArgs readResult) =>
                {
                    var request = readResult.Request as PackageRequestReadData;
                    res = IsCompleteOK(readResult.Request);
                    tempData = request.Data;
                    locker.Set();
                });

            if (Proxy.SendRequestReadData(pRead))
            {
                bool signaled = locker.WaitOne();

                if (signaled)
                {
                    data = tempData;
                    LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                        $"读取结果{res}，设备={equipment}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                        ErrLevel.Info);
                    return res;
                }
                else
                {
                    LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                        $"读取失败: 等待超时，设备={equipment}, 地址=0x{address:X}, 长度={readLength}, 超时={timeout}ms, 标识={tag}",
                        ErrLevel.Info);
                    return false;
                }
            }
            else
            {
                LogHelper.WriteLog("LCTMarsServerProxy.ReadData",
                    $"发送读取请求失败，设备={equipment}, 地址=0x{address:X}, 长度={readLength}, 标识={tag}",
                    ErrLevel.Error);
                return false;
            }
        }


        /// <summary>
        /// Asks the proxy to read into a file, then loads that file into memory inside the
        /// completion callback. Success means only that a non-empty array came back. If the proxy
        /// refuses the request, the event is set here so WaitOne returns and the result is false.
        /// File read errors are swallowed and also end as false.
        /// </summary>
        public bool ReadFileData(out byte[] data, uint address, int readLength, string equipment, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 1500, string tag = "", string fileName = "", byte senderIndex = 0)
        {
            if (readLength > 65536)
            {
                timeout = (int)(readLength / 131072d * 10000d);
            }
            LogHelper.WriteLog(new MsgInfo()
            {
                Caption = "LCTMarsServerProxy.ReadFileData",
                Content = string.Format("地址-长度-超时-{0}-{1}-{2}", address, readLength, timeout),
                ErrLevel = ErrLevel.Info
            });
            byte[] tempData = null;
            AutoResetEvent locker = new AutoResetEvent(false);

            PackageRequestReadFile pRead = new PackageRequestReadFile(equipment, 0xFE, senderIndex, 1, portNum,
                cardIndex, (ushort)(address >> 16), (ushort)(address), 0, timeout, tag, readLength,
                fileName == "" ? ApplicationConstants.TEMP_BIN_FILE : fileName, null,
                (object sender, CompletePackageRequestEventArgs readResult) =>
                {
                    // ParseFileData overwrites the captured fileName with an empty string unless
                    // the reply passed IsCompleteOK and the file has exactly readLength bytes, so
                    // File.Exists then fails and tempData stays null.
                    ParseFileData(readResult.Request as PackageRequestReadFile, readLength, out fileName);
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // FileShare.ReadWrite lets the file be opened while another handle
                            // still has it open for writing.
                            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                tempData = new byte[stream.Length];
                                stream.Read(tempData, 0, (int)stream.Length);
                            }
                        }
                        catch
                        {
                        }
                    }
                    locker.Set();
                });

            if (!Proxy.SendRequestReadFile(pRead))
            {
                locker.Set();
            }
            locker.WaitOne();

            data = tempData;

            return data != null && data.Length > 0;
        }

        /// <summary>
        /// Gives back the path only when the reply passed IsCompleteOK, the file exists, and its
        /// size equals the requested length. For example, a request for 131072 bytes that produced
        /// a 131000-byte file returns false with an empty name.
        /// </summary>
        private bool ParseFileData(PackageRequestReadFile pack, int replyDataLength, out string fileName)
        {
            fileName = string.Empty;
            if (!IsCompleteOK(pack) || !File.Exists(pack.FileNameWithPath))
            {
                return false;
            }

            FileInfo fileInfo = new FileInfo(pack.FileNameWithPath);
            if (fileInfo.Length != replyDataLength)
            {
                return false;
            }
            fileName = pack.FileNameWithPath;

            return true;
        }

        /// <summary>
        /// Lock object for Instance's double-checked creation. It is a static initializer, so it is
        /// assigned during type initialization, before any Instance access.
        /// </summary>
        private static readonly object locker = new object();
    }
}
