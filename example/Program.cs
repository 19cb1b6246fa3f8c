/*
 * Loads an organization file through Host, runs one command on it, prints the outcome and saves
 * the organization back to the same path. The request command prints each returned record's
 * renlaren_outputdata. The workflow and create commands build their input from NAME=VALUE
 * arguments via Pairs, and Print renders the records they produce. Saving is the last step, so it
 * happens only when the command returns without throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Example
{
    /// <summary>
    /// Plays Dynamics for one command on an organization file, as the file's user, and saves the file:
    ///   ORG request '&lt;params&gt;…&lt;/params&gt;'
    ///   ORG workflow TargetContact=GUID SMSText=…   (any of EvlaTec.SendSMS's inputs by name)
    ///   ORG create renlaren_sms renlaren_body=… …
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[1] != "request" && args[1] != "workflow" && args[1] != "create"))
            {
                Console.Error.WriteLine("usage: ORG request '<params>…</params>' | ORG workflow NAME=VALUE … | ORG create ENTITY NAME=VALUE …");
                return 2;
            }

            Host host = Host.Load(args[0]);
            switch (args[1])
            {
                case "request":
                    foreach (Entity result in host.Request(args[2]).Entities)
                        Console.WriteLine(result.GetAttributeValue<string>("renlaren_outputdata"));
                    break;
                case "workflow":
                    Workflow(host, args.Skip(2));
                    break;
                case "create":
                    Entity entity = new Entity(args[2]);
                    foreach (KeyValuePair<string, string> pair in Pairs(args.Skip(3)))
                        entity[pair.Key] = pair.Value;
                    Guid id = host.Create(entity);
                    Console.WriteLine("created " + entity.LogicalName + " " + id);
                    // Reads the record back from the context by the id that Create returned, so
                    // the printout shows the attributes as they were stored.
                    Print(host.Organization.Context.GetEntityById(entity.LogicalName, id));
                    break;
            }
            host.Organization.Save(args[0]);
            return 0;
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(IEnumerable<string> args)
        {
            // Splits at the first '=', so SMSText=a=b gives key SMSText and value a=b; an argument
            // with no '=' makes IndexOf return -1, and Substring then throws.
            return args.Select(a => new KeyValuePair<string, string>(a.Substring(0, a.IndexOf('=')), a.Substring(a.IndexOf('=') + 1)));
        }

        /// <summary>Runs the workflow step; a record input is given as its id.</summary>
        private static void Workflow(Host host, IEnumerable<string> args)
        {
            Dictionary<string, object> inputs = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> pair in Pairs(args))
            {
                // A property carrying ReferenceTargetAttribute turns the value into an
                // EntityReference through Guid.Parse, while other inputs stay strings. A name that
                // is not a property of EvlaTec.SendSMS leaves GetProperty null, and this line
                // throws.
                ReferenceTargetAttribute target = typeof(EvlaTec.SendSMS).GetProperty(pair.Key).GetCustomAttribute<ReferenceTargetAttribute>();
                inputs[pair.Key] = target == null ? pair.Value : new EntityReference(target.EntityName, Guid.Parse(pair.Value));
            }

            // Takes the ids of the renlaren_sms records that exist before the run, so that only
            // the records the step adds are reported below.
            HashSet<Guid> before = new HashSet<Guid>(host.Organization.Context.CreateQuery("renlaren_sms").Select(s => s.Id));
            foreach (KeyValuePair<string, object> output in host.Workflow(inputs))
                Console.WriteLine(output.Key + ": " + output.Value);
            // ToList runs the query before the filter, so the membership test is done in memory.
            foreach (Entity sms in host.Organization.Context.CreateQuery("renlaren_sms").ToList().Where(s => !before.Contains(s.Id)))
            {
                Console.WriteLine("recorded renlaren_sms " + sms.Id);
                Print(sms);
            }
        }

        private static void Print(Entity entity)
        {
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                object value = attribute.Value;
                // Option sets print as their number, so OptionSetValue(2) prints 2, and references
                // print as the logical name followed by the id.
                if (value is OptionSetValue option) value = option.Value;
                if (value is EntityReference reference) value = reference.LogicalName + " " + reference.Id;
                Console.WriteLine("  " + attribute.Key + " = " + value);
            }
        }
    }
}
