using System.Collections.Generic;
using System.Threading.Tasks;
using IXRIVIA.SerialNumber;

namespace IXRIVIA.DeviceInfo
{
    /// <summary>
    /// Serial numbers are gathered once in the constructor; Update never refreshes them.
    /// </summary>
    internal class SerialNumbersInfoEntry : AbstractDeviceInfoEntry
    {
        private readonly IDictionary<string, string> _serialNumbers;

        /// <summary>
        /// new hides a member of the same name on the base type; code holding the base type does
        /// not get to this one.
        /// </summary>
        public new IDictionary<string, string> SerialNumbers => _serialNumbers;

        
        public SerialNumbersInfoEntry()
        {
            _serialNumbers = SerialNumberFetcher.GetAllViableSerialNumbers(new PublicDocumentsPermanentCache());
        }
        
        public override Task Update()
        {
            return Task.CompletedTask;
        }

        public override object Serialize()
        {
            return _serialNumbers;
        }
    }
}
