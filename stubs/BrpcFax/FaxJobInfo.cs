// Replacement for the outside fax library BrpcFax: what a FaxDataHandler event carries.
using System.Collections.Generic;

namespace BrpcFax
{
    /// <summary>
    /// Status of a PCFaxJob, and the fax it has received
    /// </summary>
    public class FaxJobInfo
    {
        /// <summary>
        /// START, END, 2006, or WORD_CODE with the code the device answered
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// When the fax arrived
        /// </summary>
        public string RXDatatime { get; set; }

        public string RXFromInfo { get; set; }

        public string RXStationIdName { get; set; }

        public string RXStationIdFaxNum { get; set; }

        /// <summary>
        /// The name the device gives a fax with neither station name nor number
        /// </summary>
        public string RecevieName { get; set; }

        /// <summary>
        /// Name of the saved file in the save folder
        /// </summary>
        public string RXFileName { get; set; }

        public int RXFinishPageCount { get; set; }

        /// <summary>
        /// 0: no PDF is made
        /// </summary>
        public int RXPdfInt { get; set; }

        /// <summary>
        /// Bytes of page data received
        /// </summary>
        public long RXFinishByte { get; set; }

        /// <summary>
        /// Resolution of each page
        /// </summary>
        public List<string> ListReslution { get; } = new List<string>();
    }
}
