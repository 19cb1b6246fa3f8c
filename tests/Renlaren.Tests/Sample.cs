/*
 * Base of every test class. xUnit builds a new instance per test, so each test loads
 * organization.xml afresh and starts its own gateway on a free loopback port. The configuration's
 * proxy is pointed at that port, and Dispose stops the gateway. Tests reach records through
 * Service, read replies through Request, and check the gateway's Credit and Delivered.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Renlaren.Tests
{
    /// <summary>
    /// The example's organization, run through the example's host, with the gateway stand-in started
    /// in-process and the configuration's proxy pointed at it.
    /// </summary>
    public abstract class Sample : IDisposable
    {
        /// <summary>
        /// Fixed ids of records the loaded organization is expected to contain; tests refer to them
        /// by these fields.
        /// </summary>
        public static readonly Guid User = Guid.Parse("5e000000-0000-0000-0000-000000000001");
        public static readonly Guid Configuration = Guid.Parse("cf000000-0000-0000-0000-000000000001");
        public static readonly Guid Acme = Guid.Parse("ac000000-0000-0000-0000-000000000001");
        public static readonly Guid Ann = Guid.Parse("c0000000-0000-0000-0000-000000000001");
        public static readonly Guid Bob = Guid.Parse("c0000000-0000-0000-0000-000000000002");
        public static readonly Guid Chloe = Guid.Parse("c0000000-0000-0000-0000-000000000003");
        public static readonly Guid Luc = Guid.Parse("1e000000-0000-0000-0000-000000000001");
        public static readonly Guid Template = Guid.Parse("3d000000-0000-0000-0000-000000000001");
        public static readonly Guid DraftSms = Guid.Parse("5a000000-0000-0000-0000-000000000001");
        public static readonly Guid Campaign = Guid.Parse("ca000000-0000-0000-0000-000000000001");

        /// <summary>
        /// GetCredit reports the integer part of this value, 152.
        /// </summary>
        public const decimal StartCredit = 152.75m;

        protected readonly Host Host = Host.Load("organization.xml");
        /// <summary>
        /// These credentials are the ones a request must present for the gateway to succeed;
        /// RequestTests puts the same pair on the user.
        /// </summary>
        protected readonly Gateway Gateway = new Gateway("demo@example.com", "demo-key", StartCredit);
        private readonly WebApplication gatewayApp;

        protected Sample()
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped so the
            // gateway can bind that port next.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            gatewayApp = Gateway.Start(port);
            // Field initializers have already loaded Host, so the configuration record exists and
            // the plug-in's gateway calls go to this port.
            Service.Update(new Entity("renlaren_configuration", Configuration) { ["renlaren_proxy"] = "http://127.0.0.1:" + port });
        }

        public void Dispose()
        {
            gatewayApp.StopAsync().Wait();
        }

        protected IOrganizationService Service
        {
            get { return Host.Organization.Context.GetOrganizationService(); }
        }

        /// <summary>The post plug-in's single reply to a request of the given params.</summary>
        protected string Request(string parameters)
        {
            // Single throws if the plug-in replies with no entity or with several.
            return Host.Request("<params>" + parameters + "</params>").Entities.Single().GetAttributeValue<string>("renlaren_outputdata");
        }

        protected Entity Record(string entityName, Guid id)
        {
            return Service.Retrieve(entityName, id, new ColumnSet(true));
        }

        protected Entity[] Records(string entityName)
        {
            // Reads every record of the type straight from the context, with all attributes.
            return Host.Organization.Context.CreateQuery(entityName).ToArray();
        }
    }
}
