// Early-bound classes of the entities that the plug-ins and the workflow step query and write: each
// with its logical name, Id on its primary key, and only the attributes that the code uses.
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

[assembly: ProxyTypesAssembly]

namespace ProxyRenlaren
{
    public partial class ContextRenlaren : OrganizationServiceContext
    {
        /// <summary>
        /// Hands the service to OrganizationServiceContext, which sends its LINQ queries and saved
        /// changes through that service. The ProxyTypesAssembly attribute at the top of the file
        /// lets the SDK return results as the classes below when proxy types are enabled.
        /// </summary>
        public ContextRenlaren(IOrganizationService service) : base(service)
        {
        }
    }

    [EntityLogicalName("account")]
    public partial class Account : Entity
    {
        /// <summary>
        /// Matches the EntityLogicalName attribute above. The constructor passes it to Entity, so a
        /// new Account already carries its logical name and starts with Id Guid.Empty until one is
        /// assigned.
        /// </summary>
        public const string EntityLogicalName = "account";
        public Account() : base(EntityLogicalName) { }

        /// <summary>
        /// Writing Id also stores the GUID under accountid, so after this setter the key attribute
        /// and Id agree. The getter reads only base.Id, so a key written straight through the
        /// indexer is not reflected here. Every class below follows this pattern with its own key
        /// name.
        /// </summary>
        [AttributeLogicalName("accountid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("accountid", value); base.Id = value; } }

        /// <summary>
        /// GetAttributeValue gives null when the record holds no primarycontactid, so callers must
        /// check for null before reading its Id.
        /// </summary>
        [AttributeLogicalName("primarycontactid")]
        public EntityReference PrimaryContactId { get { return GetAttributeValue<EntityReference>("primarycontactid"); } set { SetAttributeValue("primarycontactid", value); } }
    }

    [EntityLogicalName("contact")]
    public partial class Contact : Entity
    {
        public const string EntityLogicalName = "contact";
        public Contact() : base(EntityLogicalName) { }

        [AttributeLogicalName("contactid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("contactid", value); base.Id = value; } }

        /// <summary>
        /// Uses the same logical name as Lead.MobilePhone, so code can read a contact's or a lead's
        /// number through the same attribute name.
        /// </summary>
        [AttributeLogicalName("mobilephone")]
        public string MobilePhone { get { return GetAttributeValue<string>("mobilephone"); } set { SetAttributeValue("mobilephone", value); } }
    }

    [EntityLogicalName("lead")]
    public partial class Lead : Entity
    {
        public const string EntityLogicalName = "lead";
        public Lead() : base(EntityLogicalName) { }

        [AttributeLogicalName("leadid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("leadid", value); base.Id = value; } }

        [AttributeLogicalName("mobilephone")]
        public string MobilePhone { get { return GetAttributeValue<string>("mobilephone"); } set { SetAttributeValue("mobilephone", value); } }
    }

    [EntityLogicalName("systemuser")]
    public partial class SystemUser : Entity
    {
        public const string EntityLogicalName = "systemuser";
        public SystemUser() : base(EntityLogicalName) { }

        [AttributeLogicalName("systemuserid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("systemuserid", value); base.Id = value; } }

        /// <summary>
        /// Has the same logical names and string types as on renlaren_configuration, so a user
        /// record and a configuration record both carry renlaren_apikey and renlaren_id.
        /// </summary>
        [AttributeLogicalName("renlaren_apikey")]
        public string renlaren_apikey { get { return GetAttributeValue<string>("renlaren_apikey"); } set { SetAttributeValue("renlaren_apikey", value); } }

        [AttributeLogicalName("renlaren_id")]
        public string renlaren_id { get { return GetAttributeValue<string>("renlaren_id"); } set { SetAttributeValue("renlaren_id", value); } }
    }

    [EntityLogicalName("campaign")]
    public partial class Campaign : Entity
    {
        public const string EntityLogicalName = "campaign";
        public Campaign() : base(EntityLogicalName) { }

        [AttributeLogicalName("campaignid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("campaignid", value); base.Id = value; } }

        /// <summary>
        /// This is a reference rather than a bare GUID, and its LogicalName tells which kind of
        /// record owns the campaign.
        /// </summary>
        [AttributeLogicalName("ownerid")]
        public EntityReference OwnerId { get { return GetAttributeValue<EntityReference>("ownerid"); } set { SetAttributeValue("ownerid", value); } }

        /// <summary>
        /// Nullable, so a campaign without actualstart reads as null rather than DateTime.MinValue.
        /// </summary>
        [AttributeLogicalName("actualstart")]
        public DateTime? ActualStart { get { return GetAttributeValue<DateTime?>("actualstart"); } set { SetAttributeValue("actualstart", value); } }

        [AttributeLogicalName("renlaren_body")]
        public string renlaren_body { get { return GetAttributeValue<string>("renlaren_body"); } set { SetAttributeValue("renlaren_body", value); } }

        [AttributeLogicalName("renlaren_sender")]
        public string renlaren_sender { get { return GetAttributeValue<string>("renlaren_sender"); } set { SetAttributeValue("renlaren_sender", value); } }

        /// <summary>
        /// An OptionSetValue wrapping the option's number, the same type as
        /// renlaren_sms.renlaren_smstype and renlaren_configuration.renlaren_smstype_campaign, so
        /// read .Value to get the integer.
        /// </summary>
        [AttributeLogicalName("renlaren_smstype")]
        public OptionSetValue renlaren_smstype { get { return GetAttributeValue<OptionSetValue>("renlaren_smstype"); } set { SetAttributeValue("renlaren_smstype", value); } }
    }

    [EntityLogicalName("campaignitem")]
    public partial class CampaignItem : Entity
    {
        public const string EntityLogicalName = "campaignitem";
        public CampaignItem() : base(EntityLogicalName) { }

        [AttributeLogicalName("campaignitemid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("campaignitemid", value); base.Id = value; } }

        /// <summary>
        /// The campaign is named by reference here, while the member record is named only by the
        /// bare GUID in EntityId.
        /// </summary>
        [AttributeLogicalName("campaignid")]
        public EntityReference CampaignId { get { return GetAttributeValue<EntityReference>("campaignid"); } set { SetAttributeValue("campaignid", value); } }

        /// <summary>
        /// A nullable Guid, unlike ListMember.EntityId, which is an EntityReference under the same
        /// logical name. Values must be converted before they are copied between the two.
        /// </summary>
        [AttributeLogicalName("entityid")]
        public Guid? EntityId { get { return GetAttributeValue<Guid?>("entityid"); } set { SetAttributeValue("entityid", value); } }
    }

    [EntityLogicalName("list")]
    public partial class List : Entity
    {
        public const string EntityLogicalName = "list";
        public List() : base(EntityLogicalName) { }

        [AttributeLogicalName("listid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("listid", value); base.Id = value; } }

        /// <summary>
        /// A plain nullable int rather than an OptionSetValue, so it is read and compared as a
        /// number.
        /// </summary>
        [AttributeLogicalName("membertype")]
        public int? MemberType { get { return GetAttributeValue<int?>("membertype"); } set { SetAttributeValue("membertype", value); } }

        /// <summary>
        /// Holds the list's query as one string; nothing in this class parses it.
        /// </summary>
        [AttributeLogicalName("query")]
        public string Query { get { return GetAttributeValue<string>("query"); } set { SetAttributeValue("query", value); } }
    }

    [EntityLogicalName("listmember")]
    public partial class ListMember : Entity
    {
        public const string EntityLogicalName = "listmember";
        public ListMember() : base(EntityLogicalName) { }

        [AttributeLogicalName("listmemberid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("listmemberid", value); base.Id = value; } }

        /// <summary>
        /// The list and the member are both EntityReferences, so the member's LogicalName tells
        /// which entity the listed record is.
        /// </summary>
        [AttributeLogicalName("listid")]
        public EntityReference ListId { get { return GetAttributeValue<EntityReference>("listid"); } set { SetAttributeValue("listid", value); } }

        [AttributeLogicalName("entityid")]
        public EntityReference EntityId { get { return GetAttributeValue<EntityReference>("entityid"); } set { SetAttributeValue("entityid", value); } }
    }

    [EntityLogicalName("annotation")]
    public partial class Annotation : Entity
    {
        public const string EntityLogicalName = "annotation";
        public Annotation() : base(EntityLogicalName) { }

        [AttributeLogicalName("annotationid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("annotationid", value); base.Id = value; } }

        /// <summary>
        /// ObjectId names the record the note is attached to. ObjectTypeCode is a separate string,
        /// and this class does not fill it from ObjectId's LogicalName.
        /// </summary>
        [AttributeLogicalName("objectid")]
        public EntityReference ObjectId { get { return GetAttributeValue<EntityReference>("objectid"); } set { SetAttributeValue("objectid", value); } }

        [AttributeLogicalName("objecttypecode")]
        public string ObjectTypeCode { get { return GetAttributeValue<string>("objecttypecode"); } set { SetAttributeValue("objecttypecode", value); } }

        [AttributeLogicalName("subject")]
        public string Subject { get { return GetAttributeValue<string>("subject"); } set { SetAttributeValue("subject", value); } }

        /// <summary>
        /// The SDK carries documentbody as base64 text, so content must be encoded before it is set
        /// here, with MimeType describing what it holds.
        /// </summary>
        [AttributeLogicalName("documentbody")]
        public string DocumentBody { get { return GetAttributeValue<string>("documentbody"); } set { SetAttributeValue("documentbody", value); } }

        /// <summary>
        /// Stored as plain text next to documentbody; nothing here checks that the two agree.
        /// </summary>
        [AttributeLogicalName("mimetype")]
        public string MimeType { get { return GetAttributeValue<string>("mimetype"); } set { SetAttributeValue("mimetype", value); } }
    }

    [EntityLogicalName("renlaren_configuration")]
    public partial class renlaren_configuration : Entity
    {
        public const string EntityLogicalName = "renlaren_configuration";
        public renlaren_configuration() : base(EntityLogicalName) { }

        [AttributeLogicalName("renlaren_configurationid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("renlaren_configurationid", value); base.Id = value; } }

        [AttributeLogicalName("renlaren_apikey")]
        public string renlaren_apikey { get { return GetAttributeValue<string>("renlaren_apikey"); } set { SetAttributeValue("renlaren_apikey", value); } }

        [AttributeLogicalName("renlaren_id")]
        public string renlaren_id { get { return GetAttributeValue<string>("renlaren_id"); } set { SetAttributeValue("renlaren_id", value); } }

        [AttributeLogicalName("renlaren_proxy")]
        public string renlaren_proxy { get { return GetAttributeValue<string>("renlaren_proxy"); } set { SetAttributeValue("renlaren_proxy", value); } }

        /// <summary>
        /// Has the same types as Campaign's renlaren_sender and renlaren_smstype, so values can be
        /// copied between them without conversion.
        /// </summary>
        [AttributeLogicalName("renlaren_sender_campaign")]
        public string renlaren_sender_campaign { get { return GetAttributeValue<string>("renlaren_sender_campaign"); } set { SetAttributeValue("renlaren_sender_campaign", value); } }

        [AttributeLogicalName("renlaren_smstype_campaign")]
        public OptionSetValue renlaren_smstype_campaign { get { return GetAttributeValue<OptionSetValue>("renlaren_smstype_campaign"); } set { SetAttributeValue("renlaren_smstype_campaign", value); } }
    }

    [EntityLogicalName("renlaren_modelesms")]
    public partial class renlaren_modelesms : Entity
    {
        public const string EntityLogicalName = "renlaren_modelesms";
        public renlaren_modelesms() : base(EntityLogicalName) { }

        [AttributeLogicalName("renlaren_modelesmsid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("renlaren_modelesmsid", value); base.Id = value; } }

        /// <summary>
        /// The body is a plain string. renlaren_sms has its own renlaren_body and a renlaren_modele
        /// reference, but nothing in these classes copies one into the other.
        /// </summary>
        [AttributeLogicalName("renlaren_body")]
        public string renlaren_body { get { return GetAttributeValue<string>("renlaren_body"); } set { SetAttributeValue("renlaren_body", value); } }
    }

    [EntityLogicalName("renlaren_sms")]
    public partial class renlaren_sms : Entity
    {
        public const string EntityLogicalName = "renlaren_sms";
        public renlaren_sms() : base(EntityLogicalName) { }

        /// <summary>
        /// renlaren_sms is keyed on activityid, the key that activity entities share, not on an
        /// attribute named after the entity.
        /// </summary>
        [AttributeLogicalName("activityid")]
        public override Guid Id { get { return base.Id; } set { SetAttributeValue("activityid", value); base.Id = value; } }

        [AttributeLogicalName("subject")]
        public string Subject { get { return GetAttributeValue<string>("subject"); } set { SetAttributeValue("subject", value); } }

        /// <summary>
        /// The reference's LogicalName tells which entity the SMS concerns, so the same field
        /// serves records of different types.
        /// </summary>
        [AttributeLogicalName("regardingobjectid")]
        public EntityReference RegardingObjectId { get { return GetAttributeValue<EntityReference>("regardingobjectid"); } set { SetAttributeValue("regardingobjectid", value); } }

        [AttributeLogicalName("scheduledend")]
        public DateTime? ScheduledEnd { get { return GetAttributeValue<DateTime?>("scheduledend"); } set { SetAttributeValue("scheduledend", value); } }

        [AttributeLogicalName("renlaren_body")]
        public string renlaren_body { get { return GetAttributeValue<string>("renlaren_body"); } set { SetAttributeValue("renlaren_body", value); } }

        [AttributeLogicalName("renlaren_destinataire")]
        public string renlaren_destinataire { get { return GetAttributeValue<string>("renlaren_destinataire"); } set { SetAttributeValue("renlaren_destinataire", value); } }

        [AttributeLogicalName("renlaren_modele")]
        public EntityReference renlaren_modele { get { return GetAttributeValue<EntityReference>("renlaren_modele"); } set { SetAttributeValue("renlaren_modele", value); } }

        [AttributeLogicalName("renlaren_sender")]
        public string renlaren_sender { get { return GetAttributeValue<string>("renlaren_sender"); } set { SetAttributeValue("renlaren_sender", value); } }

        [AttributeLogicalName("renlaren_smstype")]
        public OptionSetValue renlaren_smstype { get { return GetAttributeValue<OptionSetValue>("renlaren_smstype"); } set { SetAttributeValue("renlaren_smstype", value); } }

        /// <summary>
        /// renlaren_status is an option set, while renlaren_sendstatus below is free text, so the
        /// two are read and compared differently.
        /// </summary>
        [AttributeLogicalName("renlaren_status")]
        public OptionSetValue renlaren_status { get { return GetAttributeValue<OptionSetValue>("renlaren_status"); } set { SetAttributeValue("renlaren_status", value); } }

        [AttributeLogicalName("renlaren_sendstatus")]
        public string renlaren_sendstatus { get { return GetAttributeValue<string>("renlaren_sendstatus"); } set { SetAttributeValue("renlaren_sendstatus", value); } }
    }

    [EntityLogicalName("renlaren_request")]
    public partial class renlaren_request : Entity
    {
        public const string EntityLogicalName = "renlaren_request";
        public renlaren_request() : base(EntityLogicalName) { }

        /// <summary>
        /// The setter stores the attribute and moves base.Id along with it, so setting null stores
        /// null and leaves Id as Guid.Empty. The getter reads the attribute, so it can be null
        /// while Id is Guid.Empty.
        /// </summary>
        [AttributeLogicalName("renlaren_requestid")]
        public Guid? renlaren_requestId { get { return GetAttributeValue<Guid?>("renlaren_requestid"); } set { SetAttributeValue("renlaren_requestid", value); base.Id = value ?? Guid.Empty; } }

        /// <summary>
        /// Setting Id goes through renlaren_requestId, so both routes update the attribute and Id
        /// together. This getter reads base.Id, while the other reads the attribute.
        /// </summary>
        [AttributeLogicalName("renlaren_requestid")]
        public override Guid Id { get { return base.Id; } set { renlaren_requestId = value; } }

        [AttributeLogicalName("renlaren_inputdata")]
        public string renlaren_inputdata { get { return GetAttributeValue<string>("renlaren_inputdata"); } set { SetAttributeValue("renlaren_inputdata", value); } }

        /// <summary>
        /// The request command in Program prints this attribute for each record it gets back.
        /// </summary>
        [AttributeLogicalName("renlaren_outputdata")]
        public string renlaren_outputdata { get { return GetAttributeValue<string>("renlaren_outputdata"); } set { SetAttributeValue("renlaren_outputdata", value); } }
    }
}
