using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace Renlaren
{
    /// <summary>
    /// The SMS that a campaign gives one recipient: number, filled text, template field values and
    /// the validation outcome.
    /// </summary>
    class SimulationResult
    {
        public Entity Destinataire { get; set; }
        public string Name { get; set; }
        public bool Valid { get; set; }
        public string Number { get; set; }
        public IList<KeyValuePair<string, string>> Fields { get; set; }
        public string SMSBody { get; set; }
        public string Message { get; set; }
    }
}
