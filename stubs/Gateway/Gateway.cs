// Stand-in for the Renlaren SMS gateway, which can't be had here. It keeps one account (login, API
// key, credit), a price per recipient and the campaigns it collected, answers as the gateway
// protocol says (XML <renlaren> with <error_code>, <credit>, <cost>) and prints each message that it
// delivers. Clients reach it as their HTTP proxy, so it serves the gateway's paths whatever the host.
//   dotnet run --project stubs/Gateway -- PORT LOGIN APIKEY CREDIT
using System.Globalization;

public class Gateway
{
    public const decimal PricePerRecipient = 0.065m;

    /// <summary>The campaign text's placeholders and the list that fills each, one value per recipient.</summary>
    private static readonly (string Name, string Field)[] Placeholders =
    {
        ("{nom}", "recipients_last_names"),
        ("{prenom}", "recipients_first_names"),
        ("{ch1}", "sms_fields_1"),
        ("{ch2}", "sms_fields_2"),
        ("{ch3}", "sms_fields_3"),
    };

    private readonly string login;
    private readonly string apiKey;
    private readonly Dictionary<string, Campaign> campaigns = new Dictionary<string, Campaign>();

    public decimal Credit { get; private set; }

    /// <summary>Each message delivered, as "number: text".</summary>
    public List<string> Delivered { get; } = new List<string>();

    private class Campaign
    {
        public List<IFormCollection> Parts = new List<IFormCollection>();
        public bool Finished;
        public bool Sent;
    }

    public Gateway(string login, string apiKey, decimal credit)
    {
        this.login = login;
        this.apiKey = apiKey;
        Credit = credit;
    }

    public static void Main(string[] args)
    {
        WebApplication app = new Gateway(args[1], args[2], decimal.Parse(args[3], CultureInfo.InvariantCulture)).Start(int.Parse(args[0]));
        Console.WriteLine("Gateway listening on http://127.0.0.1:" + args[0]);
        app.WaitForShutdown();
    }

    /// <summary>Starts the gateway on 127.0.0.1:port and returns it running.</summary>
    public WebApplication Start(int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        WebApplication app = builder.Build();
        app.MapPost("/api/balance", (HttpRequest request) => Reply(Balance(request.Form)));
        app.MapPost("/api/sms", (HttpRequest request) => Reply(SendOne(request.Form)));
        app.MapPost("/api/sms/parts", (HttpRequest request) => Reply(CollectPart(request.Form)));
        app.MapPost("/api/batch", (HttpRequest request) => Reply(Batch(request.Form)));
        app.Start();
        return app;
    }

    private IResult Reply(string body)
    {
        return Results.Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?><renlaren>" + body + "</renlaren>", "text/xml");
    }

    private static string Code(string code, string more = "")
    {
        return "<error_code>" + code + "</error_code>" + more;
    }

    private static string Cost(decimal cost)
    {
        return "<cost>" + cost.ToString("0.000", CultureInfo.InvariantCulture) + "</cost>";
    }

    private bool Authenticated(IFormCollection form)
    {
        return form["user_login"] == login && form["api_key"] == apiKey;
    }

    private static string[] List(IFormCollection form, string name)
    {
        return string.IsNullOrEmpty(form[name]) ? new string[0] : form[name].ToString().Split(',');
    }

    private static string Missing(IFormCollection form)
    {
        if (string.IsNullOrEmpty(form["sms_text"])) return "107";
        if (string.IsNullOrEmpty(form["sms_recipients"])) return "110";
        if (string.IsNullOrEmpty(form["sms_type"])) return "112";
        return null;
    }

    public string Balance(IFormCollection form)
    {
        lock (this)
        {
            if (!Authenticated(form)) return Code("101");
            return Code("000", "<credit>" + Credit.ToString("0.000", CultureInfo.InvariantCulture) + "</credit>");
        }
    }

    public string SendOne(IFormCollection form)
    {
        lock (this)
        {
            if (!Authenticated(form)) return Code("101");
            string missing = Missing(form);
            if (missing != null) return Code(missing);
            string[] recipients = List(form, "sms_recipients");
            decimal cost = recipients.Length * PricePerRecipient;
            if (cost > Credit) return Code("104");
            Credit -= cost;
            foreach (string number in recipients)
                Deliver(number, form["sms_text"]);
            return Code("000", Cost(cost));
        }
    }

    public string CollectPart(IFormCollection form)
    {
        lock (this)
        {
            if (!Authenticated(form)) return Code("101");
            string missing = Missing(form);
            if (missing != null) return Code(missing);
            string batch = form["user_batch_id"];
            // A part after the last one starts the campaign anew.
            if (!campaigns.TryGetValue(batch, out Campaign campaign) || campaign.Finished)
                campaigns[batch] = campaign = new Campaign();
            campaign.Parts.Add(form);
            campaign.Finished = form["finished"] == "1";
            return Code("000", Cost(List(form, "sms_recipients").Length * PricePerRecipient));
        }
    }

    public string Batch(IFormCollection form)
    {
        lock (this)
        {
            if (!Authenticated(form)) return Code("101");
            if (!campaigns.TryGetValue(form["user_batch_id"].ToString(), out Campaign campaign)) return Code("131");
            if (campaign.Sent) return Code("132");
            if (!campaign.Finished) return Code("130");
            decimal cost = campaign.Parts.Sum(p => List(p, "sms_recipients").Length) * PricePerRecipient;
            if (form["action"] != "send") return Code("000", Cost(cost));
            if (cost > Credit) return Code("104");
            Credit -= cost;
            campaign.Sent = true;
            foreach (IFormCollection part in campaign.Parts)
            {
                string[] numbers = List(part, "sms_recipients");
                string[][] fields = Placeholders.Select(p => List(part, p.Field)).ToArray();
                for (int i = 0; i < numbers.Length; i++)
                {
                    string text = part["sms_text"];
                    for (int f = 0; f < Placeholders.Length; f++)
                        text = text.Replace(Placeholders[f].Name, i < fields[f].Length ? fields[f][i] : string.Empty);
                    Deliver(numbers[i], text);
                }
            }
            return Code("000", Cost(cost));
        }
    }

    private void Deliver(string number, string text)
    {
        Delivered.Add(number + ": " + text);
        Console.WriteLine("SMS to " + number + ": " + text);
    }
}
