/*
 * Creates an SMS record for one recipient and sends it from a workflow step. Execute picks the
 * recipient from the account, contact or lead inputs and reads the first configuration record. It
 * builds the body from a template or the plain text input and saves the record before passing its
 * id to Utils.SendSMS. The send result is returned through Response and then decides whether the
 * saved record gets a status value and a state change, or just stores the result text.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Xrm.Sdk.Client;
using ProxyRenlaren;
using Renlaren;
using System.Linq;

namespace EvlaTec
{
    public class SendSMS : CodeActivity
    {
        [Input("Contact destinataire"), ReferenceTarget("contact")]
        public InArgument<EntityReference> TargetContact { get; set; }

        [Input("Prospect destinataire"), ReferenceTarget("lead")]
        public InArgument<EntityReference> TargetLead { get; set; }

        [Input("Compte destinataire"), ReferenceTarget("account")]
        public InArgument<EntityReference> TargetAccount { get; set; }

        [Input("Modèle de SMS à utiliser"), ReferenceTarget("renlaren_modelesms")]
        public InArgument<EntityReference> SMSModel { get; set; }

        [Input("Texte à utiliser"), Default("-")]
        public InArgument<string> SMSText { get; set; }

        [Output("response")]
        public OutArgument<string> Response { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            IWorkflowContext workflowContext = context.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = context.GetExtension<IOrganizationServiceFactory>();
            // The service runs as the user who started the workflow, so every query and save in
            // this step uses that user's permissions.
            IOrganizationService service = factory.CreateOrganizationService(workflowContext.UserId);
            ContextRenlaren _serviceContext = new ContextRenlaren(service);

            EntityReference targetLead = this.TargetLead.Get(context);
            EntityReference targetContact = this.TargetContact.Get(context);
            EntityReference targetAccount = this.TargetAccount.Get(context);
            EntityReference modelSms = this.SMSModel.Get(context);
            string textSms = this.SMSText.Get(context);

            Entity recipient = null;
            // Only one input is used: an account wins over a contact, and a contact over a lead.
            // If all three are null, or the id matches no record, nothing is created and Response
            // is never set.
            if (targetAccount != null)
                recipient = _serviceContext.CreateQuery<Account>().Where(a => a.Id == targetAccount.Id).FirstOrDefault();
            else if (targetContact != null)
                recipient = _serviceContext.CreateQuery<Contact>().Where(c => c.Id == targetContact.Id).FirstOrDefault();
            else if (targetLead != null)
                recipient = _serviceContext.CreateQuery<Lead>().Where(l => l.Id == targetLead.Id).FirstOrDefault();

            if (recipient != null)
            {
                // The first configuration record supplies the sender and the SMS type. With no
                // configuration record, the step ends before any SMS is created.
                renlaren_configuration config = _serviceContext.CreateQuery<renlaren_configuration>().Select(cp => cp).FirstOrDefault();
                if (config == null)
                    return;

                // Create sms
                renlaren_sms sms = new renlaren_sms();
                // The id is set before saving so the same id can be handed to the send call and
                // used to read the record back afterwards.
                sms.Id = Guid.NewGuid();
                sms.RegardingObjectId = new EntityReference
                {
                    Id = recipient.Id,
                    LogicalName = recipient.LogicalName
                };

                string cleanSMSBody = string.Empty;

                // A template takes priority over the text input. With no template and a null or
                // empty text, the body stays the empty string.
                if (modelSms != null)
                    cleanSMSBody = Utils.ApplyModelToString(modelSms.Id, recipient.LogicalName, recipient.Id, _serviceContext, service);
                else if (!string.IsNullOrEmpty(textSms))
                    cleanSMSBody = textSms;

                string cleanSMSNumber = Utils.GetNumber(recipient.Id, recipient.LogicalName, _serviceContext);
                string sender = config.renlaren_sender_campaign;
                OptionSetValue smsType = config.renlaren_smstype_campaign != null ? new OptionSetValue(config.renlaren_smstype_campaign.Value) : null;

                sms.renlaren_body = cleanSMSBody;
                sms.renlaren_destinataire = cleanSMSNumber;
                sms.renlaren_modele = modelSms;
                sms.renlaren_sender = sender;
                sms.renlaren_smstype = smsType;
                _serviceContext.AddObject(sms);
                // Saving must come before sending, because Utils.SendSMS receives only the record
                // id and the context, not the unsaved object.
                _serviceContext.SaveChanges();

                // Send sms
                SystemUser user = _serviceContext.CreateQuery<SystemUser>().Where(u => u.Id == workflowContext.UserId).FirstOrDefault();
                string result = Utils.SendSMS(sms.Id, user, _serviceContext, config, 1036);
                this.Response.Set(context, result);

                // Update sms registration on CRM
                renlaren_sms campaignSendResult = _serviceContext.CreateQuery<renlaren_sms>().Where(s => s.Id == sms.Id).FirstOrDefault();

                // Only the exact result "000" takes this branch, which sets renlaren_status,
                // saves, and then changes the record's state and status. Any other result is
                // written to renlaren_sendstatus as received.
                if (result == "000")
                {
                    OptionSetValue newStatus = new OptionSetValue(353770001);
                    campaignSendResult.renlaren_status = newStatus;
                    _serviceContext.UpdateObject(campaignSendResult);
                    _serviceContext.SaveChanges();

                    var request = new Microsoft.Crm.Sdk.Messages.SetStateRequest()
                    {
                        EntityMoniker = new EntityReference
                        {
                            Id = sms.Id,
                            LogicalName = sms.LogicalName,
                        },
                        State = new OptionSetValue(1),
                        Status = new OptionSetValue(2)
                    };
                    // This request is executed on the service directly rather than through the
                    // context, so it does not wait for a SaveChanges call.
                    service.Execute(request);
                }
                else
                {
                    campaignSendResult.renlaren_sendstatus = result;
                    _serviceContext.UpdateObject(campaignSendResult);
                    _serviceContext.SaveChanges();
                }
            }
        }
    }
}
