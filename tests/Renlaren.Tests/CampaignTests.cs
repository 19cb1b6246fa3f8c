using System.Linq;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Renlaren.Tests
{
    public class CampaignTests : Sample
    {
        private static XmlDocument Xml(string text)
        {
            var doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        private string ExecuteCampaign(bool simulation)
        {
            return Request("<method>ExecuteCampaign</method><campaignId>" + Campaign + "</campaignId><simulation>" + simulation.ToString().ToLower() + "</simulation><lcid>1036</lcid>");
        }

        [Fact]
        public void SimulationReportsTheRecipientsThatFailValidation()
        {
            var reply = Xml(ExecuteCampaign(true));

            var root = reply.DocumentElement;
            Assert.Equal(("3", "1", "2"), (root.GetAttribute("totalSmsCount"), root.GetAttribute("errorCount"), root.GetAttribute("successCount")));
            var error = (XmlElement)reply.SelectSingleNode("/simulationResult/smsErrors/smsError");
            Assert.Equal("Chloé Petit", error["name"].InnerText);
            Assert.Equal("0611223344", error["number"].InnerText);
            Assert.Equal("Le numéro doit être au format international", error["message"].InnerText);
            Assert.Equal(0, Records("renlaren_sms").Count(s => s.Id != DraftSms));
        }

        [Fact]
        public void RealSendRecordsClosedActivitiesAndANoteAndAddsUpTheCosts()
        {
            var reply = Xml(ExecuteCampaign(false));

            Assert.Equal("000", reply.SelectSingleNode("/response/errorcode").InnerText);
            Assert.Equal(3 * Gateway.PricePerRecipient, decimal.Parse(reply.SelectSingleNode("/response/cost").InnerText, System.Globalization.CultureInfo.InvariantCulture));
            var activities = Records("renlaren_sms").Where(s => s.Id != DraftSms).ToArray();
            Assert.Equal(new[] { Ann, Bob, Chloe }.OrderBy(i => i), activities.Select(s => s.GetAttributeValue<EntityReference>("regardingobjectid").Id).OrderBy(i => i));
            Assert.All(activities, s => Assert.Equal(1, s.GetAttributeValue<OptionSetValue>("statecode").Value));
            var note = Assert.Single(Records("annotation"));
            Assert.Equal(Campaign, note.GetAttributeValue<EntityReference>("objectid").Id);
            Assert.Equal("text/xml", note["mimetype"]);
        }
    }
}
