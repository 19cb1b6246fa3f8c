/*
 * Builds, validates and sends SMS messages from CRM records, either as one stored SMS activity at
 * a time or as whole campaigns whose linked marketing lists are expanded into recipients. Campaign
 * text carries bracketed field names such as [firstname], which are filled from each recipient's
 * attributes; attribute metadata read through the organization service picks the formatting rule
 * for each field's type. Both the single and campaign paths run the same phone-number and text
 * checks, then hand values to an SMS request object whose send call returns an XML reply. Gateway
 * error codes become French text when the language id is 1036 and English text otherwise. Campaign
 * runs either simulate, producing a CSV summary, or really send, in batches of 400 recipients, and
 * both attach their result to the campaign as a note.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Renlaren;
using ProxyRenlaren;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Renlaren
{
    /// <summary>
    /// Holds only static methods and no fields, so no state is shared between calls; every method
    /// receives the context, service or language id it needs as a parameter.
    /// </summary>
    class Utils
    {
        #region VALIDATIONS
        /// <summary>
        /// Validation of the phone number format
        /// </summary>
        /// <param name="number"></param>
        /// <param name="lcid"></param>
        /// <returns></returns>
        private static String NumberValidation(String number, int lcid)
        {
            // Returns an empty string when the number passes and the error text otherwise, so
            // callers test the result for emptiness rather than reading a flag. Only the prefix is
            // checked: "+33612345678" and "0033612345678" pass, while "0612345678" fails with the
            // international-format message.
            String errors = String.Empty;
            bool valid = false;

            // Null and empty numbers are reported the same way, and the prefix checks are skipped
            // for them.
            if (String.IsNullOrEmpty(number))
            {
                // The language id 1036 selects the French text and any other value selects
                // English; the same two-way choice recurs throughout the file.
                if (lcid == 1036)
                    errors += "Le numéro n'est pas indiqué.";
                else
                    errors += "Number not specified.";
            }
            else
            {
                // Checking international format
                if (number.StartsWith("+"))
                {
                    // Either accepted prefix is enough on its own; nothing after the prefix is
                    // inspected, so "+abc" also passes.
                    valid = true;
                }
                else if (number.StartsWith("00"))
                {
                    valid = true;
                }

                // Reached with valid still false only when the number starts with neither "+" nor
                // "00".
                if (!valid)
                {
                    if (lcid == 1036)
                        errors += "Le numéro doit être au format international";
                    else
                        errors += "Number must be in international format";
                }
            }

            return errors;
        }

        /// <summary>
        /// Validation of the SMS format
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="number"></param>
        /// <param name="lcid"></param>
        /// <param name="smsType"></param>
        /// <returns></returns>
        private static String MessageValidation(String msg, String number, int lcid, int smsType)
        {
            // Errors are appended with +=, so one call can return both the length error and the
            // missing-mention error joined with no separator between them.
            String errors = String.Empty;

            if (String.IsNullOrEmpty(msg))
            {
                if (lcid == 1036)
                    errors += "Le SMS est vide.";
                else
                    errors += "SMS is empty.";
            }
            else
            {
                // The limit is counted in .NET characters: a 459-character text passes and a
                // 460-character text fails.
                if (msg.Length > 459)
                {
                    if (lcid == 1036)
                        errors += "La taille du message est limitée à 459 caractères.";
                    else
                        errors += "Message cannot exceed 459 characters.";
                }

                // The mention check applies only to the type value 353770001 and only to numbers
                // starting with "+33" or "0033"; other types and other prefixes skip it. number
                // must not be null here because StartsWith would throw, which is why
                // SimulateSMSForDestinataire skips this method for a null number.
                if (smsType == 353770001)
                {
                    // Contains is an ordinal, case-sensitive search, so the mention must appear
                    // with exactly this spelling and case, for example "stop au XXXXX" is still
                    // reported.
                    if ((number.StartsWith("+33") || number.StartsWith("0033")) && !msg.Contains("STOP au XXXXX"))
                    {
                        if (lcid == 1036)
                            errors += "La mention 'STOP au XXXXX' doit être présente.";
                        else
                            errors += "The text 'STOP au XXXXX' is missing.";
                    }
                }
            }

            return errors;
        }
        #endregion

        public static void Log(String title, String description, OrganizationServiceContext context)
        {
        }

        /// <summary>
        /// Sends one stored SMS activity and returns "000" on success or a readable message
        /// otherwise. Every failure, including the validation errors thrown below and any parsing
        /// or network exception, is caught at the end and returned as text, so callers must compare
        /// the returned string with "000" instead of relying on an exception.
        /// </summary>
        public static String SendSMS(Guid smsId, SystemUser user, OrganizationServiceContext context, renlaren_configuration configuration, int lcid)
        {
            try
            {
                var error = string.Empty;
                // ConfigData, built from the context, supplies the gateway domain, path and port
                // used for the send below.
                var configData = new ConfigData(context);
                var sms = new SMS();

                // A null argument makes the method load the first configuration record itself;
                // that record supplies the fallback key, login and proxy.
                if (configuration == null)
                {
                    configuration = context.CreateQuery<renlaren_configuration>().Select(c => c).FirstOrDefault();
                }

                // The activity is read again by id, so its current recipient, body, sender, type
                // and schedule are what gets sent.
                var renlarenSMS = context.CreateQuery<renlaren_sms>().Where(s => s.Id == smsId).FirstOrDefault();

                if (renlarenSMS == null)
                {
                    if (lcid == 1036)
                        throw new Exception("SMS non trouvé");
                    else
                        throw new Exception("SMS not found");
                }

                String number = renlarenSMS.renlaren_destinataire;
                String msg = renlarenSMS.renlaren_body;
                String sender = renlarenSMS.renlaren_sender;
                // -1 stands for an unset type; it matches neither the mention rule in
                // MessageValidation nor the transactional branch below.
                int smsType = -1;
                if (renlarenSMS.renlaren_smstype != null)
                    smsType = renlarenSMS.renlaren_smstype.Value;

                // An empty recipient is rejected before the format checks; the thrown message
                // reaches the caller through the catch at the end.
                if (String.IsNullOrEmpty(number))
                {
                    if (lcid == 1036)
                        throw new Exception("Le numéro du destinataire doit être renseigné");
                    else
                        throw new Exception("The recipient number must be specified");
                }

                // Validation des numéros de téléphone et du texte du SMS
                if (!String.IsNullOrEmpty(NumberValidation(number, lcid)))
                    throw new Exception(NumberValidation(number, lcid));

                // The validation text itself is thrown, so the caller receives exactly the message
                // the check produced, such as "SMS is empty.".
                if (!String.IsNullOrEmpty(MessageValidation(msg, number, lcid, smsType)))
                    throw new Exception(MessageValidation(msg, number, lcid, smsType));

                // Authentification
                if (!String.IsNullOrEmpty(user.renlaren_apikey))
                {
                    // The user's own key takes precedence over the configuration key; when both
                    // are empty the send stops with the missing-key message.
                    sms.set_api_key(user.renlaren_apikey);
                }
                else if (!String.IsNullOrEmpty(configuration.renlaren_apikey))
                {
                    sms.set_api_key(configuration.renlaren_apikey);
                }
                else
                {
                    if (lcid == 1036)
                        throw new Exception("La clé API n'est pas renseignée");
                    else
                        throw new Exception("API key not specified");
                }

                // The login uses the same precedence as the key: the user's value first, the
                // configuration value second, otherwise the send stops.
                if (!String.IsNullOrEmpty(user.renlaren_id))
                {
                    sms.set_user_login(user.renlaren_id);
                }
                else if (!String.IsNullOrEmpty(configuration.renlaren_id))
                {
                    sms.set_user_login(configuration.renlaren_id);
                }
                else
                {
                    if (lcid == 1036)
                        throw new Exception("L'email de l'utilisateur Dynamics CRM n'est pas renseigné");
                    else
                        throw new Exception("User email address not specified");
                }

                // By this point at least one of the two login values is non-empty, since the
                // checks above throw otherwise, so userId cannot stay empty.
                string userId = string.Empty;
                if (!string.IsNullOrEmpty(user.renlaren_id))
                    userId = user.renlaren_id;
                else if (!string.IsNullOrEmpty(configuration.renlaren_id))
                    userId = configuration.renlaren_id;
                // The login is set again, this time URL-encoded, after the unencoded value set
                // above.
                sms.set_user_login(HttpUtility.UrlEncode(userId));

                // Construction du SMS
                sms.set_sms_recipients(new string[] { HttpUtility.UrlEncode(number) });
                // Recipient, text and sender are URL-encoded before they are given to the request
                // object, while the type is the fixed string "WWW" for single sends.
                sms.set_sms_text(HttpUtility.UrlEncode(msg));
                sms.set_sms_type("WWW");

                // Only a null sender is skipped; an empty string is still passed on.
                if(sender != null)
                    sms.set_sms_sender(HttpUtility.UrlEncode(sender));                

                // ScheduledEnd on the activity, when present, becomes the sending date; without it
                // no date is set on the request.
                if (renlarenSMS.ScheduledEnd.HasValue)
                {
                    DateTime sendingDate = renlarenSMS.ScheduledEnd.Value;
                    sms.set_sending_date(sendingDate);
                }

                // The same type value that triggers the mention check also marks the request as
                // transactional.
                if (smsType == 353770001)
                {
                    sms.set_transactional();
                }

                // Envoi du SMS
                String proxyUsed = configuration.renlaren_proxy;
                // The host, path and port come from ConfigData, while the proxy comes from the
                // configuration record. The reply must be XML, because LoadXml throws on anything
                // else and that parser message is then returned by the catch.
                String result = sms.send(configData.DOMAIN, configData.PATH_SMS, configData.PORT, proxyUsed);
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(result);

                // Traitement du résultat de l'envoi
                error = "-1";
                // error starts as "-1", so a reply without a renlaren/error_code node goes through
                // GetErrorDescription and comes back, in English, as "Unmanaged error code (-1)".
                if (xmldoc.SelectSingleNode("renlaren/error_code") != null)
                    error = xmldoc.SelectSingleNode("renlaren/error_code").InnerText;

                // "000" is returned unchanged as the success marker; any other code is translated,
                // for example "104" becomes "Not enough credits" when lcid is not 1036.
                if (error != "000")
                    error = GetErrorDescription(error, lcid);

                return error;
            }
            catch (Exception ex)
            {
                // Returning the message instead of rethrowing keeps the method's contract of
                // always answering with a string.
                return ex.Message;
            }
        }

        /// <summary>
        /// Replaces filling fields by corresponding values
        /// </summary>
        /// <param name="modelId"></param>
        /// <param name="entityType"></param>
        /// <param name="entityGuid"></param>
        /// <param name="context"></param>
        /// <param name="service"></param>
        /// <returns>The filled string</returns>
        public static String ApplyModelToString(Guid modelId, String entityType, Guid entityGuid, OrganizationServiceContext context, IOrganizationService service)
        {
            // Fills a template's bracketed fields from one account, contact or lead record and
            // returns the text. Any exception, such as a missing template or record, yields an
            // empty string, so callers cannot tell a failure from an empty template.
            try
            {
                // Only the body column is projected. A missing template gives null, and the
                // Regex.Matches call below then throws ArgumentNullException, which the catch
                // turns into an empty string.
                string modelText = context.CreateQuery<renlaren_modelesms>().Where(m => m.Id == modelId).Select(m => m.renlaren_body).FirstOrDefault();

                // entity starts as an empty Entity, so for an entity type outside the three cases
                // it has no attributes and every placeholder is replaced by an empty value.
                Entity entity = new Entity();
                switch (entityType)
                {
                    case "account":
                        entity = context.CreateQuery<ProxyRenlaren.Account>().Where(e => e.Id == entityGuid).FirstOrDefault();
                        break;
                    case "contact":
                        entity = context.CreateQuery<ProxyRenlaren.Contact>().Where(e => e.Id == entityGuid).FirstOrDefault();
                        break;
                    case "lead":
                        entity = context.CreateQuery<ProxyRenlaren.Lead>().Where(e => e.Id == entityGuid).FirstOrDefault();
                        break;
                    default:
                        break;
                }

                // Attribute metadata for the entity supplies each field's type code, which decides
                // how GetFieldValue formats it.
                IList<KeyValuePair<string, AttributeTypeCode>> entityTypes = GetEntityTypes(entityType, service);
                IList<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

                // The lazy pattern takes the shortest bracketed span, so "[a] and [b]" gives two
                // matches, "a" and "b", instead of one match running from the first "[" to the
                // last "]".
                Regex re = new Regex(@"\[(.*?)\]");

                foreach (Match m in re.Matches(modelText))
                {
                    AttributeTypeCode? type = null;
                    String fieldName = String.Empty;
                    String fieldValue = String.Empty;

                    // Brackets are stripped from the match, so "[firstname]" gives the attribute
                    // name "firstname".
                    fieldName = m.ToString().Replace("[", "").Replace("]", "");

                    // A field missing from the record, or with no metadata entry, keeps an empty
                    // value, so its placeholder is removed from the text rather than left visible.
                    if (entity.Attributes.Contains(fieldName))
                    {
                        // The metadata list is searched linearly, once to test for the key and
                        // once to take its type.
                        if (entityTypes.Where(e => e.Key == fieldName).Count() > 0)
                        {
                            type = entityTypes.Where(e => e.Key == fieldName).First().Value;

                            if (type.HasValue)
                                fieldValue = GetFieldValue(fieldName, type.Value, entity);
                        }
                    }
                    // A name that appears twice in the text is added twice; the second replacement
                    // finds nothing left to replace and has no effect.
                    fields.Add(new KeyValuePair<string, string>(fieldName, fieldValue));
                }

                foreach (KeyValuePair<string, string> field in fields)
                {
                    // String.Replace substitutes every occurrence, so one pass per name covers
                    // repeated placeholders.
                    modelText = modelText.Replace("[" + field.Key + "]", field.Value);
                }

                return modelText;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads an entity's attribute metadata and returns its logical names with their type
        /// codes. Only attributes that have at least one localized display label and a type are
        /// kept, in the order the metadata lists them.
        /// </summary>
        public static IList<KeyValuePair<string, AttributeTypeCode>> GetEntityTypes(string entityName, IOrganizationService service)
        {
            IList<KeyValuePair<string, AttributeTypeCode>> attributes = new List<KeyValuePair<string, AttributeTypeCode>>();

            // The Attributes filter limits the metadata response to attribute definitions, which
            // is all this method reads.
            RetrieveEntityRequest entityRequest = new RetrieveEntityRequest();
            entityRequest.EntityFilters = EntityFilters.Attributes;
            entityRequest.LogicalName = entityName;

            // No try surrounds this call, so a failing request, for example for an unknown entity
            // name, propagates to the caller.
            RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)service.Execute(entityRequest);

            foreach (AttributeMetadata md in entityResponse.EntityMetadata.Attributes)
            {
                // The per-attribute try means an attribute whose display name is null, which makes
                // the label access throw, is skipped without stopping the rest of the loop.
                try
                {
                    if (md.DisplayName.LocalizedLabels != null && md.DisplayName.LocalizedLabels.Count() > 0)
                    {
                        if (md.AttributeType.HasValue)
                        {
                            string key = md.LogicalName;
                            AttributeTypeCode type = md.AttributeType.Value;
                            KeyValuePair<string, AttributeTypeCode> pair = new KeyValuePair<string, AttributeTypeCode>(key, type);

                            attributes.Add(pair);
                        }
                    }                    
                }
                catch (Exception)
                {

                }
            }
            return attributes;
        }

        /// <summary>
        /// Turns one attribute value into text according to its metadata type code. An absent
        /// attribute, and types with no rule here (CalendarRules, EntityName, ManagedProperty,
        /// PartyList, Virtual and any unlisted code), give an empty string. The casts assume the
        /// stored value really has the type that the metadata reported.
        /// </summary>
        public static string GetFieldValue(string fieldName, AttributeTypeCode fieldType, Entity entity)
        {
            if (!entity.Contains(fieldName))
                return string.Empty;
            

            string fieldValue = string.Empty;
            switch (fieldType)
            {
                case AttributeTypeCode.BigInt:
                    // BigInt, Picklist, State and Status use the server-supplied formatted label
                    // from FormattedValues rather than the raw number, so an option set shows its
                    // label text instead of its numeric value.
                    fieldValue = entity.FormattedValues[fieldName];
                    break;
                case AttributeTypeCode.Boolean:
                    // Booleans are always written as "oui" or "non"; no language id reaches this
                    // method.
                    bool v1 = (bool)entity.Attributes[fieldName];
                    if (v1)
                        fieldValue = "oui";
                    else
                        fieldValue = "non";
                    break;
                case AttributeTypeCode.CalendarRules:
                    break;
                case AttributeTypeCode.Customer:
                    // Customer, Lookup and Owner references all print the Name carried on the
                    // reference, not its id.
                    EntityReference customer = (EntityReference)entity.Attributes[fieldName];
                    fieldValue = customer.Name;
                    break;
                case AttributeTypeCode.DateTime:
                    // Only the date is kept, formatted with the running thread's culture
                    // short-date pattern; the time of day is dropped.
                    DateTime v2 = (DateTime)entity.Attributes[fieldName];
                    fieldValue = v2.ToShortDateString();                    
                    break;
                case AttributeTypeCode.Decimal:
                    decimal v3 = (decimal)entity.Attributes[fieldName];
                    // Whole values print without decimals and others with two: 12.0 gives "12" and
                    // 12.3 gives "12.30". The decimal separator follows the current culture.
                    // Double and Money values below use the same rule.
                    if (Math.Round(v3) == v3)
                        fieldValue = string.Format("{0:0}", v3);
                    else
                        fieldValue = string.Format("{0:0.00}", v3);
                    break;
                case AttributeTypeCode.Double:
                    double v4 = (double)entity.Attributes[fieldName];
                    if (Math.Round(v4) == v4)
                        fieldValue = string.Format("{0:0}", v4);
                    else
                        fieldValue = string.Format("{0:0.00}", v4);
                    break;
                case AttributeTypeCode.EntityName:
                    break;
                case AttributeTypeCode.Integer:
                    // Integers use the default ToString, for example 42 gives "42".
                    int v5 = (int)entity.Attributes[fieldName];
                    fieldValue = v5.ToString();
                    break;
                case AttributeTypeCode.Lookup:
                    EntityReference res = (EntityReference)entity.Attributes[fieldName];
                    fieldValue = res.Name;
                    break;
                case AttributeTypeCode.ManagedProperty:
                    break;
                case AttributeTypeCode.Memo:
                    // Line breaks are removed.
                    fieldValue = entity.Attributes[fieldName].ToString().Replace("\r", "").Replace("\n", "");
                    break;
                case AttributeTypeCode.Money:
                    // For Money values, only the amount is formatted; no currency symbol or code
                    // is added.
                    decimal v6 = ((Money)entity.Attributes[fieldName]).Value;
                    if (Math.Round(v6) == v6)
                        fieldValue = string.Format("{0:0}", v6);
                    else
                        fieldValue = string.Format("{0:0.00}", v6);
                    break;
                case AttributeTypeCode.Owner:
                    EntityReference owner = (EntityReference)entity.Attributes[fieldName];
                    fieldValue = owner.Name;
                    break;
                case AttributeTypeCode.PartyList:
                    break;
                case AttributeTypeCode.Picklist:
                    fieldValue = entity.FormattedValues[fieldName];
                    break;
                case AttributeTypeCode.State:
                    fieldValue = entity.FormattedValues[fieldName];
                    break;
                case AttributeTypeCode.Status:
                    fieldValue = entity.FormattedValues[fieldName];
                    break;
                case AttributeTypeCode.String:
                    // Plain strings are used as stored, with no line-break removal unlike Memo.
                    fieldValue = entity[fieldName].ToString();
                    break;
                case AttributeTypeCode.Uniqueidentifier:
                    // The default Guid format is the hyphenated lowercase form without braces, for
                    // example "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
                    Guid id = (Guid)entity.Attributes[fieldName];
                    fieldValue = id.ToString();
                    break;
                case AttributeTypeCode.Virtual:
                    break;
                default:
                    break;
            }
            return fieldValue;
        }

        /// <summary>
        /// Finds the mobile phone number used to reach a recipient. Contacts and leads use their
        /// own MobilePhone, while accounts use the MobilePhone of their primary contact. Any other
        /// entity type, or an account without a primary contact, gives an empty string, and a
        /// missing record or empty mobile field gives null; NumberValidation reports both as "not
        /// specified".
        /// </summary>
        public static string GetNumber(Guid entityId, string entityType, OrganizationServiceContext context)
        {
            string number = string.Empty;
            switch (entityType)
            {
                case "account" :
                    // Accounts need two queries: the first reads the primary contact reference,
                    // and the second reads that contact's mobile number.
                    EntityReference contact = context.CreateQuery<Account>().Where(c => c.Id == entityId).Select(c => c.PrimaryContactId).FirstOrDefault();
                    if (contact != null)
                        number = context.CreateQuery<Contact>().Where(c => c.Id == contact.Id).Select(c => c.MobilePhone).FirstOrDefault();
                    break;
                case "contact":
                    number = context.CreateQuery<Contact>().Where(c => c.Id == entityId).Select(c => c.MobilePhone).FirstOrDefault();                    
                    break;
                case "lead":
                    number = context.CreateQuery<Lead>().Where(c => c.Id == entityId).Select(c => c.MobilePhone).FirstOrDefault();
                    break;
                default:
                    break;
            }
            return number;
        }

        /// <summary>
        /// Maps a gateway error code to French text for lcid 1036 and English text otherwise. Codes
        /// are compared as exact strings, so "104" matches but "0104" does not, and any code
        /// without a case, such as "111", falls to the default, which echoes the code in
        /// parentheses. A new code has to be added to both switches to be translated in both
        /// languages.
        /// </summary>
        public static string GetErrorDescription(string errorCode, int lcid)
        {
            if (lcid == 1036)
            {
                switch (errorCode)
                {
                    case "100":
                        return "Paramètres POST manquants";
                    case "101":
                        return "Mauvais identifiants";
                    case "102":
                        return "Texte trop long";
                    case "103":
                        return "Pas de destinataires";
                    case "104":
                        return "Pas assez de crédit";
                    case "105":
                        return "Pas assez de crédit, mais une commande est en cours de validation";
                    case "106":
                        return "Valeur du champ 'sms_sender' invalide";
                    case "107":
                        return "Champ 'sms_text' manquant";
                    case "108":
                        return "Champ 'user_login' manquant";
                    case "109":
                        return "Champ 'user_password' manquant";
                    case "110":
                        return "Champ 'sms_recipients' manquant";
                    case "112":
                        return "Champ 'sms_type' manquant";
                    case "113":
                        return "Votre compte Renlaren n’est pas activé : vous devez valider votre ligne mobile";
                    case "114":
                        return "Vous avez été blacklisté";
                    case "115":
                        return "Vous avez renseigné un champ optionnel de publipostage de manière incorrecte";
                    case "116":
                        return "Service non disponible";
                    case "117":
                        return "Destinataires mal formatés";
                    case "118":
                        return "Indiquez si vous souhaitez envoyer de SMS de test ou si vous l'avez reçu et validé";
                    case "119":
                        return "Vous ne pouvez pas envoyer de SMS de plus de 160 caractères";
                    case "120":
                        return "Un SMS avec le même request_id a déjà été envoyé";
                    case "121":
                        return "En sms Premium, la mention 'STOP au XXXXX' (à recopier TELLE QUELLE, sans les guillemets, et avec les 5 X) est obligatoire et doit figurer dans votre texte (respecter les majuscules)";
                    case "122":
                        return "En SMS Standard, la mention 'no PUB rep STOP' (à recopier telle quelle) est obligatoire et doit figurer dans votre texte (respecter les majuscules)";
                    case "123":
                        return "Le champ request_sha1 est manquant";
                    case "124":
                        return "Le champ request_sha1 ne correspond pas. La donnée a été mal renseignée ou la trame contient une erreur. La requête est rejetée";
                    case "125":
                        return "Une erreur non définie est survenue. Merci de contacter le support";
                    case "126":
                        return "Une campagne SMS est déjà en attente de validation pour envoi. Vous devez la valider ou l'annuler pour pouvoir en lancer une autre.";
                    case "127":
                        return "Une campagne SMS est déjà en attente d’estimation. Vous devez attendre que le calcul soit terminé pour en lancer une autre.";
                    case "128":
                        return "Trop de tentatives effectuées. Vous devez recommencer une nouvelle campagne.";
                    case "129":
                        return "Campagne en cours de construction";
                    case "130":
                        return "Campagne non marquée comme terminée";
                    case "131":
                        return "Campagne non soumise";
                    case "132":
                        return "Campagne envoyée";
                    case "150":
                        return "Le pays correspondant au numéro de mobile transmis n’a pas été trouvé.";
                    case "151":
                        return "Le pays du destinataire a été trouvé, mais n’est pas couvert par notre plateforme.";
                    case "152":
                        return "Vous ne pouvez pas envoyer de SMS Standard vers ce pays. Choisissez le SMS Premium.";
                    case "153":
                        return "La route étant congestionnée, ce type de SMS ne permet pas un envoi immédiat. Si votre envoi est urgent, merci de bien vouloir utiliser un autre type de SMS.";
                    default:
                        return "Code erreur non géré (" + errorCode + ")";
                }
            }
            else
            {
                switch (errorCode)
                {
                    case "100":
                        return "Missing POST parameters";
                    case "101":
                        return "Credentials are incorrect";
                    case "102":
                        return "Text is too long";
                    case "103":
                        return "No recipients";
                    case "104":
                        return "Not enough credits";
                    case "105":
                        return "Not enough credits, but an order is waiting for validation";
                    case "106":
                        return "Incorrect value for field 'sms_sender'";
                    case "107":
                        return "Missing 'sms_text' field";
                    case "108":
                        return "Missing 'user_login' field";
                    case "109":
                        return "Missing 'user_password' field";
                    case "110":
                        return "Missing 'sms_recipients' field";
                    case "112":
                        return "Missing 'sms_type' field";
                    case "113":
                        return "Your Renlaren account is not yet activated : you must validate your mobile phone";
                    case "114":
                        return "You have been blacklisted";
                    case "115":
                        return "An optional merge mail field is incorrect";
                    case "116":
                        return "Service unavailable";
                    case "117":
                        return "Recipients format is incorrect";
                    case "118":
                        return "Indicate if you want to send the test SMS, or if it was already received and validated";
                    case "119":
                        return "You cannot send an SMS longer than 160 characters";
                    case "120":
                        return "SMS with the same request_id has already been sent";
                    case "121":
                        return "With Premium SMS, the text 'STOP au XXXXX' is mandatory";
                    case "122":
                        return "With Standard SMS, the text 'no PUB rep STOP' is mandatory";
                    case "123":
                        return "Missing request_sha1 field";
                    case "124":
                        return "Request_sha1 field is incorrect";
                    case "125":
                        return "Unknown error occured. Please contact the support";
                    case "126":
                        return "A campaign is already waiting for validation. You must validate or cancel it to send another campaign";
                    case "127":
                        return "A campaign is already compiling. You must wait for the compilation to be over to send another campaign";
                    case "128":
                        return "Too many attempts. You must start another campaign";
                    case "129":
                        return "Campaign compiling";
                    case "130":
                        return "Campaign not flagged as finished";
                    case "131":
                        return "Campaign not found";
                    case "132":
                        return "Campaign sent";
                    case "150":
                        return "The country associated to the mobile number cannot be found";
                    case "151":
                        return "The recipient country has been found, but is not serviced by our plateform.";
                    case "152":
                        return "You cannot send Standard SMS to this country. Please choose Premium SMS.";
                    case "153":
                        return "This SMS type cannot be sent immediately. If it is an urgent sending, please use another SMS type.";
                    default:
                        return "Unmanaged error code (" + errorCode + ")";
                }
            }
        }

        /// <summary>
        /// Create SMS activities from campaign and launch them
        /// </summary>
        /// <param name="campaignId"></param>
        /// <param name="context"></param>
        /// <param name="service"></param>
        /// <param name="lcid"></param>
        /// <returns></returns>
        public static String CreateSMSActivitiesFromCampaign(Guid campaignId, OrganizationServiceContext context, IOrganizationService service, int lcid)
        {
            // Creates one SMS activity per campaign recipient and activates each one, returning
            // the collected error messages, or an empty string when every recipient succeeded.
            // Validation results are not read here, so an activity is created for each recipient
            // whether or not its number and text passed the checks. A campaign that cannot be
            // found is not checked, and the first access to its fields throws out of the method.
            ProxyRenlaren.Campaign campaign = context.CreateQuery<ProxyRenlaren.Campaign>().Where(c => c.Id == campaignId).FirstOrDefault();

            // Items are matched by the campaign id, and each item's EntityId is then tried as a
            // marketing-list id; items that are not lists find nothing and are skipped.
            IList<CampaignItem> campaignItems = context.CreateQuery<CampaignItem>().Where(i => i.CampaignId.Id == campaignId).ToList();

            IList<List> lists = new List<List>();
            foreach (CampaignItem item in campaignItems)
            {
                // One query is made per campaign item.
                List list = context.CreateQuery<List>().Where(l => l.Id == item.EntityId).FirstOrDefault();
                if (list != null)
                    lists.Add(list);
            }
            
            // Recipients from all lists are concatenated without removing duplicates, so a record
            // that is in two lists receives two activities.
            IList<Entity> recipients = new List<Entity>();

            foreach (ProxyRenlaren.List list in lists)
            {
                IList<Entity> listRecipients = GetDestinataires(list, context, service);

                foreach (Entity recipient in listRecipients)
                {
                    recipients.Add(recipient);
                }
            }

            // The metadata is read once per entity type among the recipients
            IDictionary<string, IList<KeyValuePair<string, AttributeTypeCode>>> entityTypes = recipients.Select(r => r.LogicalName).Distinct().ToDictionary(n => n, n => GetEntityTypes(n, service));

            // The results keep recipient order: one SimulationResult per recipient, carrying the
            // filled body, number, field values and validity.
            IList<SimulationResult> recipientsSMS = new List<SimulationResult>();

            // -1 marks an unset SMS type on the campaign, the same convention SendSMS uses.
            int smsType = -1;
            if (campaign.renlaren_smstype != null)
                smsType = campaign.renlaren_smstype.Value;

            foreach (Entity recipient in recipients)
            {
                // The metadata lookup cannot miss, because the dictionary was built from the
                // logical names of these same recipients.
                SimulationResult smsForRecipient = SimulateSMSForDestinataire(recipient, campaign.renlaren_body, context, service, entityTypes[recipient.LogicalName], lcid, smsType);
                recipientsSMS.Add(smsForRecipient);
            }

            // Each failure adds one line ending in Environment.NewLine, so the returned text holds
            // one message per failed recipient.
            string errors = string.Empty;

            foreach (SimulationResult recipientSMS in recipientsSMS)
            {
                try
                {
                    var renlarenSMS = new renlaren_sms();
                    // The id is assigned on the client so that the state request below can
                    // reference the record as soon as it is saved.
                    renlarenSMS.Id = Guid.NewGuid();
                    // The activity is attached to the recipient record it was written for.
                    renlarenSMS.RegardingObjectId = new EntityReference() { Id = recipientSMS.Destinataire.Id, LogicalName = recipientSMS.Destinataire.LogicalName };

                    renlarenSMS.renlaren_body = recipientSMS.SMSBody;
                    renlarenSMS.renlaren_destinataire = recipientSMS.Number;
                    renlarenSMS.renlaren_sendstatus = string.Empty;
                    renlarenSMS.renlaren_status = new OptionSetValue(353770001);
                    // The subject is the first 20 characters plus "...": "Hello, your order is
                    // ready" gives "Hello, your order is..." and a short body "Hello" gives
                    // "Hello...".
                    renlarenSMS.Subject = (recipientSMS.SMSBody.Length > 20 ? recipientSMS.SMSBody.Substring(0, 20) : recipientSMS.SMSBody) + "...";
                    

                    context.AddObject(renlarenSMS);

                    // Saving inside the loop means each recipient's failure is caught on its own,
                    // and records already saved stay saved.
                    context.SaveChanges();


                    // The state change needs the record to exist, which is why it comes after
                    // SaveChanges; an exception here is collected like a save failure.
                    SetStateRequest request = new SetStateRequest();
                    request.EntityMoniker = new EntityReference() { Id = renlarenSMS.Id, LogicalName = renlarenSMS.LogicalName };
                    request.State = new OptionSetValue(1);
                    request.Status = new OptionSetValue(2);
                    // A failure for one recipient does not stop the others: its message is
                    // added to the errors returned.
                    service.Execute(request);
                }
                catch (Exception e)
                {
                    // The loop continues after a failure, so every remaining recipient is still
                    // attempted.
                    errors += e.Message + Environment.NewLine;
                }
            }

            return errors;
        }

        /// <summary>
        /// Send campaign
        /// </summary>
        /// <param name="campaignId"></param>
        /// <param name="context"></param>
        /// <param name="service"></param>
        /// <param name="simulation"></param>
        /// <param name="lcid"></param>
        /// <returns></returns>
        public static String ExecuteCampaign(Guid campaignId, OrganizationServiceContext context, IOrganizationService service, bool simulation, int lcid)
        {
            // Runs a campaign as a simulation or a real send. Both modes expand the linked lists
            // and fill every recipient's text the same way. Simulation writes a CSV of successes
            // and failures, while the real send posts batches of recipients to the gateway's parts
            // path and keeps the XML replies. The result is saved as a note on the campaign, and
            // the method always returns the XML trace, not the CSV.
            ProxyRenlaren.Campaign campaign = context.CreateQuery<ProxyRenlaren.Campaign>().Where(c => c.Id == campaignId).FirstOrDefault();

            // As in CreateSMSActivitiesFromCampaign, each campaign item's EntityId is tried as a
            // list id, and non-list items are dropped.
            IList<CampaignItem> campaignItems = context.CreateQuery<CampaignItem>().Where(i => i.CampaignId.Id == campaignId).ToList();

            IList<List> lists = new List<List>();
            foreach (CampaignItem item in campaignItems)
            {
                List list = context.CreateQuery<List>().Where(l => l.Id == item.EntityId).FirstOrDefault();
                if (list != null)
                    lists.Add(list);
            }

            // Retrieve fusion fields names from campaign
            IList<string> campaignFields = GetFusionFields(campaign.renlaren_body);

            // Recipients are concatenated across lists without removing duplicates, so a record in
            // two lists is simulated or sent twice.
            IList<Entity> recipients = new List<Entity>();

            foreach (ProxyRenlaren.List list in lists)
            {
                IList<Entity> listRecipients = GetDestinataires(list, context, service);

                foreach (Entity recipient in listRecipients)
                {
                    recipients.Add(recipient);
                }
            }

            // The metadata is read once per entity type among the recipients
            IDictionary<string, IList<KeyValuePair<string, AttributeTypeCode>>> entityTypes = recipients.Select(r => r.LogicalName).Distinct().ToDictionary(n => n, n => GetEntityTypes(n, service));

            // The results keep recipient order; the batching below relies on their positions to
            // split them into packets.
            IList<SimulationResult> recipientsSMS = new List<SimulationResult>();

            int smsType = -1;
            if (campaign.renlaren_smstype != null)
                smsType = campaign.renlaren_smstype.Value;

            foreach (Entity recipient in recipients)
            {
                // In the real send, Valid is never consulted, so every recipient goes to the
                // gateway; only the simulation reports failures.
                SimulationResult smsForRecipient = SimulateSMSForDestinataire(recipient, campaign.renlaren_body, context, service, entityTypes[recipient.LogicalName], lcid, smsType);
                recipientsSMS.Add(smsForRecipient);
            }

            // Trace receives the XML saved and returned by this method: the gateway replies in a
            // real send, or the simulation summary.
            string Trace = string.Empty;

            StringBuilder results = new StringBuilder();

            // The header columns are separated by ";", matching the lines written in the
            // simulation branch, where the detail column holds the validation message.
            if (lcid == 1036)
                results.AppendLine("STATUT;DETAIL;NUMERO;SMS");
            else
                results.AppendLine("STATUS;DETAIL;NUMBER;MESSAGE");
            
            if (!simulation)
            {
                // resultsSMSParts accumulates every batch reply, while resultsSMSPartsTemp is
                // reloaded to parse each reply in turn.
                XmlDocument resultsSMSParts = new XmlDocument();
                XmlDocument resultsSMSPartsTemp = new XmlDocument();

                XmlElement el = resultsSMSParts.CreateElement(string.Empty, "Results", string.Empty);
                resultsSMSParts.AppendChild(el);

                #region send form renlaren
                // Recipients are sent by packets of 400 per request
                int packetSMS = 400;

                // ConfigData provides the gateway domain, parts path and port used by each batch
                // send.
                ConfigData configData = new ConfigData(context);

                // The campaign owner's values for login and key take precedence over the first
                // configuration record, as in SendSMS.
                var configuration = context.CreateQuery<renlaren_configuration>().Select(c => c).FirstOrDefault();
                var user = context.CreateQuery<SystemUser>().Where(u => u.Id == campaign.OwnerId.Id).FirstOrDefault();
                string userId = string.Empty;
                if (!string.IsNullOrEmpty(user.renlaren_id))
                    userId = user.renlaren_id;
                else if (!string.IsNullOrEmpty(configuration.renlaren_id))
                    userId = configuration.renlaren_id;
                // Unlike SendSMS, an absent key does not stop the send here; apiKey simply stays
                // empty.
                string apiKey = string.Empty;
                if (!string.IsNullOrEmpty(user.renlaren_apikey))
                    apiKey = user.renlaren_apikey;
                else if (!string.IsNullOrEmpty(configuration.renlaren_apikey))
                    apiKey = configuration.renlaren_apikey;

                string campaignBody = campaign.renlaren_body;
                // A campaign with ActualStart gets mode "2" and that date, otherwise mode "1";
                // DateTime.MinValue serves as the "no date" marker tested in the packet loop.
                string modeMsg = campaign.ActualStart.HasValue ? "2" : "1";
                var datetime = campaign.ActualStart.HasValue ? campaign.ActualStart.Value : DateTime.MinValue;
                // The transmission type, request mode, request id and sender msisdn are the same
                // fixed values for every packet.
                var transmissionTypes = "XXX";
                string sender = campaign.renlaren_sender;
                string modeTrans = "real";
                string fromMsg = string.Empty;
                string localRef = string.Empty;
                // The campaign id serves as the batch id, built the same way as in
                // ExecuteCampaignAction, so later batch actions can address this send.
                string batchCode = HttpUtility.UrlEncode(campaign.Id.ToString().Replace("{", "").Replace("}", ""));

                IList<SMS> allSMSs = new List<SMS>();
                IList<string> allTels = new List<string>();
                IList<string> allFirstName = new List<string>();
                IList<string> allLastName = new List<string>();
                IList<string> allField1 = new List<string>();
                IList<string> allField2 = new List<string>();
                IList<string> allField3 = new List<string>();

                // The packet count is recipients divided by 400, rounded up: 0 recipients give 0
                // packets, so nothing is sent and Results stays empty; 400 give 1; 401 give 2; 850
                // give 3. Convert.ToInt16 throws OverflowException above 32767 packets.
                decimal convDec = Math.Ceiling(Convert.ToDecimal(recipientsSMS.Count()) / Convert.ToDecimal(packetSMS));
                int packetCount = Convert.ToInt16(convDec);

                // An empty name means the corresponding numbered slot is unused and its
                // per-recipient array stays empty.
                string smsFields1Name = string.Empty;
                string smsFields2Name = string.Empty;
                string smsFields3Name = string.Empty;

                // Each name is listed once; lastname/firstname are taken out, having their own
                // gateway placeholders ({nom}, {prenom}). The first three other distinct
                // bracketed names found in the body are mapped to {ch1}..{ch3}. Any further fields
                // stay as literal [name] text in the body.
                campaignFields.Remove("lastname");
                // Example: for "Hi [firstname], [city] [zip] [city]" the remaining names are city
                // and zip, so [city] becomes {ch1} everywhere, [zip] becomes {ch2}, and
                // [firstname] becomes {prenom} below.
                campaignFields.Remove("firstname");

                // Each Replace swaps every occurrence of that bracketed name in the shared body,
                // which is sent once per packet with the slot tokens in place of the values.
                if (campaignFields.Count > 0)
                {
                    smsFields1Name = campaignFields[0];
                    campaignBody = campaignBody.Replace("[" + smsFields1Name + "]", "{ch1}");
                }
                if (campaignFields.Count > 1)
                {
                    smsFields2Name = campaignFields[1];
                    campaignBody = campaignBody.Replace("[" + smsFields2Name + "]", "{ch2}");
                }
                if (campaignFields.Count > 2)
                {
                    smsFields3Name = campaignFields[2];
                    campaignBody = campaignBody.Replace("[" + smsFields3Name + "]", "{ch3}");
                }

                // These two replacements run unconditionally and do nothing when the body lacks
                // the names.
                campaignBody = campaignBody.Replace("[lastname]", "{nom}");
                campaignBody = campaignBody.Replace("[firstname]", "{prenom}");

                // Each packet gets its own SMS object carrying the same shared settings and its
                // own slice of recipients.
                for (int k = 0; k < packetCount; k++)
                {
                    // A fresh request object per packet keeps recipient arrays from one packet out
                    // of the next.
                    SMS sms = new SMS();
                    sms.set_user_login(HttpUtility.UrlEncode(userId));
                    sms.set_api_key(apiKey);
                    sms.set_sms_text(HttpUtility.UrlEncode(campaignBody));
                    sms.set_sms_mode(modeMsg);
                    if (datetime != DateTime.MinValue)
                        sms.set_sending_date(datetime);
                    sms.set_sms_type(transmissionTypes);
                    sms.set_sms_sender(sender);
                    sms.set_request_mode(modeTrans);
                    sms.set_request_id(localRef);
                    sms.set_msisdn_sender(fromMsg);
                    sms.set_user_batch_id(batchCode);

                    // The per-packet lists are recreated at each iteration, so each packet carries
                    // only its own recipients.
                    allTels = new List<string>();
                    allFirstName = new List<string>();
                    allLastName = new List<string>();
                    allField1 = new List<string>();
                    allField2 = new List<string>();
                    allField3 = new List<string>();

                    // Packet k covers positions k*400 through k*400+399; with 850 recipients the
                    // last packet, k=2, covers 800 to 849 and stops at the break.
                    for (int j = k * packetSMS; j < (k * packetSMS) + packetSMS; j++)
                    {                            
                        if (j >= recipientsSMS.Count())
                        {
                            break;
                        }
                        allTels.Add(HttpUtility.UrlEncode(recipientsSMS[j].Number));
                        // Every recipient's Fields holds one entry per bracketed name in the same
                        // body, so first names, last names and slot values are either added for
                        // all recipients or for none. The arrays therefore stay aligned position
                        // by position with allTels.
                        if (recipientsSMS[j].Fields.Where(f => f.Key == "firstname").Count() > 0)
                            allFirstName.Add(HttpUtility.UrlEncode(recipientsSMS[j].Fields.Where(f => f.Key == "firstname").First().Value));
                        if (recipientsSMS[j].Fields.Where(f => f.Key == "lastname").Count() > 0)
                            allLastName.Add(HttpUtility.UrlEncode(recipientsSMS[j].Fields.Where(f => f.Key == "lastname").First().Value));                            
                        // First() cannot miss, because smsFields1Name came from this same body and
                        // every recipient's Fields has an entry for each bracketed name in it,
                        // even an empty one.
                        if (smsFields1Name != string.Empty)
                            allField1.Add(HttpUtility.UrlEncode(recipientsSMS[j].Fields.Where(f => f.Key == smsFields1Name).First().Value));
                        if (smsFields2Name != string.Empty)
                            allField2.Add(HttpUtility.UrlEncode(recipientsSMS[j].Fields.Where(f => f.Key == smsFields2Name).First().Value));
                        if (smsFields3Name != string.Empty)
                            allField3.Add(HttpUtility.UrlEncode(recipientsSMS[j].Fields.Where(f => f.Key == smsFields3Name).First().Value));
                    }
                    
                    sms.set_sms_recipients(allTels.ToArray());
                    sms.set_recipients_first_names(allFirstName.ToArray());
                    sms.set_recipients_last_names(allLastName.ToArray());
                    sms.set_sms_fields_1(allField1.ToArray());
                    sms.set_sms_fields_2(allField2.ToArray());
                    sms.set_sms_fields_3(allField3.ToArray());
                    // Only the last packet is flagged: with 3 packets, only k=2 calls
                    // set_finished.
                    if (k == packetCount - 1)
                        sms.set_finished(true);

                    allSMSs.Add(sms);
                }                    

                //Send sms in Renlaren
                string proxyUsed = configuration.renlaren_proxy;
                string result = string.Empty;

                foreach (SMS oneSMS in allSMSs)
                {
                    // Batches go to the parts path using the configuration record's proxy, one
                    // request per packet in order.
                    result = oneSMS.send(configData.DOMAIN, configData.PATH_SMS_PARTS, configData.PORT, proxyUsed);
                    // Each gateway response is parsed and its first renlaren element is copied
                    // under one Results root. The saved trace therefore holds one renlaren element
                    // per batch, in sending order. A response that isn't XML throws and stops any
                    // remaining batches from being sent.
                    resultsSMSPartsTemp.LoadXml(result);
                    // ImportNode with deep set to true copies the reply element and its children
                    // into resultsSMSParts, because a node that belongs to another XmlDocument
                    // cannot be appended directly.
                    XmlNode el2 = resultsSMSParts.ImportNode(resultsSMSPartsTemp.GetElementsByTagName("renlaren")[0], true);
                    resultsSMSParts.GetElementsByTagName("Results")[0].AppendChild(el2);
                }

                // The trace holds the Results root with one copied reply per batch.
                Trace = resultsSMSParts.OuterXml;
                #endregion
            }

            if (simulation)
            {
                #region Simulation
                StringBuilder resultsBuffer = new StringBuilder();                

                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement(string.Empty, "simulationResult", string.Empty);
                // totalSmsCount counts recipients, which equals the number of results, since one
                // result is built per recipient.
                root.SetAttribute("totalSmsCount", recipients.Count().ToString());
                doc.AppendChild(root);

                // smsErrors receives one smsError child per invalid recipient; valid recipients
                // appear only in the CSV.
                XmlElement errors = doc.CreateElement(string.Empty, "smsErrors", string.Empty);
                root.AppendChild(errors);

                int errorCount = 0;
                int successCount = 0;
                
                foreach (SimulationResult recipientSMS in recipientsSMS)
                {
                    if (!recipientSMS.Valid)
                    {
                        errorCount++;

                        XmlElement error = doc.CreateElement(string.Empty, "smsError", string.Empty);
                        errors.AppendChild(error);

                        XmlElement name = doc.CreateElement(string.Empty, "name", string.Empty);
                        // CDATA sections keep names, numbers and texts containing "<" or "&"
                        // readable without entity escaping.
                        name.AppendChild(doc.CreateCDataSection(recipientSMS.Name));
                        error.AppendChild(name);

                        XmlElement number = doc.CreateElement(string.Empty, "number", string.Empty);
                        number.AppendChild(doc.CreateCDataSection(recipientSMS.Number));
                        error.AppendChild(number);

                        XmlElement message = doc.CreateElement(string.Empty, "message", string.Empty);
                        message.AppendChild(doc.CreateCDataSection(recipientSMS.Message));
                        error.AppendChild(message);

                        XmlElement body = doc.CreateElement(string.Empty, "smsBody", string.Empty);
                        body.AppendChild(doc.CreateCDataSection(recipientSMS.SMSBody));
                        error.AppendChild(body);

                        // Example: number "0612345678" with body "Hi Ann" and a non-1036 lcid
                        // writes "ERROR;Number must be in international format;0612345678;Hi Ann".
                        if (lcid == 1036)
                            resultsBuffer.AppendLine(string.Format("ECHEC;{0};{1};{2}", recipientSMS.Message, recipientSMS.Number, recipientSMS.SMSBody));
                        else
                            resultsBuffer.AppendLine(string.Format("ERROR;{0};{1};{2}", recipientSMS.Message, recipientSMS.Number, recipientSMS.SMSBody));
                    }
                    else
                    {
                        // Success lines leave the detail column empty, for example
                        // "SUCCESS;;+33612345678;Hi Ann".
                        successCount++;
                        if (lcid == 1036)
                            resultsBuffer.AppendLine(string.Format("SUCCES;;{0};{1}", recipientSMS.Number, recipientSMS.SMSBody));
                        else
                            resultsBuffer.AppendLine(string.Format("SUCCESS;;{0};{1}", recipientSMS.Number, recipientSMS.SMSBody));
                    }
                }

                // The counts are set after the loop; errorCount plus successCount always equals
                // totalSmsCount.
                root.SetAttribute("errorCount", errorCount.ToString());
                root.SetAttribute("successCount", successCount.ToString());

                // The CSV rows follow the single header line written above.
                results.Append(resultsBuffer);
                               
                // In simulation the returned trace is the XML summary, while the note stores the
                // CSV instead.
                Trace = doc.OuterXml;
                #endregion
            }

            ProxyRenlaren.Annotation note = new ProxyRenlaren.Annotation();

            // The note holds the CSV in a simulation and the XML trace in a real send.
            string contentCampaign = Trace;
            if (simulation)
                contentCampaign = results.ToString();

            // The content is encoded as UTF-8 bytes and then base64, because DocumentBody takes
            // the file content as a base64 string.
            byte[] bytearr = Encoding.UTF8.GetBytes(contentCampaign);
            string fileCompleteBase64 = Convert.ToBase64String(bytearr);

            note.Id = Guid.NewGuid();
            // The note is attached to the campaign by reference, and its type code is set to the
            // campaign's logical name.
            note.ObjectId = new EntityReference() { Id = campaign.Id, LogicalName = campaign.LogicalName };
            note.ObjectTypeCode = campaign.LogicalName;

            // The subject carries DateTime.Now in the server's local time and current culture, so
            // successive runs get distinct subjects.
            if (simulation)
                note.Subject = (lcid == 1036 ? "Résumé de la simulation (" + DateTime.Now.ToString() + ")" : "Simulation summary (" + DateTime.Now.ToString() + ")");
            else
                note.Subject = (lcid == 1036 ? "Résumé de la transmission (" + DateTime.Now.ToString() + ")" : "Transmission summary (" + DateTime.Now.ToString() + ")");

            note.DocumentBody = fileCompleteBase64;

            // The filename and MIME type follow the content: a .csv file with text/csv in
            // simulation, a .xml file with text/xml otherwise.
            if (simulation)
            {
                if (lcid == 1036)
                    note.Attributes["filename"] = "resume.csv";
                else
                    note.Attributes["filename"] = "summary.csv";
                note.MimeType = "text/csv";
            }
            else
            {
                note.MimeType = "text/xml";
                if (lcid == 1036)
                    note.Attributes["filename"] = "resume.xml";
                else
                    note.Attributes["filename"] = "summary.xml";
            }

            // The note is saved after the gateway sends have already happened, so a failure here
            // throws even though the messages went out.
            context.AddObject(note);
            context.SaveChanges();            

            return Trace;
        }

        /// <summary>
        /// Posts one batch-level action for a campaign to the gateway's batch path and returns the
        /// raw reply. The campaign id is passed as the batch id, formatted as in ExecuteCampaign.
        /// The result is the literal "empty" when no configuration record exists, and the action
        /// string is passed through unchanged.
        /// </summary>
        public static String ExecuteCampaignAction(Guid campaignId, string action, OrganizationServiceContext context, IOrganizationService service)
        {
            var configuration = context.CreateQuery<renlaren_configuration>().Select(c => c).FirstOrDefault();
            var campaign = context.CreateQuery<ProxyRenlaren.Campaign>().Where(c => c.Id == campaignId).FirstOrDefault();
            // The owner's login and key take precedence over the configuration record's values, as
            // in the other send paths.
            var user = context.CreateQuery<SystemUser>().Where(u => u.Id == campaign.OwnerId.Id).FirstOrDefault();
            var configData = new ConfigData(context);

            string sendResults = "empty";

            if (configuration != null)
            {
                var sms = new SMS();
                string userId = string.Empty;
                if (!string.IsNullOrEmpty(user.renlaren_id))
                    userId = user.renlaren_id;
                else if (!string.IsNullOrEmpty(configuration.renlaren_id))
                    userId = configuration.renlaren_id;
                sms.set_user_login(HttpUtility.UrlEncode(userId));
                // When the owner has no key, the configuration key is used whether or not it is
                // empty.
                if (!string.IsNullOrEmpty(user.renlaren_apikey))
                    sms.set_api_key(user.renlaren_apikey);
                else
                    sms.set_api_key(configuration.renlaren_apikey);
                sms.set_action(action);
                sms.set_user_batch_id(HttpUtility.UrlEncode(campaignId.ToString().Replace("{", "").Replace("}", "")));

                // This path takes its proxy from ConfigData, unlike the other sends, which take it
                // from the configuration record.
                sendResults = sms.send(configData.DOMAIN, configData.PATH_BATCH, configData.PORT, configData.PROXY);
            }

            return sendResults;
        }

        /// <summary>
        /// Returns the list of filling fields (fields delimited with [ ])
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static IList<string> GetFusionFields(string text)
        {
            // Returns the distinct bracketed names in order of first appearance, so "[a] [b] [a]"
            // gives a and b. ExecuteCampaign relies on this order to map the first three names to
            // {ch1}..{ch3}. Null or empty text gives an empty list.
            IList<string> fusionFields = new List<string>();

            if (!string.IsNullOrEmpty(text))
            {
                Regex re = new Regex(@"\[(.*?)\]");
                string fieldName;
                foreach (Match m in re.Matches(text))
                {
                    fieldName = m.ToString().Replace("[", "").Replace("]", "");
                    if (!fusionFields.Contains(fieldName))
                        fusionFields.Add(fieldName);
                }
            }

            return fusionFields;
        }

        private static SimulationResult SimulateSMSForDestinataire(Entity destinataire, string modeleText, OrganizationServiceContext context, IOrganizationService service, IList<KeyValuePair<string, AttributeTypeCode>> entityTypes, int lcid, int smsType)
        {
            // Builds one recipient's result: display name, mobile number, filled text, every field
            // value, and validity with messages. Fields holds one entry per bracketed match,
            // including repeats and empty values, which ExecuteCampaign relies on when it looks
            // fields up by name.
            SimulationResult result = new SimulationResult();

            result.Destinataire = destinataire;
            // Records without a fullname attribute are labelled "Not found" in the simulation
            // report.
            result.Name = destinataire.Attributes.Contains("fullname") ? destinataire.Attributes["fullname"].ToString() : "Not found";
            result.Valid = true;

            // The number lookup costs one or two queries per recipient, depending on its entity
            // type.
            result.Number = GetNumber(destinataire.Id, destinataire.LogicalName, context);

            string campaignBody = modeleText;

            // Retrieve values of the fusion fields used 
            IList<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

            // With a null or empty template, Fields stays empty, the body stays null or empty, and
            // MessageValidation reports an empty SMS.
            if (!string.IsNullOrEmpty(modeleText))
            {
                Regex re = new Regex(@"\[(.*?)\]");                

                foreach (Match m in re.Matches(modeleText))
                {
                    AttributeTypeCode? type = null;
                    string fieldName = string.Empty;
                    string fieldValue = string.Empty;

                    fieldName = m.ToString().Replace("[", "").Replace("]", "");
                    // An attribute missing from the record, or with no metadata entry, gives an
                    // empty value, so its placeholder disappears from the text.
                    if (destinataire.Attributes.Contains(fieldName))
                    {
                        if (entityTypes.Where(e => e.Key == fieldName).Count() > 0)
                        {
                            type = entityTypes.Where(e => e.Key == fieldName).First().Value;
                            if (type.HasValue)
                                fieldValue = GetFieldValue(fieldName, type.Value, destinataire);
                        }
                    }
                    fields.Add(new KeyValuePair<string, string>(fieldName, fieldValue));
                }                
            }

            result.Fields = fields;

            foreach (KeyValuePair<string, string> fieldPair in fields)
            {
                // Each Replace covers every occurrence; repeated names simply find nothing left on
                // later passes.
                campaignBody = campaignBody.Replace("[" + fieldPair.Key + "]", fieldPair.Value);
            }

            result.SMSBody = campaignBody;

            // Validation
            string numberValidation = NumberValidation(result.Number, lcid);
            // The text check is skipped for a null number, where its prefix test would throw; an
            // empty-string number still reaches it safely.
            string messageValidation = result.Number != null? MessageValidation(result.SMSBody, result.Number, lcid, smsType) : null;

            // Messages are joined with no separator: for "0612345678" and a 500-character body
            // with a non-1036 lcid, Message becomes "Number must be in international formatMessage
            // cannot exceed 459 characters.".
            if (!string.IsNullOrEmpty(numberValidation))
            {
                result.Valid = false;
                result.Message += numberValidation;
            }

            if (!string.IsNullOrEmpty(messageValidation))
            {
                result.Valid = false;
                result.Message += messageValidation;
            }

            return result;
        }

        public static IList<Entity> GetDestinataires(ProxyRenlaren.List list, OrganizationServiceContext context, IOrganizationService service)
        {
            IList<Entity> destinataires = new List<Entity>();

            // A dynamic list (one with a fetch query) is run live, page by page until the last. A
            // static list loads each member with all columns, one request per member.
            if (list.Query != null)
            {
                // The list's query is loaded as FetchXML so paging attributes can be set on its
                // root element. The results carry only the columns that query selects, so other
                // bracketed fields fill as empty.
                XmlDocument fetch = new XmlDocument();
                fetch.LoadXml(list.Query);
                EntityCollection results;
                int page = 1;
                do
                {
                    // The post-increment sends page 1 first and then 2, 3 and so on until the
                    // service reports no more records.
                    fetch.DocumentElement.SetAttribute("page", (page++).ToString());
                    results = service.RetrieveMultiple(new FetchExpression(fetch.OuterXml));
                    foreach (Entity e in results.Entities)
                    {
                        destinataires.Add(e);
                    }
                    // The paging cookie from each response is passed into the next request when
                    // the service supplies one.
                    if (results.PagingCookie != null)
                        fetch.DocumentElement.SetAttribute("paging-cookie", results.PagingCookie);
                } while (results.MoreRecords);
            }
            else
            {
                // Static lists are read through their member rows, and each member is then
                // retrieved separately with all columns, so every attribute is available for
                // placeholders.
                IList<ProxyRenlaren.ListMember> listMembers = context.CreateQuery<ProxyRenlaren.ListMember>().Where(l => l.ListId.Id == list.Id).ToList();
                if (listMembers != null)
                {
                    foreach (ListMember member in listMembers)
                    {
                        var destinataire = service.Retrieve(member.EntityId.LogicalName, member.EntityId.Id, new ColumnSet(true));
                        destinataires.Add(destinataire);
                    }
                }
            }

            return destinataires;
        }

        /// <summary>
        /// Classifies a campaign's audience from the member types of its linked lists and returns
        /// an option value as a string. With no lists the result is "353770003", and with two or
        /// more distinct member types it is "353770004". A single type maps 1, 2 and 4 to
        /// "353770002", "353770001" and "353770003", and any other value, including an unset type,
        /// to "353770005". For example, two lists of type 2 give "353770001".
        /// </summary>
        public static string GetTargetType(Guid campaignId, OrganizationServiceContext context)
        {
            // Items are matched by campaign id, and each item's EntityId is then tried as a list
            // id, the same expansion the send paths use.
            IList<CampaignItem> campaignItems = context.CreateQuery<CampaignItem>().Where(i => i.CampaignId.Id == campaignId).ToList();

            IList<ProxyRenlaren.List> lists = new List<ProxyRenlaren.List>();
            foreach (CampaignItem item in campaignItems)
            {
                var list = context.CreateQuery<ProxyRenlaren.List>().Where(l => l.Id == item.EntityId).FirstOrDefault();
                if (list != null)
                    lists.Add(list);
            }

            IList<int> memberTypes = new List<int>();

            if (lists.Count() == 0)
                return "353770003";

            foreach (ProxyRenlaren.List list in lists)
            {
                // Each distinct member type is recorded once, so several lists of one type still
                // count as a single type.
                if (list.MemberType.HasValue && !memberTypes.Contains(list.MemberType.Value))
                    memberTypes.Add(list.MemberType.Value);
            }

            if (memberTypes.Count > 1)
                return "353770004";
            else
            {
                // When lists exist but none has a member type, the type is unknown (0).
                switch (memberTypes.FirstOrDefault())
                {
                    case 1:
                        return "353770002";
                    case 2:
                        return "353770001";
                    case 4:
                        return "353770003";
                    default :
                        return "353770005";
                }
            }
        }

        /// <summary>
        /// Returns the calling user's UI language id, the kind of value the other methods compare
        /// with 1036, in two requests: WhoAmI yields the user id, and the user settings request
        /// reads uilanguageid for that user.
        /// </summary>
        public static int GetLocId(IOrganizationService service)
        {
            WhoAmIRequest WhoAmI = new WhoAmIRequest();
            WhoAmIResponse response = (WhoAmIResponse)service.Execute(WhoAmI);

            RetrieveUserSettingsSystemUserRequest usSettings = new RetrieveUserSettingsSystemUserRequest();
            usSettings.EntityId = response.UserId;
            Microsoft.Xrm.Sdk.Query.ColumnSet userSetting = new ColumnSet();
            userSetting.AddColumn("uilanguageid");
            usSettings.ColumnSet = userSetting;

            RetrieveUserSettingsSystemUserResponse retrieveUserPreferencesSystemUserResponse = (RetrieveUserSettingsSystemUserResponse)service.Execute(usSettings);
            Entity preferenceResult = retrieveUserPreferencesSystemUserResponse.Entity;
            // The settings attribute is read with the indexer, so a response without uilanguageid
            // throws instead of falling back to a default.
            string locIdStr = preferenceResult.Attributes["uilanguageid"].ToString();

            // The value is converted to its string form and parsed back to an int.
            int locId = int.Parse(locIdStr);

            return locId;
        }
    }
}
