using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Renlaren.Tests
{
    public class WorkflowTests : Sample
    {
        private Entity[] NewSms(IDictionary<string, object> inputs)
        {
            var before = Records("renlaren_sms").Select(s => s.Id).ToList();
            Host.Workflow(inputs);
            return Records("renlaren_sms").Where(s => !before.Contains(s.Id)).ToArray();
        }

        [Fact]
        public void SendsAFreeTextToAContactAndClosesTheSms()
        {
            var sms = Assert.Single(NewSms(new Dictionary<string, object>
            {
                ["TargetContact"] = new EntityReference("contact", Bob),
                ["SMSText"] = "Bonjour Bob",
            }));

            Assert.Equal("Bonjour Bob", sms["renlaren_body"]);
            Assert.Equal("+33698765432", sms["renlaren_destinataire"]);
            Assert.Equal(353770001, sms.GetAttributeValue<OptionSetValue>("renlaren_status").Value);
            Assert.Equal(1, sms.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(StartCredit - Gateway.PricePerRecipient, Gateway.Credit);
        }
    }
}
