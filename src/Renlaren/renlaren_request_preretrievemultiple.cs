using System;
using System.Linq;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Renlaren
{
    /// <summary>
    /// Pre-operation step of RetrieveMultiple on renlaren_request: loads the request XML, the value of
    /// the query's condition on renlaren_inputdata, into SharedVariables["InputXml"] for the
    /// post-operation step.
    /// </summary>
    public class renlaren_request_preretrievemultiple : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            QueryExpression query = context.InputParameters["Query"] as QueryExpression;
            if (query == null)
                return;

            ConditionExpression condition = query.Criteria.Conditions.FirstOrDefault(c => c.AttributeName == "renlaren_inputdata");
            if (condition == null)
                return;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(condition.Values[0].ToString());
            context.SharedVariables["InputXml"] = doc;
        }
    }
}
