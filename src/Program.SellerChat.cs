using System.Text;
using ChatManagerShared;
using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using Serilog;
using SixLabors.ImageSharp;
using Websocket.Client;

namespace PelmeRo
{
    public partial class Program
    {
        /// <summary>
        /// The longest text the seller chat API takes in one message.
        /// </summary>
        public const int MaxTextLength = 500;
        private static readonly HttpClient http = new HttpClient();
        private static bool IsSendingStarted;

        /// <summary>
        /// Opens the seller push socket. SHOPEE_WS_URL replaces WsUrl. The library's own reconnection
        /// is off: a drop starts ReconnectWebsocketClient, and a Dispose (type Exit) does not.
        /// </summary>
        public static async Task Start()
        {
            var Step = 0;
            try
            {
                client?.Dispose();
                Step = 1;
                var ws = new WebsocketClient(new Uri(Environment.GetEnvironmentVariable("SHOPEE_WS_URL") ?? WsUrl))
                {
                    Name = "Shopee",
                    IsReconnectionEnabled = false,
                    ReconnectTimeout = null,
                    LostReconnectTimeout = null,
                    ErrorReconnectTimeout = null,
                };
                client = ws;
                ws.MessageReceived.Subscribe(msg => PesanMasuk(msg, Account));
                ws.ReconnectionHappened.Subscribe(info =>
                {
                    IsConnected = true;
                    Login();
                });
                ws.DisconnectionHappened.Subscribe(info =>
                {
                    IsConnected = false;
                    if (info.Type != DisconnectionType.Exit && !IsRunningReconnect)
                    {
                        cancellationTokenSourceReconnect = new CancellationTokenSource();
                        _ = ReconnectWebsocketClient(cancellationTokenSourceReconnect.Token);
                    }
                });
                Step = 2;
                await ws.Start();
                Step = 3;
                if (!IsSendingStarted)
                {
                    IsSendingStarted = true;
                    _ = StartSendingRandom();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Start step {Step}: {ex.Message}");
            }
        }

        public static async Task SendMessageText(long to, string text, long campaignId, long campaignResultId, long accountId, string name = null)
        {
            var Step = 0;
            try
            {
                foreach (var piece in SplitStringByLength(text, MaxTextLength))
                {
                    Step = 1;
                    var msg = new ShopeeMsgText()
                    {
                        request_id = Guid.NewGuid().ToString(),
                        to_id = to,
                        type = "text",
                        content = new ShopeeMsgContentText() { text = piece },
                        shop_id = _ShopeeSession.user.shop_Id,
                        chat_send_option = new ShopeeMsgSendOption(),
                        device_id = _ShopeeSession.DeviceID,
                    };
                    Step = 2;
                    var rs = await PostShopee<ShopeeRsSendText>("messages", msg);
                    Log.Information($"Text {rs.id} sent to {to} {name} (account {accountId}, campaign {campaignId}/{campaignResultId})");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"SendMessageText step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads the image at url, fills the uploaded URL into the first pending "[-|<=shopee=>|-]"
        /// entry for this buyer so that its echo is matched, then sends it; a caption follows as text.
        /// </summary>
        public static async Task SendMessageImage(long to, string url, string caption, long campaignId, long campaignResultId, long accountId, string name = null)
        {
            var Step = 0;
            try
            {
                var bytes = await http.GetByteArrayAsync(url);
                Step = 1;
                var info = Image.Identify(bytes);
                Step = 2;
                var form = new MultipartFormDataContent();
                form.Add(new ByteArrayContent(bytes), "file", Path.GetFileName(new Uri(url).LocalPath));
                var upload = await PostShopee<ShopeeRsUploadImage>("images", form);
                Step = 3;
                lock (ListPsnRbt)
                {
                    var pending = ListPsnRbt.FirstOrDefault(a => a.IdTo == to.ToString() && a.Pesan == "[-|<=shopee=>|-]");
                    if (pending != null)
                    {
                        pending.Pesan = upload.url;
                    }
                }
                Step = 4;
                var msg = new ShopeeMsgImage()
                {
                    request_id = Guid.NewGuid().ToString(),
                    to_id = to,
                    type = "image",
                    content = new ShopeeMsgContentImage()
                    {
                        width = info.Width,
                        height = info.Height,
                        url = upload.url,
                        url_hash = upload.url_hash,
                        thumb_url = upload.thumbnail,
                        thumb_width = upload.thumb_width,
                        thumb_height = upload.thumb_height,
                        file_server_id = upload.file_server_id,
                    },
                    shop_id = _ShopeeSession.user.shop_Id,
                    chat_send_option = new ShopeeMsgSendOption(),
                    device_id = _ShopeeSession.DeviceID,
                };
                var rs = await PostShopee<ShopeeRsSendImage>("messages", msg);
                Log.Information($"Image {rs.id} sent to {to} {name} (account {accountId}, campaign {campaignId}/{campaignResultId})");
                Step = 5;
                if (!string.IsNullOrEmpty(caption))
                {
                    await SendMessageText(to, caption, campaignId, campaignResultId, accountId, name);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"SendMessageImage step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts to the seller chat API (SHOPEE_API_URL replaces ApiUrl) with the session's token and
        /// cookie; an object is sent as JSON.
        /// </summary>
        private static async Task<T> PostShopee<T>(string path, object body)
        {
            var rq = new HttpRequestMessage(HttpMethod.Post, (Environment.GetEnvironmentVariable("SHOPEE_API_URL") ?? ApiUrl) + path);
            rq.Content = body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            rq.Headers.Add("Authorization", "Bearer " + _ShopeeSession.token);
            rq.Headers.Add("Cookie", _ShopeeSession.Cookie);
            var rs = await http.SendAsync(rq);
            rs.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await rs.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Reports a buyer's message to the manager, and hands its text to the bot while one is active.
        /// </summary>
        public static async Task RabbitContact(ShopeeWsMessageContent pesan, Account account)
        {
            RabbitPublish(pesan, account, true, new Dictionary<string, dynamic>());
            if (ActiveBot != null && pesan.type == "text")
            {
                await Inbox.botProcess(account.Id, pesan.from_id.ToString(), pesan.from_user_name, pesan.content?.text);
            }
        }

        /// <summary>
        /// Reports a message that the seller sent, with the agent and message ids it was matched to.
        /// </summary>
        public static Task RabbitAccount(ShopeeWsMessageContent pesan, Account account, string idAgent, long idPesan, bool dariCRM)
        {
            RabbitPublish(pesan, account, false, new Dictionary<string, dynamic>() { { "idAgent", idAgent }, { "idPesan", idPesan }, { "dariCRM", dariCRM } });
            return Task.CompletedTask;
        }

        private static void RabbitPublish(ShopeeWsMessageContent pesan, Account account, bool fromContact, Dictionary<string, dynamic> data)
        {
            data.Add("message", JsonConvert.SerializeObject(pesan));
            data.Add("Account", JsonConvert.SerializeObject(account));
            data.Add("fromContact", fromContact);
            var msgAgent = new MessageAgent() { accountId = account.Id, cmd = "rabbitMQBasicPublish", data = data };
            clientAgent.Send(JsonConvert.SerializeObject(msgAgent));
        }
    }
}
