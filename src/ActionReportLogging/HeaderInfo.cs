/*
 * Holds the header values of a device's action report: model name, serial number, PSN and firmware
 * version. FirmwareVersion and PSN never read back as null or empty, because both their setter and
 * getter turn such values into "N/A", so an unset field also reads N/A.
 */
namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    internal sealed class HeaderInfo
    {
        private string firmwareVersion;
        private string psn;

        internal string FirmwareVersion
        {
            get
            {
                return string.IsNullOrEmpty(firmwareVersion) ? "N/A" : firmwareVersion; 
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    firmwareVersion = "N/A";
                    return;
                }
                firmwareVersion = value;
            }
        }

        internal string ModelName { get; set; }

        internal string PSN
        {
            get
            {
                return string.IsNullOrEmpty(psn) ? "N/A" : psn;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    psn = "N/A";
                    return;
                }
                psn = value;
            }
        }
        /// <summary>
        /// Unlike PSN and firmware, SerialNumber and ModelName keep null or empty values as given.
        /// </summary>
        internal string SerialNumber { get; set; }
    }
}
