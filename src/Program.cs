/*
 * Runs a chat agent for a single account: Main takes account JSON, session JSON and a port from
 * its arguments, or under a debugger builds them from a session file chosen on the console.
 * StartWebsocketAgent then connects to a local websocket server on that port and sends an init
 * command. The server's reply is handled by MsgWebsocketAgent, which loads settings into ChatM and
 * calls Start. Later commands from the server replace the session, account or bot, pass queued
 * messages to ProcessMessage, or report publish errors. The static fields below are the
 * process-wide state these methods share, including the counters used by the reconnect loop.
 */
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using Newtonsoft.Json;
using RabbitMQ.Client.Events;
using RabbitMQ.Client;
using SixLabors.ImageSharp;
using RabbitMQ.Client.Exceptions;
using Websocket.Client;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ChatManagerShared.Models.WebsocketAgent;
using Serilog;
using System.Threading.Channels;
using System.Reflection;
using System.Net;
using System.Net.WebSockets;
using System.Diagnostics;

namespace PelmeRo
{
    public partial class Program
    {
        /// <summary>
        /// Current account. Main sets it first, and updateAccount, UpdateSession and Stop replace
        /// it; MsgWebsocketAgent compares incoming accountId values against its Id.
        /// </summary>
        public static Account Account;
        /// <summary>
        /// Chat session record from the second argument; its data string is parsed again into
        /// _ShopeeSession.
        /// </summary>
        public static ChatSessions Session;
        /// <summary>
        /// Parsed form of Session.data. Login reads p_token and user.uid from it, so it must be set
        /// before Login runs.
        /// </summary>
        public static ShopeeSession _ShopeeSession;
        /// <summary>
        /// Read by ReconnectWebsocketClient: its loop keeps running while this stays false.
        /// </summary>
        public static bool IsConnected;
        /// <summary>
        /// Position in the reconnect backoff cycle. It goes from 1 up to MaxReconnected + 1, and
        /// the wait is TimeReconnected seconds times this value.
        /// </summary>
        public static int CountReconnected;
        public static int MaxReconnected = 3;
        public static int TimeReconnected = 5;
        public static bool IsRunningReconnect;
        /// <summary>
        /// Token source whose token is meant for ReconnectWebsocketClient;
        /// StopReconnectWebsocketClient cancels it to end a running loop.
        /// </summary>
        public static CancellationTokenSource cancellationTokenSourceReconnect;
        public static int countSendPing;
        public static int emailCount;
        public static DateTime lastEmail;
        public static Obsalin.Chatbot Bot;
        public static Obsalin.Chatbot ActiveBot;
        public static Obsalin.AxInbox Inbox = new Obsalin.AxInbox();
        public static List<ListRabbit> ListPsnRbt = new List<ListRabbit>();
        /// <summary>
        /// Websocket to the chat server. Login sends on it, Stop disposes it, and the reconnect
        /// loop checks IsRunning on it.
        /// </summary>
        public static IWebsocketClient client;
        /// <summary>
        /// Websocket to the local server; each MessageAgent command goes out and comes in through
        /// it.
        /// </summary>
        public static WebsocketClient clientAgent;
        public const string WsUrl = "wss://seller-push-ws.shopee.co.id/socket.io/?region=id&_v=new&EIO=3&transport=websocket";
        public const string ApiUrl = "https://seller.shopee.co.id/webchat/api/v1.2/";

        /// <summary>
        /// Entry point. It needs at least three arguments: account JSON, session JSON and a numeric
        /// port, in that order. With fewer, it prints a message and returns without connecting.
        /// </summary>
        async static Task Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            if (Debugger.IsAttached)
            {
                // Finds the nearest ancestor folder with this name and looks for session JSON
                // files under its Sessions subfolder, without searching deeper folders.
                var pathRoot = GetDirectoryPath(AppDomain.CurrentDomain.BaseDirectory, "ObsalinChatManager");
                var files = Directory.GetFiles($"{pathRoot}\\ObsalinChatManagerApp\\Sessions", $"*ChatSellerShopeeCoId*.json", SearchOption.TopDirectoryOnly);
                if (files.Length > 0)
                {
                    try
                    {
                        ChatSessions? sessionConfig = new ChatSessions();
                        if (files.Length > 1)
                        {
                            var listSession = new List<ChatSessions?>();
                            int i = 0;
                            Console.WriteLine("Avaible Session '{index}. {accountId}-{accountName}':\n");
                            // i is increased only after a file parses, so the printed index always
                            // matches the entry's position in listSession, even when some files
                            // fail and are skipped.
                            foreach (var file in files)
                            {
                                try
                                {
                                    string jsonString = File.ReadAllText(file);
                                    ChatSessions? cSession = JsonConvert.DeserializeObject<ChatSessions>(jsonString);
                                    Console.WriteLine($"{i}. {cSession.account.Id}-{cSession.account.Name}");
                                    listSession.Add(cSession);
                                    i++;
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.Message);
                                }
                            }
                            Console.WriteLine($"\nPlease choose session to debugging. by inputing index:");
                            string selectedIndex = Console.ReadLine();
                            try
                            {
                                // Input that is not a number, or is out of range, ends up in the
                                // catch, and the process exits with code 0.
                                sessionConfig = listSession[int.Parse(selectedIndex)];
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine($"Session json Index is invalid");
                                System.Environment.Exit(0);
                            }
                        }
                        else
                        {
                            string jsonString = File.ReadAllText(files[0]);
                            sessionConfig = JsonConvert.DeserializeObject<ChatSessions>(jsonString);
                        }

                        // Builds the same three-argument layout a normal launch uses, with the
                        // port as the third item, so the code below handles both launch paths the
                        // same way.
                        List<string> listConfig = new List<string>();
                        listConfig.Add(JsonConvert.SerializeObject(sessionConfig!.account));
                        listConfig.Add(JsonConvert.SerializeObject(sessionConfig));
                        listConfig.Add("6431");
                        args = listConfig.ToArray();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Session Agent SellerShopeCoId Error " + e.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Agent TokopediaCom SellerShopeCoId not found");
                }
            }
            if (args.Length > 2)
            {
                try
                {
                    Account = JsonConvert.DeserializeObject<Account>(args[0]);
                    // ChatM.Accounts is created only if it is null; otherwise this account is
                    // added to the existing list.
                    if (ChatM.Accounts == null)
                    {
                        ChatM.Accounts = new List<Account>();
                    }
                    ChatM.Accounts.Add(Account);

                    Console.Title = $"#{Account.TenantId} {Assembly.GetExecutingAssembly().GetName()} - {Account.Id} - {Account.Name}";

                    Session = JsonConvert.DeserializeObject<ChatSessions>(args[1]);
                    // Session.data holds a JSON string, so it is deserialized a second time to get
                    // the typed session.
                    _ShopeeSession = JsonConvert.DeserializeObject<ShopeeSession>(Session.data);

                    int port = int.Parse(args[2]);

                    // StartWebsocketAgent returns once the connection is open and init has been
                    // sent. The actual start happens later, when the reply arrives through the
                    // MessageReceived subscription.
                    await StartWebsocketAgent(port);

                    // Blocks the main thread so the process stays alive while the websocket
                    // subscriptions do the work.
                    Console.ReadLine();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Agent SellerShopee error init " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("Agent SellerShopee don't have argument");
            }

        }

        /// <summary>
        /// Sends a changeStatus command for the current account. The agent is serialized to a JSON
        /// string inside data, so the whole message contains JSON within JSON. clientAgent must
        /// already exist.
        /// </summary>
        public static void SendChangeStatus(ObsalinAgent agent)
        {
            MessageAgent msgAgent = new MessageAgent();
            msgAgent.accountId = Account.Id;
            msgAgent.cmd = "changeStatus";
            msgAgent.data = new Dictionary<string, dynamic>();
            msgAgent.data.Add("agent", JsonConvert.SerializeObject(agent));
            var pesan = JsonConvert.SerializeObject(msgAgent);

            clientAgent.Send(pesan);
        }

        public static async Task StartWebsocketAgent(int port)
        {
            var Step = 0;
            try
            {
                Console.WriteLine("Getting info from ChatManager...");

                var url = new Uri($"ws://127.0.0.1:{port}");
                var cookieAgent = new CookieContainer();
                var loginCookie = new Cookie("accountId", $"{Account.Id}", "/", "127.0.0.1");
                cookieAgent.Add(loginCookie);
                // The factory sets a 5-second keep-alive and attaches the accountId cookie to each
                // socket it creates.
                Func<ClientWebSocket> factory = () => new ClientWebSocket
                {
                    Options =
                    {
                        KeepAliveInterval = TimeSpan.FromSeconds(5),
                        Cookies = cookieAgent,
                    }
                };
                // Automatic reconnection and every timeout are turned off, so a dropped link is
                // never retried here.
                clientAgent = new WebsocketClient(url, factory)
                {
                    Name = "Agent",
                    IsReconnectionEnabled = false,
                    ReconnectTimeout = null,
                    LostReconnectTimeout = null,
                    ErrorReconnectTimeout = null,
                };

                clientAgent.ReconnectionHappened.Subscribe(info =>
                {
                    Console.WriteLine("\u001B[32mConnected to Agent Server");
                });


                Step = 7;
                // Any disconnection ends the whole process, so the agent never runs without its
                // link to the local server.
                clientAgent.DisconnectionHappened.Subscribe(async info =>
                {
                    Console.WriteLine("Agent Disconnection happened, type: {0}, error: {1}", info.Type, info.Exception?.Message);
                    Environment.Exit(0);
                });

                Step = 8;
                clientAgent.MessageReceived.Subscribe(msg => MsgWebsocketAgent(msg));

                Step = 9;
                // Messages are sent only after Start completes. The subscriptions above are
                // registered first so no reply is missed.
                await clientAgent.Start();
                // Debug
                if (Debugger.IsAttached)
                {
                    MessageAgent msgAgentDebug = new MessageAgent();
                    msgAgentDebug.accountId = Account.Id;
                    msgAgentDebug.cmd = "debug";
                    msgAgentDebug.data = new Dictionary<string, dynamic>();
                    msgAgentDebug.data.Add("Account", JsonConvert.SerializeObject(Account));
                    var pesanDebug = JsonConvert.SerializeObject(msgAgentDebug);
                    clientAgent.Send(pesanDebug);
                }

                // init carries no data. The server's init reply, handled in MsgWebsocketAgent,
                // brings the settings and triggers Start.
                MessageAgent msgAgent = new MessageAgent();
                msgAgent.accountId = Account.Id;
                msgAgent.cmd = "init";
                msgAgent.data = null;

                var pesan = JsonConvert.SerializeObject(msgAgent);
                clientAgent.Send(pesan);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"StartWebsocketAgent step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets a public static field by name. The dynamic value is sent through JSON and read back
        /// as the field's declared type, which turns loosely typed payload values into that type. A
        /// missing field, or a value that fails to convert, is logged and the field keeps its old
        /// value.
        /// </summary>
        private static void SetStaticField(Type classType, string fieldName, dynamic value)
        {
            // Check if the type is not null
            if (classType == null)
            {
                Console.WriteLine($"Class '{classType}' not found.");
                return;
            }

            // Get the field by name
            FieldInfo? fieldInfo = classType.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);

            // Check if the field exists
            if (fieldInfo == null)
            {
                Console.WriteLine($"Field '{fieldName}' not found in class '{classType}'.");
                return;
            }

            // Set the value for the field
            try
            {
                // Convert value to JSON string
                string jsonString = JsonConvert.SerializeObject(value);

                // Deserialize JSON string to the type of the field
                dynamic deserializedValue = JsonConvert.DeserializeObject(jsonString, fieldInfo.FieldType);

                // Set the value for the field
                fieldInfo.SetValue(null, deserializedValue);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error setting value for field '{fieldName}' in class '{classType}': {ex.Message}");
            }
        }

        /// <summary>
        /// Handles one text message from the local server. It ignores empty text and any message
        /// whose accountId differs from the current account. It then dispatches on cmd, and
        /// commands it does not recognise do nothing.
        /// </summary>
        public static void MsgWebsocketAgent(ResponseMessage msg)
        {
            if (!string.IsNullOrEmpty(msg.Text))
            {
                MessageAgent? msgAgent = JsonConvert.DeserializeObject<MessageAgent>(msg.Text);

                if (Account.Id == msgAgent.accountId)
                {
                    switch (msgAgent.cmd)
                    {
                        case "init":
                            if (msgAgent.data != null)
                            {
                                // Keys are applied in the order the dictionary yields them. When
                                // Cfg is processed, it replaces ChatM.ApiSession with a new object
                                // built from Cfg.BaseUrl, so any ApiSession values applied before
                                // it are discarded.
                                var keys = msgAgent.data.Keys.ToList();
                                keys.ForEach(key =>
                                {
                                    if (key == "Cfg")
                                    {
                                        SetStaticField(typeof(ChatM), key, msgAgent.data[key]);
                                        ChatM.ApiSession = new ApiSession(ChatM.Cfg!.BaseUrl);
                                    }
                                    else if (key == "ApiSession")
                                    {

                                        // The ApiSession payload is sent through JSON into a plain
                                        // dictionary. Only the named keys with non-null values are
                                        // copied, so null entries keep the current values and
                                        // unknown keys are ignored.
                                        string jsonString = JsonConvert.SerializeObject(msgAgent.data[key]);
                                        Dictionary<string, dynamic> dicAS = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonString);
                                        dicAS.Keys.ToList().ForEach(keyAS =>
                                        {
                                            if (dicAS[keyAS] != null)
                                            {
                                                switch (keyAS)
                                                {
                                                    case "SdhLogin":
                                                        ChatM.ApiSession.SdhLogin = dicAS[keyAS];
                                                        break;
                                                    case "Cookie":
                                                        ChatM.ApiSession.Cookie = dicAS[keyAS];
                                                        break;
                                                    case "csrfToken":
                                                        ChatM.ApiSession.csrfToken = dicAS[keyAS];
                                                        break;
                                                    case "cvafName":
                                                        ChatM.ApiSession.cvafName = dicAS[keyAS];
                                                        break;
                                                    case "cvafValue":
                                                        ChatM.ApiSession.cvafValue = dicAS[keyAS];
                                                        break;
                                                    case "cvanaName":
                                                        ChatM.ApiSession.cvanaName = dicAS[keyAS];
                                                        break;
                                                    case "cvanaValue":
                                                        ChatM.ApiSession.cvanaValue = dicAS[keyAS];
                                                        break;
                                                    case "ResponseCookie":
                                                        // Turned back into JSON and read as a list of Cookie
                                                        // objects, because the payload value arrives
                                                        // untyped.
                                                        string json2String = JsonConvert.SerializeObject(dicAS[keyAS]);
                                                        ChatM.ApiSession.ResponseCookie = JsonConvert.DeserializeObject<List<Cookie>>(json2String);
                                                        break;
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // Any other key is treated as the name of a public static
                                        // field on ChatM; unknown names are only logged by
                                        // SetStaticField.
                                        SetStaticField(typeof(ChatM), key, msgAgent.data[key]);
                                    }
                                });
                            }

                            Console.WriteLine("Getting info done. Starting...");
                            // Start runs after every init reply, even when data is null.
                            Start();
                            break;
                        case "rabbitMQBasicPublish":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("isError"))
                                {
                                    // The value is cast to bool, so isError must hold a boolean.
                                    // The error text is logged only when it is true.
                                    if ((bool)msgAgent.data["isError"])
                                    {
                                        Serilog.Log.Error($"rabbitMQBasicPublish Error {msgAgent.data["errorMsg"]}");
                                    }
                                }
                            }
                            break;
                        case "SessionExpired":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("isError"))
                                {
                                    if ((bool)msgAgent.data["isError"])
                                    {
                                        Serilog.Log.Error($"SessionExpired Error {msgAgent.data["errorMsg"]}");
                                    }
                                }
                            }
                            break;
                        case "rabbitMQMsgQueues":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("message"))
                                {
                                    // The message value is itself a JSON string, which is
                                    // deserialized into a RabbitMsg before processing.
                                    RabbitMsg rMsg = JsonConvert.DeserializeObject<RabbitMsg>(msgAgent.data["message"]);
                                    ProcessMessage(rMsg);
                                }
                            }
                            break;
                        case "updateSession":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("session"))
                                {
                                    ChatSessions newSession = JsonConvert.DeserializeObject<ChatSessions>(msgAgent.data["session"]);
                                    UpdateSession(newSession);
                                }
                            }
                            break;
                        case "updateAccount":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("account"))
                                {
                                    Account newAccount = JsonConvert.DeserializeObject<Account>(msgAgent.data["account"]);
                                    // Replaces only the account; the session and the chat
                                    // connection stay as they are.
                                    Account = newAccount;
                                }
                            }
                            break;
                        case "updateBot":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("account"))
                                {
                                    Account newAccount = JsonConvert.DeserializeObject<Account>(msgAgent.data["account"]);
                                    UpdateBot(newAccount);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Records the given account, disposes the chat connection, and logs the account name. A
        /// failure is logged with the step it reached.
        /// </summary>
        public static void Stop(Account account)
        {
            var step = 0;
            try
            {
                Account = account;
                step = 1;
                client.Dispose();
                step = 2;
                Console.WriteLine("Stop Account {0}", Account.Name);
            }
            catch (Exception ex)
            {
                Log.Error($"Stop step {step}: {ex.Message}");
            }

        }
        /// <summary>
        /// Replaces Session, Account and _ShopeeSession together, then stops any reconnect loop
        /// before calling Start, so the new connection uses the new token. Because the method is
        /// async void, callers cannot await it, and errors are only logged.
        /// </summary>
        public static async void UpdateSession(ChatManagerShared.ChatM.ChatSessions session)
        {
            int Step = 0;
            try
            {
                Session = session;
                Account = session.account!;
                _ShopeeSession = JsonConvert.DeserializeObject<ShopeeSession>(Session.data!);
                Step = 1;
                Log.Information("Updating Session...");
                Step = 2;
                StopReconnectWebsocketClient();
                await Start();
            }
            catch (Exception ex)
            {
                Log.Error($"UpdateSession step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks up from initialPath until it finds a folder with exactly this name. It returns the
        /// full path with a trailing separator, or null if no ancestor matches. For example,
        /// C:\x\ObsalinChatManager\bin\Debug gives C:\x\ObsalinChatManager\.
        /// </summary>
        private static string GetDirectoryPath(string initialPath, string targetDirectoryName)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(initialPath);

            // Stops at the filesystem root, where Parent is null.
            while (dirInfo != null && dirInfo.Name != targetDirectoryName)
            {
                dirInfo = dirInfo.Parent;
            }

            if (dirInfo != null && dirInfo.Name == targetDirectoryName)
            {
                return dirInfo.FullName + Path.DirectorySeparatorChar;
            }

            return null; // Return null if the target directory is not found
        }

        /// <summary>
        /// Resets the backoff counter and running flag, then cancels the token; this ends a loop
        /// waiting in Task.Delay through OperationCanceledException. Any exception, including one
        /// from a token source that was never created, is ignored.
        /// </summary>
        public static void StopReconnectWebsocketClient()
        {
            try
            {
                CountReconnected = 0;
                IsRunningReconnect = false;
                cancellationTokenSourceReconnect.Cancel();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Retries Start until IsConnected is true, waiting longer after each try. With
        /// TimeReconnected 5 and MaxReconnected 3, the waits are 5, 10, 15 and 20 seconds, then
        /// back to 5. The IsRunningReconnect flag lets only one loop run at a time; a second call
        /// returns at once.
        /// </summary>
        public async static Task ReconnectWebsocketClient(CancellationToken cancellationToken)
        {
            var Step = 0;
            try
            {
                if (!IsRunningReconnect)
                {
                    Step = 1;
                    IsRunningReconnect = true;
                    while (!IsConnected)
                    {
                        // After CountReconnected reaches 4 it is reset to 0 here, and the
                        // increment below makes it 1 again, which restarts the cycle.
                        if (CountReconnected > MaxReconnected)
                        {
                            CountReconnected = 0;
                        }
                        CountReconnected++;
                        var timeReconnect = TimeReconnected * CountReconnected;
                        Step = 2;
                        if (!IsConnected)
                        {
                            try
                            {
                                // Start is called only when the client is not running. If the
                                // client is running, the loop only waits and checks again.
                                if (!client.IsRunning)
                                {
                                    Serilog.Log.Warning("Trying Reconnect Websocket..., Reconnect again in {0} seconds", timeReconnect);
                                    await Start();
                                }
                                else
                                {
                                    IsConnected = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                Serilog.Log.Error("ReconnectWebsocketClient Step = {0}, {1}", Step, ex.Message);
                            }

                        }
                        Step = 3;
                        // Cancelling the token during this wait throws OperationCanceledException.
                        // The handler below resets the counter and the flag so a later call can
                        // start a new loop.
                        await Task.Delay(TimeSpan.FromSeconds(timeReconnect), cancellationToken);
                    }

                }
            }
            catch (OperationCanceledException e)
            {
                CountReconnected = 0;
                IsRunningReconnect = false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("ReconnectWebsocketClient Step = {0}, {1}", Step, ex.Message);
            }
        }
        /// <summary>
        /// Sends the login event on the chat socket with the session token and user id from
        /// _ShopeeSession. The payload is a JSON array of the event name and the login object,
        /// prefixed with 420. If the socket is not running, nothing is sent and no error is raised.
        /// </summary>
        private static async void Login()
        {
            var Step = 0;
            try
            {
                Step = 3;
                ShopeeChatLogin login = new ShopeeChatLogin();
                login.token = _ShopeeSession.p_token;
                login.account_id = _ShopeeSession.user.uid;
                login.app_id = "pmminichat";
                var dt = new object[] { "login", login };
                var pesan = JsonConvert.SerializeObject(dt);
                Step = 4;
                if (client.IsRunning)
                {
                    client.Send("420" + pesan);
                }
                Step = 5;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error($"Login step {Step}: {ex.Message}");
            }
        }
        /// <summary>
        /// Endless loop that takes outbox items one at a time and waits a random delay before each
        /// send. If a send fails, the error is logged and the loop moves on to the next item; the
        /// failed item is not put back here.
        /// </summary>
        private async static Task StartSendingRandom()
        {
            while (true)
            {
                var step = 0;
                try
                {
                    var item = await Outbox.Queue.Reader.ReadAsync();
                    step = 1;
                    // Random.Next excludes its upper bound, so the +1 makes CampaignDelayMax
                    // reachable. For example, with min 5 and max 10, the wait is a whole number of
                    // seconds from 5 to 10.
                    await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(ChatM.CampaignDelayMin, ChatM.CampaignDelayMax + 1)));
                    step = 2;
                    await sendMessage(item.AccountId.ToString(), item.To, item.Media, item.Caption, item.Tipe, null, item.CampaignId, item.CampaignResultId);
                }
                catch (Exception ex)
                {
                    Log.Error($"StartSendingRandom step {step}: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Sends based on tipe. For "text", media is passed as the message body; for "image", media
        /// and caption are both passed. Any other tipe sends nothing. to and accountId must be
        /// numeric, or the parse throws.
        /// </summary>
        public async static Task sendMessage(string accountId, string to, string media, string caption, string tipe, string filename = null, long campaignId = 0, long campaignResultId = 0)
        {
            if (tipe == "text")
            {
                await SendMessageText(long.Parse(to), media, campaignId, campaignResultId, Convert.ToInt64(accountId));
            }
            else if (tipe == "image")
            {
                await SendMessageImage(long.Parse(to), media, caption, campaignId, campaignResultId, Convert.ToInt64(accountId));
            }
        }

        /// <summary>
        /// Cuts str into pieces of length characters, with the remainder as the last piece. For
        /// example, "abcdefg" with length 3 gives "abc", "def" and "g", and an empty string gives
        /// an empty list.
        /// </summary>
        private static List<string> SplitStringByLength(string str, int length)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < str.Length; i += length)
            {
                if (i + length <= str.Length)
                {
                    result.Add(str.Substring(i, length));
                }
                else
                {
                    result.Add(str.Substring(i));
                }
            }
            return result;
        }
    }
}
