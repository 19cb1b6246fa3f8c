using System;
using System.Linq;
using Microsoft.Xrm.Sdk.Client;
using ProxyRenlaren;

namespace Renlaren
{
    /// <summary>
    /// Where the Renlaren gateway is reached: its host, port and paths, and the proxy of the first
    /// configuration record.
    /// </summary>
    public class ConfigData
    {
        public String DOMAIN = "api.renlaren.com";
        public int PORT = 80;
        public String PATH_SMS = "/api/sms";
        public String PATH_SMS_PARTS = "/api/sms/parts";
        public String PATH_BALANCE = "/api/balance";
        public String PATH_BATCH = "/api/batch";
        public String PROXY = String.Empty;

        public ConfigData(OrganizationServiceContext context)
        {
            renlaren_configuration configuration = context.CreateQuery<renlaren_configuration>().Select(c => c).FirstOrDefault();
            if (configuration != null && configuration.renlaren_proxy != null)
                PROXY = configuration.renlaren_proxy;
        }
    }
}
