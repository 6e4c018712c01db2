/*
 * Holds the observable state of one connected device for data binding, built on MVVM Light's
 * ViewModelBase. Only the properties with explicit backing fields and setters that call
 * RaisePropertyChanged notify bound views. The auto-properties, and UpdateStatus, change without
 * any notification. The parameterless constructor sets the idle flag and an empty result list, and
 * the named constructor chains to it so both start from the same state. ToString returns the port
 * name, so a list of devices shows their ports.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;


namespace SI.MarsProxy.Mode
{
    public class Equipment : ViewModelBase
    {
        public bool HasFaultItem { get; set; } = false;
        public bool IsInWorkFlow { get; set; } = false;
        /// <summary>
        /// Starts at DateTime.MaxValue until a real time is assigned.
        /// </summary>
        public DateTime NextRunTime { get; set; } = DateTime.MaxValue;
        /// <summary>
        /// Also starts at DateTime.MaxValue until assigned.
        /// </summary>
        public DateTime EndTime { get; set; } = DateTime.MaxValue;
        public bool IsComplate { get; set; } = false;
        public Equipment()
        {
            // A new device counts as idle before any work is given to it.
            this.IsIdle = true;
            // Callers can add results at once without a null check, though the public setter can
            // still replace the list.
            this.Results = new List<object>();
        }
        public Equipment(string name)
            : this()
        {
            // Runs after the parameterless constructor, so a named device is also idle and has an
            // empty result list.
            this.EquipmentName = name;
        }
        public string EquipmentName { get; set; }

        /// <summary>
        /// 最大通讯包大小
        /// </summary>
        public int MaxCommPackageSize { get; set; }

        private bool isOnline = false;
        /// <summary>
        /// 在线状态
        /// </summary>
        public bool IsOnline
        {
            get => this.isOnline;
            set
            {
                isOnline = value;
                // Raised on every assignment, even when the value is unchanged. The name is a
                // literal, so renaming the property needs this string renamed too.
                this.RaisePropertyChanged("IsOnline");

            }
        }


        /// <summary>
        /// 设备Q/ID
        /// </summary>
        public int ModelId { get; set; }

        /// <summary>
        /// 取得相应格式设备Q/ID(X4)
        /// </summary>
        public string ModuleID
        {
            get
            {
                // Upper-case hex padded to at least four digits, for example 26 becomes "001A".
                // Larger values are not cut, so 0x12345 gives "12345". A negative id gives eight
                // digits of its two's-complement form.
                return this.ModelId.ToString("X4");
            }
        }

        /// <summary>
        /// 设备连接状态用于前台判断是否有连接.
        /// </summary>
        public string LinkState { get; set; }


        private string sn = string.Empty;
        /// <summary>
        /// 设备S/N
        /// </summary>
        public string SN
        {
            get => this.sn;
            set
            {
                sn = value;
                this.RaisePropertyChanged("SN");

            }
        }
        private string barCode = string.Empty;
        /// <summary>
        /// 设备BarCode
        /// </summary>
        public string BarCode
        {
            get => this.barCode;
            set
            {
                barCode = value;
                this.RaisePropertyChanged("BarCode");

            }
        }


        private bool updateStatus = false;
        /// <summary>
        /// 状态改变
        /// </summary>
        public bool UpdateStatus
        {
            get => this.updateStatus;
            set
            {
                // Unlike the neighbouring setters, this one raises no change notification, so
                // bound views do not see the new value.
                updateStatus = value;

            }
        }
        /// <summary>
        /// Fully qualified because both imported namespaces, System.Drawing and
        /// System.Windows.Media, define a Brush type, and the bare name would be ambiguous.
        /// </summary>
        private System.Drawing.Brush bColor = System.Drawing.Brushes.Transparent;
        /// <summary>
        /// 状态颜色
        /// </summary>
        public System.Drawing.Brush BColor
        {
            get => this.bColor;
            set
            {
                bColor = value;
                this.RaisePropertyChanged("BColor");

            }
        }
        private bool isNewDevice = false;
        //是不是新设备
        public bool IsNewDevice
        {
            get { return isNewDevice; }
            set
            {
                isNewDevice = value;
                this.RaisePropertyChanged("IsNewDevice");
            }
        }

        private string portName = string.Empty;
        /// <summary>
        /// 端口名
        /// </summary>
        public string PortName
        {
            get => this.portName;
            set
            {
                portName = value;
                this.RaisePropertyChanged("PortName");
            }
        }
        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get; set; }
        private int usbType = 0;
        //USB连接类型
        public int UsbType
        {
            get { return usbType; }
            set
            {
                usbType = value;
                this.RaisePropertyChanged("UsbType");
            }
        }
        //USB连接接口名称
        public string UsbLinkName { get; set; }
        private int andriodID;
        /// <summary>
        /// 安卓ID号
        /// </summary>
        public int AndriodID
        {
            get => this.andriodID;
            set
            {
                this.andriodID = value;
                this.RaisePropertyChanged("AndriodID");
            }
        }
        /// <summary>
        /// 是否空闲
        /// </summary>
        public bool IsIdle { get; set; }
        /// <summary>
        /// 计数
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 结果
        /// </summary>
        public List<object> Results { get; set; }

        /// <summary>
        /// ErrorInfo
        /// </summary>
        public string ErrorInfo { get; set; }

        /// <summary>
        /// 在扫描前发送数据包,用于区分卡机类型 AS Only
        /// </summary>
        public string DataPackage { get; set; }

        public override string ToString()
        {
            // Gives an empty string by default, or null if PortName was set to null.
            return this.PortName;
        }

        //扫描最后更新时间        
        public DateTime LastUpdateTime { get; set; }
    }
}
