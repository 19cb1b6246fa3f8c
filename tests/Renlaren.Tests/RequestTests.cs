/*
 * Exercises each method of the request API in isolation through the post plug-in. Replies are
 * compared as exact strings, so element order, CDATA and spacing all matter. Most requests use
 * lcid 1036 (French), while 1033 gives English.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Renlaren.Tests
{
    public class RequestTests : Sample
    {
        private const string GetCredit = "<method>GetCredit</method><lcid>1036</lcid>";

        /// <summary>
        /// This calls Host.Request directly because the reply holds one entity per field, whereas
        /// Sample.Request demands a single entity.
        /// </summary>
        private string[] EntityFields(int lcid)
        {
            return Host.Request("<params><method>GetEntityFields</method><entityName>contact</entityName><lcid>" + lcid + "</lcid></params>")
                .Entities.Select(e => e.GetAttributeValue<string>("renlaren_outputdata")).ToArray();
        }

        /// <summary>
        /// Each "logicalName:displayName" pair becomes one expected result element. The pair is
        /// split on ':', so neither part may contain a colon.
        /// </summary>
        private static string[] Fields(params string[] pairs)
        {
            return pairs.Select(p => p.Split(':')).Select(p => "<result><logicalName>" + p[0] + "</logicalName><displayName>" + p[1] + "</displayName></result>").ToArray();
        }

        [Fact]
        public void GetCreditGivesTheIntegerPartOfTheGatewaysCredit()
        {
            // The gateway starts with 152.75 and the reply is 152, so the fraction is dropped, not
            // rounded.
            Assert.Equal("<result><status>success</status><credit>152</credit></result>", Request(GetCredit));
        }

        [Theory]
        [InlineData(1036, "La clé API n'est pas renseignée")]
        [InlineData(1033, "API key not specified")]
        public void AFailureIsRepliedAsAnErrorInTheUsersLanguage(int lcid, string message)
        {
            // With the configuration's key cleared and none on the user, GetCredit fails, and the
            // message comes back in the request's language.
            Service.Update(new Entity("renlaren_configuration", Configuration) { ["renlaren_apikey"] = null });

            Assert.Equal("<result><status>error</status><data>" + message + "</data></result>", Request("<method>GetCredit</method><lcid>" + lcid + "</lcid>"));
        }

        [Fact]
        public void TheUsersKeyAndLoginTakePrecedenceOverTheConfigurations()
        {
            // Only the user's key and login match the gateway's credentials, so a successful reply
            // shows the user's values were used.
            Service.Update(new Entity("renlaren_configuration", Configuration) { ["renlaren_apikey"] = "old-key", ["renlaren_id"] = "old@example.com" });
            Service.Update(new Entity("systemuser", User) { ["renlaren_apikey"] = "demo-key", ["renlaren_id"] = "demo@example.com" });

            Assert.Equal("<result><status>success</status><credit>152</credit></result>", Request(GetCredit));
        }

        [Fact]
        public void GetEntityFieldsListsTheLabelledFieldsInTheUsersLanguageByDisplayName()
        {
            // Only fields that have a label are listed, sorted by display name rather than by
            // logical name.
            Assert.Equal(Fields("address1_city:City", "parentcustomerid:Company Name", "firstname:First Name", "fullname:Full Name", "lastname:Last Name", "mobilephone:Mobile Phone"), EntityFields(1033));
        }

        [Fact]
        public void GetEntityFieldsFallsBackToTheFirstLabelForAnotherLanguage()
        {
            // LCID 3082 has no matching labels here, so each field uses its first label and the
            // order follows those labels.
            Assert.Equal(Fields("lastname:Nom", "fullname:Nom complet", "parentcustomerid:Nom du compte", "firstname:Prénom", "mobilephone:Téléphone mobile", "address1_city:Ville"), EntityFields(3082));
        }

        [Theory]
        [InlineData("c0000000-0000-0000-0000-000000000001", "Bonjour Ann Martin, bienvenue chez Acme !")]
        [InlineData("c0000000-0000-0000-0000-000000000003", "Bonjour Chloé Petit, bienvenue chez  !")]
        public void ApplyModelToStringFillsTheTemplateAndEmptiesFieldsTheRecordLacks(string contactId, string text)
        {
            // The third contact has no parent account, so the company placeholder becomes empty
            // and leaves "chez  !".
            Assert.Equal("<result><text><![CDATA[" + text + "]]></text></result>",
                Request("<method>ApplyModelToString</method><modelId>" + Template + "</modelId><entityType>contact</entityType><entityId>" + contactId + "</entityId>"));
        }

        [Fact]
        public void GetNumberOfAnAccountIsItsPrimaryContactsMobile()
        {
            // The account's number is its primary contact's mobile, the same one the first sample
            // contact carries.
            Assert.Equal("<result><status>success</status><number><![CDATA[+33612345678]]></number></result>",
                Request("<method>GetNumber</method><entityType>account</entityType><entityId>" + Acme + "</entityId>"));
        }

        [Fact]
        public void SendSmsSendsTheRecordAndClosesIt()
        {
            // After sending, the sms gets status 353770001 and state 1 with status 2, and the
            // gateway is charged one unit price.
            Assert.Equal("<result><status>success</status><response>000</response></result>", Request("<method>SendSMS</method><smsId>" + DraftSms + "</smsId><lcid>1036</lcid>"));

            var sms = Record("renlaren_sms", DraftSms);
            Assert.Equal(353770001, sms.GetAttributeValue<OptionSetValue>("renlaren_status").Value);
            Assert.Equal((1, 2), (sms.GetAttributeValue<OptionSetValue>("statecode").Value, sms.GetAttributeValue<OptionSetValue>("statuscode").Value));
            Assert.Equal(StartCredit - Gateway.PricePerRecipient, Gateway.Credit);
        }

        /// <summary>
        /// The rows check these rules in order. A national number is refused. 460 characters exceed
        /// the limit of 459. A "0033" number at exactly 459 characters passes. Type 353770001 needs
        /// the "STOP au XXXXX" mention and passes with it. That same type sent to the +44 number
        /// passes without the mention.
        /// </summary>
        [Theory]
        [InlineData("0612345678", "Bonjour", 0, 353770000, 1036, "Le numéro doit être au format international")]
        [InlineData("+33612345678", "Bonjour", 460, 353770000, 1033, "Message cannot exceed 459 characters.")]
        [InlineData("0033612345678", "Bonjour", 459, 353770000, 1036, "000")]
        [InlineData("+33612345678", "Promo", 0, 353770001, 1036, "La mention 'STOP au XXXXX' doit être présente.")]
        [InlineData("+33612345678", "Promo, STOP au XXXXX", 0, 353770001, 1036, "000")]
        [InlineData("+447700900123", "Promo", 0, 353770001, 1036, "000")]
        public void SendSmsChecksTheNumberAndTheMessageBeforeSending(string number, string body, int length, int smsType, int lcid, string response)
        {
            // PadRight only pads up to the given length, so 0 leaves the body as written and 459
            // or 460 sets its exact size.
            var id = Service.Create(new Entity("renlaren_sms")
            {
                ["renlaren_destinataire"] = number,
                ["renlaren_body"] = body.PadRight(length, '.'),
                ["renlaren_smstype"] = new OptionSetValue(smsType),
            });

            // The reply status is "success" even when validation fails; the outcome is in the
            // response element.
            Assert.Equal("<result><status>success</status><response>" + response + "</response></result>", Request("<method>SendSMS</method><smsId>" + id + "</smsId><lcid>" + lcid + "</lcid>"));
            // A failure message is stored in renlaren_sendstatus, and a successful send leaves it
            // an empty string.
            Assert.Equal(response == "000" ? "" : response, Record("renlaren_sms", id)["renlaren_sendstatus"]);
            // Only a successful send charges the gateway.
            Assert.Equal(response == "000", Gateway.Credit < StartCredit);
        }

        [Fact]
        public void GetTargetTypeTellsNoListsOneMemberTypeAndMixedTypesApart()
        {
            // The cases are the sample campaign (353770001), that campaign with an added list of
            // member type 1 (353770004), a campaign with no lists (353770003), and one whose list
            // has no member type (353770005).
            string TargetType(System.Guid campaign) => Request("<method>GetTargetType</method><campaignId>" + campaign + "</campaignId>");
            Assert.Equal("<result><status>success</status><response>353770001</response></result>", TargetType(Campaign));

            var accounts = Service.Create(new Entity("list") { ["membertype"] = 1 });
            Service.Create(new Entity("campaignitem") { ["campaignid"] = new EntityReference("campaign", Campaign), ["entityid"] = accounts });
            Assert.Equal("<result><status>success</status><response>353770004</response></result>", TargetType(Campaign));

            var empty = Service.Create(new Entity("campaign"));
            Assert.Equal("<result><status>success</status><response>353770003</response></result>", TargetType(empty));

            Service.Create(new Entity("campaignitem") { ["campaignid"] = new EntityReference("campaign", empty), ["entityid"] = Service.Create(new Entity("list")) });
            Assert.Equal("<result><status>success</status><response>353770005</response></result>", TargetType(empty));
        }
    }
}
