/*
 * Runs the SMS workflow activity through Host.Workflow with named inputs and finds the sms records
 * it created by comparing ids before and after. The tests check which target and text are chosen,
 * that the sms is sent and closed, and that nothing happens without a configuration.
 */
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
            // ToList snapshots the ids before the workflow runs; a lazy query would be evaluated
            // only after the new records already exist.
            var before = Records("renlaren_sms").Select(s => s.Id).ToList();
            Host.Workflow(inputs);
            return Records("renlaren_sms").Where(s => !before.Contains(s.Id)).ToArray();
        }

        [Fact]
        public void SendsAFreeTextToAContactAndClosesTheSms()
        {
            // Exactly one sms must be created. Its number comes from the contact's mobile, and the
            // gateway is charged once.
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
    
        [Fact]
        public void TakesTheAccountBeforeTheContactBeforeTheLeadAndTheTemplateBeforeTheText()
        {
            // When every input is given, the account is chosen and the template wins over the free
            // text. The template is filled against the account, which lacks the contact's fields,
            // so "Bonjour  , bienvenue chez  !".
            var toAccount = Assert.Single(NewSms(new Dictionary<string, object>
            {
                ["TargetAccount"] = new EntityReference("account", Acme),
                ["TargetContact"] = new EntityReference("contact", Bob),
                ["TargetLead"] = new EntityReference("lead", Luc),
                ["SMSModel"] = new EntityReference("renlaren_modelesms", Template),
                ["SMSText"] = "Bonjour",
            }));
            Assert.Equal(Acme, toAccount.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            Assert.Equal("+33612345678", toAccount["renlaren_destinataire"]);
            Assert.Equal("Bonjour  , bienvenue chez  !", toAccount["renlaren_body"]);

            // Without an account, the contact wins over the lead and the template is filled from
            // the contact.
            var toContact = Assert.Single(NewSms(new Dictionary<string, object>
            {
                ["TargetContact"] = new EntityReference("contact", Ann),
                ["TargetLead"] = new EntityReference("lead", Luc),
                ["SMSModel"] = new EntityReference("renlaren_modelesms", Template),
            }));
            Assert.Equal(Ann, toContact.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            Assert.Equal("Bonjour Ann Martin, bienvenue chez Acme !", toContact["renlaren_body"]);
        }

        [Fact]
        public void WithoutAConfigurationNothingIsRecordedOrSent()
        {
            // With the configuration deleted, no sms is recorded and the credit stays at its
            // starting value.
            Service.Delete("renlaren_configuration", Configuration);

            Assert.Empty(NewSms(new Dictionary<string, object> { ["TargetContact"] = new EntityReference("contact", Bob), ["SMSText"] = "Bonjour" }));
            Assert.Equal(StartCredit, Gateway.Credit);
        }
    }
}
