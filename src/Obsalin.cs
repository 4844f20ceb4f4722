using System.Text;
using Newtonsoft.Json;
using PrepareResponse;
using Serilog;

namespace PrepareResponse
{
    public class Response
    {
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        public string Output { get; set; }
    }
}

namespace Obsalin
{
    public class AxInbox
    {
        public delegate Task BotProcess(long accountId, string fromId, string fromName, string text);

        public BotProcess botProcess;
    }

    /// <summary>
    /// Hands buyers' texts to the account's bot engine. The engine answers through the manager, as a
    /// RabbitMsg whose Source is "BotpressCloud".
    /// </summary>
    public class Chatbot
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly string name, engine, endpoint, channel, username, password, options, accountChannel;

        public Chatbot(string name, string engine, string endpoint, string channel, string username, string password, string options, string accountChannel)
        {
            this.name = name;
            this.engine = engine;
            this.endpoint = endpoint;
            this.channel = channel;
            this.username = username;
            this.password = password;
            this.options = options;
            this.accountChannel = accountChannel;
        }

        public Task<Response> BotInit()
        {
            if (engine != "BotpressCloud")
            {
                return Task.FromResult(new Response() { IsError = true, ErrMsg = $"Bot {name}: engine '{engine}' is not supported" });
            }
            if (string.IsNullOrEmpty(endpoint))
            {
                return Task.FromResult(new Response() { IsError = true, ErrMsg = $"Bot {name}: no endpoint" });
            }
            return Task.FromResult(new Response() { Output = $"Bot {name} is ready" });
        }

        public async Task BotProcess(long accountId, string fromId, string fromName, string text)
        {
            var Step = 0;
            try
            {
                var body = JsonConvert.SerializeObject(new { accountId, userId = fromId, userName = fromName, text, channel, accountChannel, username, password, options });
                Step = 1;
                var rs = await http.PostAsync(endpoint, new StringContent(body, Encoding.UTF8, "application/json"));
                Step = 2;
                rs.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Log.Error($"BotProcess step {Step}: {ex.Message}");
            }
        }
    }
}
