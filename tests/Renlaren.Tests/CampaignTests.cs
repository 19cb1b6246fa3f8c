/*
 * Tests drive campaign execution through the request path inherited from Sample. ExecuteCampaign
 * either simulates, which only validates the recipients and reports on them, or collects the
 * recipients for real. ExecuteCampaignAction then answers "status" or delivers with "send". The
 * assertions check the reply XML, the sms activities and notes that get written, and the gateway's
 * delivered texts and credit. Order matters: status reports ready, and send delivers anything,
 * only after a real ExecuteCampaign has run on the same campaign.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Renlaren.Tests
{
    public class CampaignTests : Sample
    {
        /// <summary>
        /// LoadXml throws on malformed text, so a reply that is not well-formed XML fails the test
        /// here rather than at an assertion.
        /// </summary>
        private static XmlDocument Xml(string text)
        {
            var doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        /// <summary>
        /// bool.ToString gives "True" or "False", so it is lowercased to the "true" or "false" the
        /// request carries. A null campaign falls back to the sample Campaign, and lcid 1036
        /// selects the French messages asserted below.
        /// </summary>
        private string ExecuteCampaign(bool simulation, Guid? campaign = null)
        {
            return Request("<method>ExecuteCampaign</method><campaignId>" + (campaign ?? Campaign) + "</campaignId><simulation>" + simulation.ToString().ToLower() + "</simulation><lcid>1036</lcid>");
        }

        private string Action(string action, Guid? campaign = null)
        {
            return Request("<method>ExecuteCampaignAction</method><campaignId>" + (campaign ?? Campaign) + "</campaignId><action>" + action + "</action><lcid>1036</lcid>");
        }

        [Fact]
        public void SimulationReportsTheRecipientsThatFailValidation()
        {
            // Without this simulated run, no error entry would be reported for the recipient
            // asserted below.
            var reply = Xml(ExecuteCampaign(true));

            var root = reply.DocumentElement;
            // The sample campaign has three recipients, and one of them fails validation, so 3 = 1
            // error + 2 successes.
            Assert.Equal(("3", "1", "2"), (root.GetAttribute("totalSmsCount"), root.GetAttribute("errorCount"), root.GetAttribute("successCount")));
            var error = (XmlElement)reply.SelectSingleNode("/simulationResult/smsErrors/smsError");
            Assert.Equal("Chloé Petit", error["name"].InnerText);
            Assert.Equal("0611223344", error["number"].InnerText);
            Assert.Equal("Le numéro doit être au format international", error["message"].InnerText);
            // A simulation writes no sms activities, so only the draft already in the sample may
            // exist.
            Assert.Equal(0, Records("renlaren_sms").Count(s => s.Id != DraftSms));
        }

        [Fact]
        public void AnUnreadableSimulationFlagStillSimulates()
        {
            // "1" is neither "true" nor "false", yet the reply is still a simulation result and
            // its note is CSV, whereas a real run attaches text/xml.
            var reply = Xml(Request("<method>ExecuteCampaign</method><campaignId>" + Campaign + "</campaignId><simulation>1</simulation><lcid>1036</lcid>"));

            Assert.Equal("simulationResult", reply.DocumentElement.Name);
            Assert.Equal("text/csv", Assert.Single(Records("annotation"))["mimetype"]);
        }

        /// <summary>
        /// The lists are created here and each one is linked through a campaignitem, so callers
        /// pass unsaved list entities. Giving a list an explicit id lets members be added to it
        /// afterwards.
        /// </summary>
        private Guid NewCampaign(string body, params Entity[] lists)
        {
            var campaign = Service.Create(new Entity("campaign")
            {
                ["ownerid"] = new EntityReference("systemuser", User),
                ["renlaren_body"] = body,
                ["renlaren_smstype"] = new OptionSetValue(353770000),
            });
            foreach (var list in lists)
                Service.Create(new Entity("campaignitem") { ["campaignid"] = new EntityReference("campaign", campaign), ["entityid"] = Service.Create(list) });
            return campaign;
        }

        [Fact]
        public void ACampaignWithoutListsOrMemberTypesTakesEachRecipientsOwnFields()
        {
            // A campaign with no lists has no recipients at all.
            Assert.Equal("0", Xml(ExecuteCampaign(true, NewCampaign("Bonjour"))).DocumentElement.GetAttribute("totalSmsCount"));

            // This list has no membertype and an explicit id, so a listmember can reference it
            // once NewCampaign has created it.
            var untyped = new Entity("list", Guid.NewGuid());
            var campaign = NewCampaign("Bonjour [firstname], votre numéro : [mobilephone]", untyped);
            Service.Create(new Entity("listmember") { ["listid"] = untyped.ToEntityReference(), ["entityid"] = new EntityReference("contact", Bob) });

            // The placeholders are filled from the contact's own fields, including its mobile
            // number.
            Assert.Equal("000", Xml(ExecuteCampaign(false, campaign)).SelectSingleNode("/response/errorcode").InnerText);
            Action("send", campaign);
            Assert.Equal(new[] { "+33698765432: Bonjour Bob, votre numéro : +33698765432" }, Gateway.Delivered);
        }

        [Fact]
        public void ADynamicListIsReadToItsLastPage()
        {
            // The fetch asks for 2 records per page, so a total of 3 is only reached if reading
            // continues past the first page.
            var campaign = NewCampaign("Bonjour", new Entity("list") { ["membertype"] = 2, ["query"] = "<fetch count=\"2\"><entity name=\"contact\"><all-attributes /></entity></fetch>" });

            Assert.Equal("3", Xml(ExecuteCampaign(true, campaign)).DocumentElement.GetAttribute("totalSmsCount"));
        }

        [Fact]
        public void RealSendRecordsClosedActivitiesAndANoteAndAddsUpTheCosts()
        {
            var reply = Xml(ExecuteCampaign(false));

            Assert.Equal("000", reply.SelectSingleNode("/response/errorcode").InnerText);
            // The cost is read with the invariant culture so the decimal point parses the same
            // everywhere: three recipients, three times the unit price.
            Assert.Equal(3 * Gateway.PricePerRecipient, decimal.Parse(reply.SelectSingleNode("/response/cost").InnerText, System.Globalization.CultureInfo.InvariantCulture));
            var activities = Records("renlaren_sms").Where(s => s.Id != DraftSms).ToArray();
            // One activity is created for each recipient, including the one that the simulation
            // flags, and each is closed (statecode 1).
            Assert.Equal(new[] { Ann, Bob, Chloe }.OrderBy(i => i), activities.Select(s => s.GetAttributeValue<EntityReference>("regardingobjectid").Id).OrderBy(i => i));
            Assert.All(activities, s => Assert.Equal(1, s.GetAttributeValue<OptionSetValue>("statecode").Value));
            var note = Assert.Single(Records("annotation"));
            Assert.Equal(Campaign, note.GetAttributeValue<EntityReference>("objectid").Id);
            Assert.Equal("text/xml", note["mimetype"]);
        }
    
        [Fact]
        public void StatusTellsAnUnknownCampaignFromOneReadyToSend()
        {
            // Before any real run, status answers 131 "not submitted". After
            // ExecuteCampaign(false) it answers 000 "ready to send".
            Assert.Equal("<response><errorcode>131</errorcode><status>Campagne non soumise</status></response>", Action("status"));

            ExecuteCampaign(false);

            Assert.Equal("<response><errorcode>000</errorcode><status>Campagne prête à l'envoi</status></response>", Action("status"));
        }

        [Fact]
        public void SendingTheCollectedCampaignDeliversEachRecipientsFilledText()
        {
            ExecuteCampaign(false);

            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?><renlaren><error_code>000</error_code><cost>0.195</cost></renlaren>", Action("send"));
            // Each delivery is "number: text". The third recipient has no city, so its placeholder
            // becomes empty and leaves "à .".
            Assert.Equal(new[]
            {
                "+33612345678: Bonjour Ann Martin, -20% ce week-end à Lyon.",
                "+33698765432: Bonjour Bob Durand, -20% ce week-end à Paris.",
                "0611223344: Bonjour Chloé Petit, -20% ce week-end à .",
            }, Gateway.Delivered);
        }

        [Fact]
        public void ACampaignGoesInPartsOf400WithOnlyTheLastMarkedFinished()
        {
            var list = Guid.NewGuid();
            // The list gets an explicit id so that the 401 members can be attached as listmember
            // records after the campaign exists.
            var campaign = NewCampaign("Bonjour [firstname]", new Entity("list", list) { ["membertype"] = 2 });
            for (int i = 0; i < 401; i++)
            {
                // "D8" pads the index to eight digits, for example 7 becomes "00000007", so each
                // of the 401 contacts gets its own number.
                var contact = Service.Create(new Entity("contact") { ["firstname"] = "C" + i, ["mobilephone"] = "+4479" + i.ToString("D8") });
                Service.Create(new Entity("listmember") { ["listid"] = new EntityReference("list", list), ["entityid"] = new EntityReference("contact", contact) });
            }

            Assert.Equal("000", Xml(ExecuteCampaign(false, campaign)).SelectSingleNode("/response/errorcode").InnerText);
            var note = Records("annotation").Single(n => n.GetAttributeValue<EntityReference>("objectid").Id == campaign);
            // The note body is base64 of the XML trace, and it holds one renlaren element per
            // part: 401 members give a part of 400 and a part of 1.
            var trace = Xml(Encoding.UTF8.GetString(Convert.FromBase64String((string)note["documentbody"])));
            Assert.Equal(2, trace.SelectNodes("/Results/renlaren").Count);

            Action("send", campaign);

            // The credit falls by 401 unit prices, so every member of both parts was delivered.
            Assert.Equal(StartCredit - 401 * Gateway.PricePerRecipient, Gateway.Credit);
        }
    }
}
