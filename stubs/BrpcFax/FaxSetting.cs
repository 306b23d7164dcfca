// Replacement for the outside fax library BrpcFax: the settings that IxdaZo sets and reads.
namespace BrpcFax
{
    /// <summary>
    /// Settings of a PCFaxJob, the same object every call of PCFaxJob.FaxSettingInfo()
    /// </summary>
    public class FaxSetting
    {
        public bool ReadOnly { get; set; }

        public FaxColorType ColorType { get; set; }

        public FaxClassType ClassType { get; set; }

        public FaxConnectType ConnectType { get; set; }

        /// <summary>
        /// COM name of a USB-serial device
        /// </summary>
        public string ComName { get; set; }

        public string Vid { get; set; }

        public string Pid { get; set; }

        public string IPAdress { get; set; }

        public string NodeName { get; set; }

        /// <summary>
        /// TCP port of a LAN device
        /// </summary>
        public int PortName { get; set; }

        public string PcName { get; set; }

        public string ModelName { get; set; }

        public FaxMethodType FaxMethod { get; set; }

        public FaxFileType FaxFileType { get; set; }

        /// <summary>
        /// Folder the received faxes are saved in
        /// </summary>
        public string FaxRXFolder { get; set; }

        public bool PcfaxSettingDiaOKFlg { get; set; }

        public bool PcfaxRecieveOFFFlg { get; set; }

        public bool SettingDlgApplyFlg { get; set; }
    }
}
