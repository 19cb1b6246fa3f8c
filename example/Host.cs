using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crm;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace Example
{
    /// <summary>
    /// Dynamics' part: the project's plug-in steps registered as Dynamics would register them, and
    /// each request run through its pipeline in the organization, as the organization's user.
    /// </summary>
    public class Host
    {
        private const int PreOperation = 20;
        private const int PostOperation = 40;

        private static readonly (string Message, string Entity, int Stage, Type Plugin)[] Steps =
        {
            ("Create", "renlaren_sms", PreOperation, typeof(renlaren_sms_precreate)),
            ("RetrieveMultiple", "renlaren_request", PreOperation, typeof(Renlaren.renlaren_request_preretrievemultiple)),
            ("RetrieveMultiple", "renlaren_request", PostOperation, typeof(Renlaren.renlaren_request_postretrievemultiple)),
        };

        public Organization Organization { get; private set; }

        public Host(Organization organization)
        {
            Organization = organization;
        }

        public static Host Load(string path)
        {
            return new Host(Organization.Load(path, typeof(ProxyRenlaren.ContextRenlaren).Assembly));
        }

        /// <summary>A RetrieveMultiple of renlaren_request whose query holds the request XML.</summary>
        public EntityCollection Request(string parameters)
        {
            QueryExpression query = new QueryExpression("renlaren_request") { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition("renlaren_inputdata", ConditionOperator.Equal, parameters);
            return (EntityCollection)Execute(new RetrieveMultipleRequest { Query = query }, query.EntityName)["BusinessEntityCollection"];
        }

        public Guid Create(Entity entity)
        {
            return (Guid)Execute(new CreateRequest { Target = entity }, entity.LogicalName)["id"];
        }

        /// <summary>
        /// Runs the request's pre-operation steps, the request, then its post-operation steps; returns
        /// the output parameters as the post-operation steps leave them.
        /// </summary>
        private ParameterCollection Execute(OrganizationRequest request, string entityName)
        {
            XrmFakedPluginExecutionContext context = Organization.Context.GetDefaultPluginContext();
            context.MessageName = request.RequestName;
            context.PrimaryEntityName = entityName;
            context.UserId = context.InitiatingUserId = Organization.UserId;
            context.InputParameters = request.Parameters;

            RunSteps(context, PreOperation);
            // In the pipeline, the records that RetrieveMultiple returns are named BusinessEntityCollection.
            foreach (KeyValuePair<string, object> result in Organization.Context.GetOrganizationService().Execute(request).Results)
                context.OutputParameters[result.Key == "EntityCollection" ? "BusinessEntityCollection" : result.Key] = result.Value;
            RunSteps(context, PostOperation);
            return context.OutputParameters;
        }

        private void RunSteps(XrmFakedPluginExecutionContext context, int stage)
        {
            context.Stage = stage;
            foreach (var step in Steps.Where(s => s.Message == context.MessageName && s.Entity == context.PrimaryEntityName && s.Stage == stage))
                Organization.Context.ExecutePluginWith(context, (IPlugin)Activator.CreateInstance(step.Plugin));
        }

        /// <summary>
        /// Runs the workflow step EvlaTec.SendSMS with the inputs given by argument name; an input
        /// left out takes its [Default] value. Returns the step's outputs.
        /// </summary>
        public IDictionary<string, object> Workflow(IDictionary<string, object> inputs)
        {
            EvlaTec.SendSMS activity = new EvlaTec.SendSMS();
            Dictionary<string, object> values = new Dictionary<string, object>(inputs);
            foreach (PropertyInfo property in activity.GetType().GetProperties())
            {
                DefaultAttribute defaultValue = property.GetCustomAttribute<DefaultAttribute>();
                if (defaultValue != null && !values.ContainsKey(property.Name))
                    values[property.Name] = defaultValue.Value;
            }

            WorkflowInvoker invoker = new WorkflowInvoker(activity);
            invoker.Extensions.Add(new WorkflowContext { UserId = Organization.UserId, InitiatingUserId = Organization.UserId });
            invoker.Extensions.Add(Organization.Context.GetPluginContextProperties().OrganizationServiceFactory);
            return invoker.Invoke(values);
        }
    }
}
