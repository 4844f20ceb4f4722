using System.Net;
using System.Net.Mail;
using System.Threading.Channels;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// The manager's shared state. The init reply fills these fields by name.
    /// </summary>
    public static class ChatM
    {
        public static List<Account> Accounts;
        public static Config Cfg;
        public static ApiSession ApiSession;
        public static User CurrentUser;
        /// <summary>
        /// Bounds, in seconds, of the random pause before each outbox send.
        /// </summary>
        public static int CampaignDelayMin = 5;
        public static int CampaignDelayMax = 15;

        public class ChatSessions
        {
            public Account account { get; set; }
            public string data { get; set; }
        }

        public class ObsalinAgent
        {
            public bool IsReady { get; set; }
            public bool IsExpired { get; set; }
        }

        public class BotCloudWebhook
        {
            public string type { get; set; }
            public dynamic payload { get; set; }
        }
    }

    public class Config
    {
        public string BaseUrl { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpFrom { get; set; }
    }

    public class User
    {
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class Account
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long TenantId { get; set; }
        public string Channel { get; set; }
        public int BotActive { get; set; }
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
    }

    public class ApiSession
    {
        public ApiSession(string baseUrl)
        {
            BaseUrl = baseUrl;
        }

        public string BaseUrl { get; set; }
        public bool SdhLogin { get; set; }
        public string Cookie { get; set; }
        public string csrfToken { get; set; }
        public string cvafName { get; set; }
        public string cvafValue { get; set; }
        public string cvanaName { get; set; }
        public string cvanaValue { get; set; }
        public List<Cookie> ResponseCookie { get; set; }
    }

    /// <summary>
    /// A message queued by the manager: an agent reply, a bot reply or a campaign send.
    /// </summary>
    public class RabbitMsg
    {
        public string Source { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
        public Campaign Data { get; set; }
        public CampaignResult Detail { get; set; }
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Body { get; set; }
        public string Attachment { get; set; }
    }

    public class CampaignResult
    {
        public long Id { get; set; }
        public string Body { get; set; }
        public long ProcessBy { get; set; }
        public string Note { get; set; }
    }

    public class IdNama
    {
        public IdNama(string id, string nama)
        {
            Id = id;
            Nama = nama;
        }

        public string Id { get; set; }
        public string Nama { get; set; }
    }

    public class ObsalinFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
    }

    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    /// <summary>
    /// A message sent from this agent and not yet seen again on the push socket.
    /// </summary>
    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    /// <summary>
    /// One queued campaign send; Queue holds them until Program.StartSendingRandom sends them.
    /// </summary>
    public class Outbox
    {
        public static Channel<Outbox> Queue = Channel.CreateUnbounded<Outbox>();

        public long AccountId { get; set; }
        public string To { get; set; }
        public string Media { get; set; }
        public string Caption { get; set; }
        public string Tipe { get; set; }
        public long CampaignId { get; set; }
        public long CampaignResultId { get; set; }

        public static void AddMessage(List<IdNama> kontak, List<string> messages, List<ObsalinFile> files, bool option, long campaignId, long campaignResultId, long processBy)
        {
            foreach (var to in kontak)
            {
                foreach (var message in messages)
                {
                    Queue.Writer.TryWrite(new Outbox() { AccountId = processBy, To = to.Id, Media = message, Tipe = "text", CampaignId = campaignId, CampaignResultId = campaignResultId });
                }
                foreach (var file in files)
                {
                    Queue.Writer.TryWrite(new Outbox() { AccountId = processBy, To = to.Id, Media = file.Filename, Caption = file.Caption, Tipe = "image", CampaignId = campaignId, CampaignResultId = campaignResultId });
                }
            }
        }
    }
}

namespace ChatManagerShared.Models.WebsocketAgent
{
    public class MessageAgent
    {
        public long accountId { get; set; }
        public string cmd { get; set; }
        public Dictionary<string, dynamic> data { get; set; }
    }
}

namespace ChatManagerShared.Helpers
{
    public static class EmailHelper
    {
        public static void SendNotifSessionExpire(string email, User user, Account account)
        {
            var Step = 0;
            try
            {
                var cfg = ChatM.Cfg;
                using var smtp = new SmtpClient(cfg.SmtpHost, cfg.SmtpPort);
                Step = 1;
                var body = $"Hello {user.Name},\n\nThe Shopee seller session of account {account.Id} - {account.Name} has expired. Please log in to it again in the chat manager.";
                smtp.Send(new MailMessage(cfg.SmtpFrom, email, $"Session expired: {account.Name}", body));
                Step = 2;
                Log.Information($"Session expired mail sent to {email}");
            }
            catch (Exception ex)
            {
                Log.Error($"SendNotifSessionExpire step {Step}: {ex.Message}");
            }
        }
    }
}
