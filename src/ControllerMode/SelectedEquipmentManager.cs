namespace SI.ControllerMode.Equipment
{
    /// <summary>
    /// 设备选择管理
    /// </summary>
    public class SelectedEquipmentManager
    {
        /// <summary>
        /// 是否选中全部设备
        /// </summary>
        public bool IsSelectAll { get; set; }
    }
}
