using System;
using System.Linq;

using System.ServiceModel;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

/// <summary>
/// Fills the subject of a new renlaren_sms record from the start of its body.
/// </summary>
public class renlaren_sms_precreate : IPlugin
{
    public void Execute(IServiceProvider serviceProvider)
    {
        // Retrieve Plugin Context
        IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

        Entity entity;
        // Only an Entity target of type renlaren_sms is handled. Any other target leaves the
        // request unchanged.
        if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
        {
            // Retrieve entity
            entity = (Entity)context.InputParameters["Target"];
            if (entity.LogicalName != "renlaren_sms")
            {
                return;
            }
        }
        else
        {
            return;
        }

        try
        {
            string name = string.Empty;

            if (entity.Attributes.Contains("renlaren_body") && entity.Attributes["renlaren_body"] != null)
            {
                // A 25-character body gives its first 20 characters plus "...", so 23 characters
                // in all. A body of 20 characters or fewer is copied whole.
                if (entity.Attributes["renlaren_body"].ToString().Length > 20)
                    name = entity.Attributes["renlaren_body"].ToString().Substring(0, 20) + "...";
                else
                    name = entity.Attributes["renlaren_body"].ToString();

                // The subject is only set when a body is supplied. Otherwise any existing subject
                // is left as it is.
                entity.Attributes["subject"] = name;
            }
        }
        catch (FaultException<OrganizationServiceFault>)
        {
        }
    }
}
