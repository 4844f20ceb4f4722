/*
 * Applies an account to the shared static state: it stores the account, and when its bot flag is 1
 * builds a Chatbot from the account's bot fields, awaits its initialisation, then exposes it as
 * ActiveBot and points the inbox's bot delegate at it; otherwise it clears both bot references.
 */
using static System.Console;

using System;
using System.Net.Http;
using System.Dynamic;
using System.Net.WebSockets;
using System.Diagnostics;

using Websocket.Client;
using RabbitMQ.Client.Events;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Serilog;
using Serilog.Events;
using Microsoft.Extensions.Logging;

using Obsalin;
using PrepareResponse;
using ChatManagerShared;

using System.Reactive.Linq;

namespace PelmeRo {
public partial class Program {
	private static async void UpdateBot(Account account){
		// step tells the catch log whether failure came while storing the account (0) or inside
		// the bot branch (1), including any exception thrown by BotInit.
		int step=0;
		try {
			// Initialize Seller
			Account = account;

			step=1;
			if (Account.BotActive==1){
				// Initialize Bot
				Log.Debug("Init bot...", account.Name);
				Bot = new Chatbot(
					account.BotName,
					account.BotEngine, 
					account.BotEndpoint, 
					account.BotChannel, 
					account.BotUsername, 
					account.BotPassword, 
					account.BotOptions,
					account.Channel
				);

				var rsBotInit = await Bot.BotInit();

				// ActiveBot and the inbox delegate are set only once BotInit has completed, and they
				// are set even when it reports an error.
				ActiveBot = Bot;
				Inbox.botProcess = new AxInbox.BotProcess(ActiveBot.BotProcess);

				if (rsBotInit.IsError) Log.Error("{0}", rsBotInit.ErrMsg); else Log.Debug("{0}", rsBotInit.Output);
			} else {
				Bot = null;
				ActiveBot = null;

				Log.Debug("Successfully deactivated bot");
			}		
		} catch (Exception ex)	{
			Log.Error($"UpdateBot step {step}: {ex.Message}");
		}
	}
}
}
