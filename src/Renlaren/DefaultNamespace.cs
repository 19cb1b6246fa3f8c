/*
 * Answers requests that a client sends as a RetrieveMultiple on renlaren_request. The request XML
 * is taken from the "InputXml" shared variable, and the text of its params/method element picks
 * one branch. Each branch works through a ProxyRenlaren context built over an organization service
 * that runs as the calling user. It reads the configuration, the current user, SMS records or
 * campaigns, and often calls into Utils. The result goes back as renlaren_request rows in the
 * BusinessEntityCollection output parameter. An exception inside a branch becomes an "error" row
 * through ReturnException and is not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Renlaren;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;

namespace Renlaren
{
    /// <summary>
    /// Plugin traitant les requêtes adressées au service SMS et renvoyant le résultat au format XML.
    /// </summary>
    public class renlaren_request_postretrievemultiple : IPlugin
    {
        /// <summary>
        /// Point d'entrée du plugin.
        /// </summary>
        /// <param name="serviceProvider"></param>
        public void Execute(IServiceProvider serviceProvider)
        {
            
            // The execution context supplies the caller's id, the shared variables that carry the
            // request XML and the output parameters that receive the reply.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            ParameterCollection output = context.OutputParameters;

            try
            {

                // Obtain the IOrganizationService
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service is created for context.UserId, so every query, update and SetState
                // request below runs with the calling user's privileges.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                ProxyRenlaren.ContextRenlaren renlarenContext = new ProxyRenlaren.ContextRenlaren(service);
                // The first renlaren_configuration record is taken with no filter or ordering. It
                // is null when no such record exists.
                ProxyRenlaren.renlaren_configuration renlaren_Configuration = renlarenContext.CreateQuery<ProxyRenlaren.renlaren_configuration>().Select(c => c).FirstOrDefault();
                // This is the caller's own SystemUser row. In GetCredit its API key and login take
                // precedence over the configuration record's.
                ProxyRenlaren.SystemUser currentUser = renlarenContext.CreateQuery<ProxyRenlaren.SystemUser>().Where(u => u.Id == context.UserId).FirstOrDefault();

                // The request XML must already be stored in the shared variables under "InputXml"
                // as an XmlDocument before this plugin runs.
                XmlDocument doc = context.SharedVariables["InputXml"] as XmlDocument;
                // The path is relative to the document node, so the request's root element must be
                // named "params" for any method to be found.
                XmlNode node = doc.SelectSingleNode("params/method");

                // This is filled only by the GetCredit branch. The other branches build their
                // output string inline.
                string output_xml = string.Empty;
                if (node != null)
                {
                    // The match is exact and case-sensitive, and there is no default case. An
                    // unknown or missing method name leaves the output parameters as the platform
                    // produced them.
                    switch (node.InnerText)
                    {
                        case "GetCredit":
                            
                            // Each branch has its own try, so a missing params element or any
                            // other failure becomes an error row for this request rather than a
                            // plugin failure.
                            try
                            {
                                // The lcid is read before the credential checks so that their
                                // messages can be localized. A request without params/lcid fails
                                // here and returns a generic error.
                                XmlNode lcidNode = doc.SelectSingleNode("params/lcid");
                                string lcidStr = lcidNode.InnerText;
                                // ConfigData supplies the domain, path, port and proxy that are
                                // passed to the balance call below.
                                Renlaren.ConfigData _configData = new Renlaren.ConfigData(renlarenContext);
                                SMS SmsService = new SMS();
                                // The user's key is used first, then the configuration's. For
                                // example, an empty user key and a configuration key of "k" send
                                // "k".
                                if (!string.IsNullOrEmpty(currentUser.renlaren_apikey)) SmsService.set_api_key(currentUser.renlaren_apikey);
                                else if (!string.IsNullOrEmpty(renlaren_Configuration.renlaren_apikey)) SmsService.set_api_key(renlaren_Configuration.renlaren_apikey);
                                else
                                {
                                    // The lcid is compared as a string, so only the exact text
                                    // "1036" selects the French messages. Every other value gets
                                    // English.
                                    if (lcidStr == "1036") throw new Exception("La clé API n'est pas renseignée");
                                    else throw new Exception("API key not specified");
                                }

                                // The login follows the same precedence as the key: first the
                                // user's renlaren_id, then the configuration's.
                                if (!string.IsNullOrEmpty(currentUser.renlaren_id)) SmsService.set_user_login(currentUser.renlaren_id);
                                else if (!string.IsNullOrEmpty(renlaren_Configuration.renlaren_id)) SmsService.set_user_login(renlaren_Configuration.renlaren_id);
                                else
                                {
                                    if (lcidStr == "1036") throw new Exception("L'email de l'utilisateur n'est pas renseigné");
                                    else throw new Exception("User email address not specified");
                                }

                                // getBalance returns the gateway's reply as text. LoadXml throws
                                // if the text is not well-formed XML, and that failure is returned
                                // as an error row.
                                string xml = SmsService.getBalance(_configData.DOMAIN, _configData.PATH_BALANCE, _configData.PORT, _configData.PROXY);
                                XmlDocument response = new XmlDocument();
                                response.LoadXml(xml);
                                string credit = string.Empty;
                                // Without a /renlaren/credit node (a bad login, say) the
                                // gateway's error code is replied as an error.
                                if (response.SelectSingleNode("/renlaren/credit") != null) // Sinon, mauvais login!
                                    credit = response.SelectSingleNode("/renlaren/credit").InnerText;
                                else
                                    throw new Exception(Utils.GetErrorDescription(response.SelectSingleNode("/renlaren/error_code").InnerText, int.Parse(lcidStr)));

                                // The credit is truncated, not rounded, at the first dot or comma.
                                // For example, "12.75" becomes "12" and "12,75" becomes "12".
                                if (credit.Contains(".")) credit = credit.Split('.')[0];
                                if (credit.Contains(",")) credit = credit.Split(',')[0];

                                // The status is fixed to "success" here. Failures never reach this
                                // line because they throw above.
                                output_xml = string.Format("<result><status>{0}</status><credit>{1}</credit></result>", "success", credit);
                                EntityCollection nodes = new EntityCollection();
                                // The row exists only in memory and is not saved here. The new
                                // Guid gives each returned row a distinct id.
                                ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();
                                entity.renlaren_outputdata = output_xml;
                                entity.renlaren_requestId = Guid.NewGuid();
                                nodes.Entities.Add(entity);
                                // This assignment replaces whatever collection the retrieve
                                // produced, so the caller receives this computed row instead of
                                // stored records.
                                context.OutputParameters["BusinessEntityCollection"] = nodes;
                                break;

                            }
                            catch (Exception exp)
                            {
                                ReturnException(exp, context);
                            }
                            break;
                        case "GetEntityFields":
                            try
                            {
                                // If params/entityName is missing, no output is set and the
                                // retrieve returns its own result unchanged.
                                XmlNode dataEntityNode = doc.SelectSingleNode("params/entityName");
                                XmlNode lcidNode = doc.SelectSingleNode("params/lcid");
                                if (dataEntityNode != null)
                                {
                                    string dataEntity = dataEntityNode.InnerText;
                                    // The lcid is required once an entity name is given. A missing
                                    // or non-numeric value throws, and the request gets an error
                                    // row.
                                    int lang = int.Parse(lcidNode.InnerText);
                                    // With the Attributes filter, the response carries the
                                    // entity's attribute metadata. An unknown logical name makes
                                    // Execute throw, which is reported as an error row.
                                    RetrieveEntityRequest req = new RetrieveEntityRequest();
                                    req.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes;
                                    req.LogicalName = dataEntity;

                                    RetrieveEntityResponse res = (RetrieveEntityResponse)service.Execute(req);
                                    EntityCollection nodes = new EntityCollection();


                                    IList<AttMetaData> attributesData = new List<AttMetaData>();

                                    foreach (Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attrib in res.EntityMetadata.Attributes)
                                    {
                                        // This per-attribute try drops any attribute whose
                                        // metadata throws, for instance one with a null
                                        // DisplayName. It does so silently, and the remaining
                                        // attributes are still listed.
                                        try
                                        {

                                            

                                            // An attribute with no label in any language has
                                            // nothing to show, so it is skipped.
                                            if (attrib.DisplayName.LocalizedLabels == null || attrib.DisplayName.LocalizedLabels.Count() == 0)  continue;

                                            // Types left out here cannot be used as template
                                            // fields. An attribute with no AttributeType is
                                            // skipped too.
                                            if (!attrib.AttributeType.HasValue
                                                || attrib.AttributeType.Value == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.CalendarRules
                                                || attrib.AttributeType.Value == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.EntityName
                                                || attrib.AttributeType.Value == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.ManagedProperty
                                                || attrib.AttributeType.Value == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Virtual)
                                                continue;
                                            string logicalName = attrib.LogicalName;

                                            // The label in the requested language wins, and if
                                            // several match, the last one does. For example, with
                                            // lang 1033 and only a 1036 label, the fallback below
                                            // uses the 1036 label. An empty matching label also
                                            // falls back.
                                            string displayName = string.Empty;
                                            foreach (LocalizedLabel label in attrib.DisplayName.LocalizedLabels)
                                                if (label.LanguageCode == lang)
                                                    displayName = label.Label;

                                            if (displayName == string.Empty) displayName = attrib.DisplayName.LocalizedLabels[0].Label;

                                            attributesData.Add(new AttMetaData() { DisplayName = displayName, LogicalName = logicalName });
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }


                                    // The sort uses the default, culture-sensitive string
                                    // comparison, so the client receives the fields in
                                    // alphabetical order of display name.
                                    attributesData = attributesData.OrderBy(r => r.DisplayName).ToList();

                                    foreach (AttMetaData metaData in attributesData)
                                    {
                                        // One row is built per usable attribute, each with its own
                                        // result XML.
                                        ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();
                                        // The display name is escaped, so a "<" or "&" in it
                                        // keeps the result XML valid for the client.
                                        entity.renlaren_outputdata = string.Format("<result><logicalName>{0}</logicalName><displayName>{1}</displayName></result>", metaData.LogicalName, System.Security.SecurityElement.Escape(metaData.DisplayName));
                                        entity.renlaren_requestId = Guid.NewGuid();
                                        nodes.Entities.Add(entity);

                                    }
                                    // When no attribute passes the filters, an empty collection is
                                    // still returned, so the client sees no fields rather than the
                                    // stored rows.
                                    context.OutputParameters["BusinessEntityCollection"] = nodes;

                                }
                                break;
                            }
                            catch (Exception exp)
                            {
                                ReturnException(exp, context);
                            }
                            break;
                        case "ApplyModelToString":
                            try
                            {
                                
                                // All three params are required. new Guid throws a FormatException
                                // on a malformed id, and the request gets an error row.
                                string modelId = doc.SelectSingleNode("params/modelId").InnerText;
                                string entityType = doc.SelectSingleNode("params/entityType").InnerText;
                                string entityId = doc.SelectSingleNode("params/entityId").InnerText;



                                // Utils fills the model (template) identified by modelId with data
                                // from the given record and returns the resulting text.
                                string text = Renlaren.Utils.ApplyModelToString(new Guid(modelId), entityType, new Guid(entityId), renlarenContext, service);
                                // The CDATA wrapper keeps characters such as "<" or "&" in the
                                // text literal inside the result XML.
                                text = string.Format("<![CDATA[{0}]]>", text);
                                EntityCollection nodes = new EntityCollection();
                                ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();
                                entity.renlaren_outputdata = string.Format("<result><text>{0}</text></result>", text);
                                entity.renlaren_requestId = Guid.NewGuid();
                                nodes.Entities.Add(entity);
                                context.OutputParameters["BusinessEntityCollection"] = nodes;
                                break;
                            }
                            catch (Exception exp)
                            {
                                ReturnException(exp, context);
                            }
                            break;
                        case "GetNumber":
                            try
                            {
                                string entityType = doc.SelectSingleNode("params/entityType").InnerText;
                                string entityId = doc.SelectSingleNode("params/entityId").InnerText;
                                // The number is looked up by Utils for the given record, then
                                // wrapped in CDATA like the model text.
                                string text = Utils.GetNumber(new Guid(entityId), entityType, renlarenContext);
                                text = string.Format("<![CDATA[{0}]]>", text);


                                EntityCollection nodes = new EntityCollection();
                                ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();

                                entity.renlaren_outputdata = string.Format("<result><status>{0}</status><number>{1}</number></result>", "success", text);

                                entity.renlaren_requestId = Guid.NewGuid();
                                nodes.Entities.Add(entity);
                                context.OutputParameters["BusinessEntityCollection"] = nodes;
                                break;
                            }
                            catch (Exception exp)
                            {
                                ReturnException(exp, context);
                            }
                            break;
                        case "SendSMS":
                            try
                            {
                                // Both smsId and lcid are required. A missing element or an
                                // invalid Guid or number ends in an error row before any send.
                                string smsId = doc.SelectSingleNode("params/smsId").InnerText;
                                int lcid = int.Parse(doc.SelectSingleNode("params/lcid").InnerText);
                                // The returned text is the send result code that decides, below,
                                // how the SMS record is updated.
                                string text = Utils.SendSMS(new Guid(smsId), currentUser, renlarenContext, null, lcid);

                                // The SMS record is read back through the same context so that its
                                // status can be written with UpdateObject and SaveChanges.
                                ProxyRenlaren.renlaren_sms sms = renlarenContext.CreateQuery<ProxyRenlaren.renlaren_sms>().Where(s => s.Id == new Guid(smsId)).FirstOrDefault();

                                // "000" is the only code treated as sent. Any other value is
                                // stored in renlaren_sendstatus and the record keeps its current
                                // state and status.
                                if (text != "000") 
                                {
                                    sms.renlaren_sendstatus = text;
                                    // UpdateObject needs the entity to be tracked by the context,
                                    // and the IsAttached check keeps it from being attached twice.
                                    if (!renlarenContext.IsAttached(sms))
                                        renlarenContext.Attach(sms);
                                    
                                    renlarenContext.UpdateObject(sms);
                                    renlarenContext.SaveChanges();
                                }
                                else
                                {
                                    // On success the previous send status is cleared and
                                    // renlaren_status is set before the record is closed, because
                                    // SetState runs after SaveChanges as a separate request. If
                                    // SetState fails, the status change is already saved.
                                    sms.renlaren_sendstatus = string.Empty;
                                    // A fixed option value is written to renlaren_status before
                                    // the state change.
                                    sms.renlaren_status = new OptionSetValue(353770001);
                                    if (!renlarenContext.IsAttached(sms))
                                        renlarenContext.Attach(sms);

                                    renlarenContext.UpdateObject(sms);
                                    renlarenContext.SaveChanges();

                                    SetStateRequest stateRequest = new SetStateRequest()
                                    {
                                        EntityMoniker = new EntityReference()
                                        {
                                            Id = sms.Id,
                                            LogicalName = sms.LogicalName,
                                        },
                                        State = new OptionSetValue(1),
                                        Status = new OptionSetValue(2)
                                    };
                                    // This request goes straight through the organization service
                                    // rather than through the context, so it is not part of
                                    // SaveChanges.
                                    service.Execute(stateRequest);
                                }
                                EntityCollection nodes = new EntityCollection();
                                ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();

                                // The reply says "success" whatever the send code is. The client
                                // reads the code itself from the response element.
                                entity.renlaren_outputdata = string.Format("<result><status>{0}</status><response>{1}</response></result>", "success", text);

                                entity.renlaren_requestId = Guid.NewGuid();
                                nodes.Entities.Add(entity);
                                context.OutputParameters["BusinessEntityCollection"] = nodes;
                                break;
                            }
                            catch (Exception exp)
                            {
                                // Record changes that were saved before the exception stay in
                                // place, while the client receives an error row.
                                ReturnException(exp, context);
                            }
                            break;
                        case "GetTargetType":
                            try
                            {
                                string campaignId = doc.SelectSingleNode("params/campaignId").InnerText;
                                // The campaign's target type text from Utils is returned inside
                                // the response element without further parsing.
                                string text = Utils.GetTargetType(new Guid(campaignId), renlarenContext);

                                EntityCollection nodes = new EntityCollection();
                                ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();

                                entity.renlaren_outputdata = string.Format("<result><status>{0}</status><response>{1}</response></result>", "success", text);

                                entity.renlaren_requestId = Guid.NewGuid();
                                nodes.Entities.Add(entity);
                                context.OutputParameters["BusinessEntityCollection"] = nodes;
                                break;
                            }
                            catch (Exception exp)
                            {
                                ReturnException(exp, context);
                            }
                            break;
                        case "ExecuteCampaign":
                            try
                            {
                                string campaignId = doc.SelectSingleNode("params/campaignId").InnerText;

                                // The simulation element is required. Only a missing element
                                // fails; its content is never rejected.
                                string simul = doc.SelectSingleNode("params/simulation").InnerText;
                                int langueId = int.Parse(doc.SelectSingleNode("params/lcid").InnerText);
                                Boolean simulation = true;
                                // Only "false" (case-insensitive) runs the campaign for real;
                                // an unparsable value keeps the simulation.
                                if (!Boolean.TryParse(simul, out simulation))
                                    simulation = true;
                                
                                // The campaign result is parsed on the next lines in both modes,
                                // so a non-XML reply produces an error row even in a simulation.
                                string text = Utils.ExecuteCampaign(new Guid(campaignId), renlarenContext, service,  simulation, langueId);

                                XmlDocument campaignStatus = new XmlDocument();
                                campaignStatus.LoadXml(text);

                                // A simulation returns the text from ExecuteCampaign as it is. A
                                // real run returns a rebuilt summary with the error code, its
                                // description and the total cost.
                                if (!simulation)
                                {
                                    // The first error_code element anywhere in the reply is used.
                                    // If there is none, the indexer yields null, the access throws
                                    // and the request gets an error row.
                                    string error_code = campaignStatus.GetElementsByTagName("error_code")[0].InnerText;
                                    string result = Utils.GetErrorDescription(error_code, langueId);
                                    decimal cost = 0;
                                
                                    // All cost elements are summed. For example, <cost>0.05</cost>
                                    // and <cost>0.10</cost> give 0.15, and empty elements are
                                    // skipped.
                                    XmlNodeList costs = campaignStatus.GetElementsByTagName("cost");
                                    foreach (XmlNode costNode in costs)
                                    {
                                        // Each non-empty <cost> value is read as the gateway writes
                                        // it, with a dot, whatever the server's culture. A parse
                                        // failure goes to the catch and is returned as an error
                                        // reply.
                                        if (!string.IsNullOrEmpty(costNode.InnerText))
                                            cost = cost + decimal.Parse(costNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    // SMS activities for the campaign are created only when the
                                    // gateway code is "000". Any other code just reports its
                                    // description.
                                    if (error_code == "000")
                                    {
                                        Utils.CreateSMSActivitiesFromCampaign(new Guid(campaignId), renlarenContext, service, langueId);
                                    }
                                    // cost.ToString() uses the server's current culture, so the
                                    // sum 0.15 can appear as "0,15" on a French-culture server.
                                    text = string.Format("<response><errorcode>{0}</errorcode><status>{1}</status><cost>{2}</cost></response>", error_code, result, cost.ToString());
                                }

                                EntityCollection nodes = new EntityCollection();
                                ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();
                                entity.renlaren_outputdata = text;
                                entity.renlaren_requestId = Guid.NewGuid();
                                nodes.Entities.Add(entity);
                                context.OutputParameters["BusinessEntityCollection"] = nodes;
                                break;
                            }
                            catch (Exception exp)
                            {
                                ReturnException(exp, context);
                            }
                            break;
                        case "ExecuteCampaignAction":
                            try
                            {
                                // The action text is passed to Utils unchanged. Only the "status"
                                // action is reformatted below, and any other action returns Utils'
                                // text as it is.
                                string campaignId = doc.SelectSingleNode("params/campaignId").InnerText;
                                string action = doc.SelectSingleNode("params/action").InnerText;

                                int langueId = int.Parse(doc.SelectSingleNode("params/lcid").InnerText);

                                string text = Utils.ExecuteCampaignAction(new Guid(campaignId), action, renlarenContext, service);

                                switch (action)
                                {
                                    case "status":
                                        XmlDocument campaignStatus = new XmlDocument();
                                        // If the status text is not XML or has no error_code
                                        // element, this inner catch keeps the raw text, which is
                                        // then returned as a normal row rather than an error.
                                        try
                                        {
                                            campaignStatus.LoadXml(text);
                                            string error_code = campaignStatus.GetElementsByTagName("error_code")[0].InnerText;
                                            string result = Utils.GetErrorDescription(error_code, langueId);
                                            // For code "000", the generic description is replaced
                                            // by a ready message, in French when the lcid is 1036
                                            // and in English otherwise.
                                            if (error_code == "000")
                                            {
                                                if (langueId == 1036) result = "Campagne prête à l'envoi";
                                                else result = "Campaign ready";
                                            }

                                            text = string.Format("<response><errorcode>{0}</errorcode><status>{1}</status></response>", error_code, result);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        break;

                                }

                                EntityCollection nodes = new EntityCollection();
                                ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();
                                entity.renlaren_outputdata = text;
                                entity.renlaren_requestId = Guid.NewGuid();
                                nodes.Entities.Add(entity);
                                context.OutputParameters["BusinessEntityCollection"] = nodes;
                                break;
                            }
                            catch (Exception exp)
                            {
                                ReturnException(exp, context);
                            }
                            break;
                    }
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                // Only an OrganizationServiceFault raised during setup, before any branch runs,
                // reaches this handler. The original fault is kept as the inner exception.
                throw new InvalidPluginExecutionException("An error occurred in the plug-in.", ex);
            }

        }


        /// <summary>
        /// Sends an error back in the same shape as a success: one renlaren_request whose
        /// outputdata holds the status "error" and the exception message. The message is not
        /// escaped.
        /// </summary>
        private void ReturnException(Exception e, IPluginExecutionContext context)
        {
            EntityCollection nodes = new EntityCollection();
            ProxyRenlaren.renlaren_request entity = new ProxyRenlaren.renlaren_request();

            // For example, a thrown "API key not specified" produces
            // <result><status>error</status><data>API key not specified</data></result>.
            entity.renlaren_outputdata = string.Format("<result><status>{0}</status><data>{1}</data></result>", "error", e.Message);

            entity.renlaren_requestId = Guid.NewGuid();
            nodes.Entities.Add(entity);
            // This assignment replaces any collection set earlier, so the caller sees exactly one
            // row, the error row.
            context.OutputParameters["BusinessEntityCollection"] = nodes;
        }
            
    }
    /// <summary>
    /// Holds one attribute's logical and display names so the list can be sorted by display name
    /// before the result rows are built.
    /// </summary>
    public class AttMetaData 
        {
            public string LogicalName { get; set; }
            public string DisplayName { get; set; }
        }
}
