/*
 * Collects gateway form fields in one dictionary through the set_ methods, and posts all of them
 * in a single blocking HTTP call when send or getBalance is called. Fields stay after a post, so
 * reusing an instance sends every earlier value again unless it is overwritten. Nothing removes a
 * field.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Renlaren
{
    /// <summary>
    /// Client of the Renlaren gateway. Each setter sets one form field, named as the setter without
    /// "set_" (setting it again replaces it); lists are joined with commas and values go as the
    /// caller gives them. send and getBalance post the form and return the gateway's reply.
    /// </summary>
    public class SMS
    {
        private readonly IDictionary<String, String> fields = new Dictionary<String, String>();

        private void Set(String name, String value)
        {
            fields[name] = value;
        }

        public void set_user_login(String value) { Set("user_login", value); }
        public void set_api_key(String value) { Set("api_key", value); }
        public void set_sms_text(String value) { Set("sms_text", value); }
        public void set_sms_recipients(String[] values) { Set("sms_recipients", String.Join(",", values)); }
        public void set_sms_type(String value) { Set("sms_type", value); }
        public void set_sms_sender(String value) { Set("sms_sender", value); }
        public void set_sms_mode(String value) { Set("sms_mode", value); }
        /// <summary>
        /// The "s" format gives yyyy-MM-ddTHH:mm:ss with no time zone, so the DateTime's Kind is
        /// not sent.
        /// </summary>
        public void set_sending_date(DateTime value) { Set("sending_date", value.ToString("s")); }
        public void set_request_mode(String value) { Set("request_mode", value); }
        public void set_request_id(String value) { Set("request_id", value); }
        public void set_msisdn_sender(String value) { Set("msisdn_sender", value); }
        public void set_user_batch_id(String value) { Set("user_batch_id", value); }
        public void set_recipients_first_names(String[] values) { Set("recipients_first_names", String.Join(",", values)); }
        public void set_recipients_last_names(String[] values) { Set("recipients_last_names", String.Join(",", values)); }
        public void set_sms_fields_1(String[] values) { Set("sms_fields_1", String.Join(",", values)); }
        public void set_sms_fields_2(String[] values) { Set("sms_fields_2", String.Join(",", values)); }
        public void set_sms_fields_3(String[] values) { Set("sms_fields_3", String.Join(",", values)); }
        /// <summary>
        /// Always sets 1, and only a new instance leaves the field out.
        /// </summary>
        public void set_transactional() { Set("transactional", "1"); }
        public void set_finished(bool value) { Set("finished", value ? "1" : "0"); }
        public void set_action(String value) { Set("action", value); }

        /// <summary>
        /// send and getBalance post in exactly the same way; which gateway operation runs depends
        /// only on the path given and on the fields set.
        /// </summary>
        public String send(String domain, String path, int port, String proxy)
        {
            return Post(domain, path, port, proxy);
        }

        public String getBalance(String domain, String path, int port, String proxy)
        {
            return Post(domain, path, port, proxy);
        }

        private String Post(String domain, String path, int port, String proxy)
        {
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<String, String> field in fields)
            {
                // The separator goes before every field but the first, so fields a=1 and b=2 give
                // a=1&b=2.
                if (body.Length > 0)
                    body.Append('&');
                body.Append(field.Key).Append('=').Append(field.Value);
            }

            HttpClientHandler handler = new HttpClientHandler();
            // With a null or empty proxy, the handler keeps its default proxy settings.
            if (!String.IsNullOrEmpty(proxy))
            {
                handler.Proxy = new WebProxy(proxy);
                handler.UseProxy = true;
            }

            using (HttpClient client = new HttpClient(handler))
            {
                StringContent content = new StringContent(body.ToString(), Encoding.UTF8, "application/x-www-form-urlencoded");
                // path is appended right after the port, so it must start with '/'. The call
                // blocks until the response arrives.
                HttpResponseMessage response = client.PostAsync("http://" + domain + ":" + port + path, content).GetAwaiter().GetResult();
                // The body is returned whatever the HTTP status, so callers judge success from the
                // reply text. Disposing the client also disposes the handler.
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
