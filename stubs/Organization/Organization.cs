// Stand-in for the Dynamics CRM organization that the plug-ins and the workflow step run in:
// FakeXrmEasy's in-memory organization, loaded from and saved to the organization file, plus the two
// messages that FakeXrmEasy's open edition does not execute (SetState and RetrieveEntity).
//
// The organization file: <organization user="GUID"> holding, per entity, <entity name="contact">
// with <attribute name="firstname" type="String"><label lcid="1036">Prénom</label></attribute>
// (type is an AttributeTypeCode name), and records such as <contact id="GUID"><firstname>Ann
// </firstname><parentcustomerid entity="account" name="Acme">GUID</parentcustomerid></contact>, each
// value read by its attribute's declared type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace Crm
{
    public class Organization
    {
        public IXrmFakedContext Context { get; private set; }
        public Guid UserId { get; private set; }
        private Assembly proxyTypes;

        public static Organization Load(string path, Assembly proxyTypes)
        {
            XElement root = XDocument.Load(path).Root;
            Organization organization = new Organization();
            organization.proxyTypes = proxyTypes;
            organization.UserId = Guid.Parse(root.Attribute("user").Value);
            organization.Context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors()
                .AddFakeMessageExecutor(new SetStateExecutor())
                .AddFakeMessageExecutor(new RetrieveEntityExecutor())
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            organization.Context.EnableProxyTypes(proxyTypes);
            organization.Context.CallerProperties.CallerId = new EntityReference("systemuser", organization.UserId);

            organization.Context.InitializeMetadata(root.Elements("entity").Select(ReadMetadata).ToList());
            organization.Context.Initialize(root.Elements().Where(e => e.Name != "entity").Select(organization.ReadRecord).ToList());
            return organization;
        }

        public void Save(string path)
        {
            XElement root = new XElement("organization", new XAttribute("user", UserId));
            IEnumerable<string> names = proxyTypes.GetTypes()
                .Select(t => t.GetCustomAttribute<EntityLogicalNameAttribute>()).Where(a => a != null).Select(a => a.LogicalName)
                .Union(Context.CreateMetadataQuery().Select(m => m.LogicalName));
            IList<XElement> records = new List<XElement>();
            foreach (string name in names.OrderBy(n => n))
            {
                EntityMetadata metadata = Context.GetEntityMetadataByName(name) ?? new EntityMetadata { LogicalName = name };
                List<AttributeMetadata> attributes = (metadata.Attributes ?? new AttributeMetadata[0]).ToList();
                foreach (Entity entity in Context.CreateQuery(name).ToList())
                {
                    XElement record = new XElement(name, new XAttribute("id", entity.Id));
                    foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                    {
                        // The primary key is the record's id; an empty value is left out.
                        if (attribute.Value == null || attribute.Value is Guid && (Guid)attribute.Value == entity.Id)
                            continue;
                        AttributeMetadata declared = attributes.FirstOrDefault(a => a.LogicalName == attribute.Key);
                        if (declared == null)
                        {
                            AttributeTypeCode? type = TypeOf(attribute.Value);
                            if (!type.HasValue)
                                continue;
                            declared = NewAttribute(attribute.Key, type.Value);
                            attributes.Add(declared);
                        }
                        record.Add(WriteValue(attribute.Key, attribute.Value));
                    }
                    records.Add(record);
                }
                if (attributes.Count == 0)
                    continue;
                root.Add(new XElement("entity", new XAttribute("name", name), attributes.Select(a =>
                    new XElement("attribute", new XAttribute("name", a.LogicalName), new XAttribute("type", a.AttributeType.Value),
                        a.DisplayName.LocalizedLabels.Select(l => new XElement("label", new XAttribute("lcid", l.LanguageCode), l.Label))))));
                metadata.SetAttributeCollection(attributes);
                Context.SetEntityMetadata(metadata);
            }
            root.Add(records);
            root.Save(path);
        }

        private static EntityMetadata ReadMetadata(XElement block)
        {
            EntityMetadata metadata = new EntityMetadata { LogicalName = block.Attribute("name").Value };
            metadata.SetAttributeCollection(block.Elements("attribute").Select(element =>
            {
                AttributeMetadata attribute = NewAttribute(element.Attribute("name").Value, Enum.Parse<AttributeTypeCode>(element.Attribute("type").Value));
                foreach (XElement label in element.Elements("label"))
                    attribute.DisplayName.LocalizedLabels.Add(new LocalizedLabel(label.Value, int.Parse(label.Attribute("lcid").Value)));
                return attribute;
            }).ToList());
            return metadata;
        }

        private static AttributeMetadata NewAttribute(string name, AttributeTypeCode type)
        {
            AttributeMetadata attribute = new AttributeMetadata { LogicalName = name, DisplayName = new Label() };
            attribute.SetSealedPropertyValue("AttributeType", (AttributeTypeCode?)type);
            return attribute;
        }

        private Entity ReadRecord(XElement element)
        {
            string name = element.Name.LocalName;
            EntityMetadata metadata = Context.GetEntityMetadataByName(name);
            Entity entity = new Entity(name, Guid.Parse(element.Attribute("id").Value));
            foreach (XElement value in element.Elements())
            {
                AttributeMetadata attribute = metadata?.Attributes.FirstOrDefault(a => a.LogicalName == value.Name.LocalName);
                entity[value.Name.LocalName] = ReadValue(value, attribute?.AttributeType ?? AttributeTypeCode.String);
            }
            return entity;
        }

        private static object ReadValue(XElement element, AttributeTypeCode type)
        {
            string text = element.Value;
            switch (type)
            {
                case AttributeTypeCode.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.BigInt: return long.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Decimal: return decimal.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Double: return double.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Money: return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
                case AttributeTypeCode.Boolean: return bool.Parse(text);
                case AttributeTypeCode.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case AttributeTypeCode.Uniqueidentifier: return Guid.Parse(text);
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                    return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner:
                    return new EntityReference(element.Attribute("entity").Value, Guid.Parse(text)) { Name = (string)element.Attribute("name") };
                default: return text;
            }
        }

        private static AttributeTypeCode? TypeOf(object value)
        {
            if (value is string) return AttributeTypeCode.String;
            if (value is int) return AttributeTypeCode.Integer;
            if (value is long) return AttributeTypeCode.BigInt;
            if (value is decimal) return AttributeTypeCode.Decimal;
            if (value is double) return AttributeTypeCode.Double;
            if (value is Money) return AttributeTypeCode.Money;
            if (value is bool) return AttributeTypeCode.Boolean;
            if (value is DateTime) return AttributeTypeCode.DateTime;
            if (value is Guid) return AttributeTypeCode.Uniqueidentifier;
            if (value is OptionSetValue) return AttributeTypeCode.Picklist;
            if (value is EntityReference) return AttributeTypeCode.Lookup;
            return null;
        }

        private static XElement WriteValue(string name, object value)
        {
            switch (value)
            {
                case Money money: return new XElement(name, money.Value.ToString(CultureInfo.InvariantCulture));
                case OptionSetValue option: return new XElement(name, option.Value);
                case EntityReference reference:
                    return new XElement(name, new XAttribute("entity", reference.LogicalName),
                        reference.Name == null ? null : new XAttribute("name", reference.Name), reference.Id);
                case DateTime date: return new XElement(name, date.ToString("o", CultureInfo.InvariantCulture));
                case IFormattable number: return new XElement(name, number.ToString(null, CultureInfo.InvariantCulture));
                default: return new XElement(name, value);
            }
        }
    }

    /// <summary>SetState: sets the record's statecode and statuscode.</summary>
    public class SetStateExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is SetStateRequest; }
        public Type GetResponsibleRequestType() { return typeof(SetStateRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            SetStateRequest setState = (SetStateRequest)request;
            Entity entity = new Entity(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id);
            entity["statecode"] = setState.State;
            entity["statuscode"] = setState.Status;
            // Writes both codes through a plain Update and returns an empty response. Dynamics
            // rejects a status that does not belong to the given state, but here any pair is
            // stored as given.
            ctx.GetOrganizationService().Update(entity);
            return new SetStateResponse();
        }
    }

    /// <summary>RetrieveEntity: the entity's metadata as the organization file declares it.</summary>
    public class RetrieveEntityExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is RetrieveEntityRequest; }
        public Type GetResponsibleRequestType() { return typeof(RetrieveEntityRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            RetrieveEntityResponse response = new RetrieveEntityResponse();
            // Returns the stored metadata whole, looked up by logical name only, and ignores the
            // request's EntityFilters and MetadataId. Dynamics, by contrast, leaves attributes out
            // unless the filters ask for them.
            response.Results["EntityMetadata"] = ctx.GetEntityMetadataByName(((RetrieveEntityRequest)request).LogicalName);
            return response;
        }
    }
}
