/*
 * Handles each text frame arriving on the chat websocket for one account. Frames of exactly "3"
 * drive a keep-alive cycle: each one gets a "2" back after ten seconds, and every sixth one also
 * triggers a heartbeat event, tracked with the shared static counter countSendPing and client.
 * Frames starting "42[" are unwrapped through three nested JSON layers into a chat message. That
 * message goes to RabbitContact when another user sent it, or to RabbitAccount when this account's
 * own user did, with own text and image messages matched against entries queued in ListPsnRbt.
 * Frames starting "430" report session state, either raising a session-expired notice, email and
 * status change, or marking the session ready.
 */
using ChatManagerShared;
using ChatManagerShared.Helpers;
using ChatManagerShared.Models;
using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Websocket.Client;

namespace PelmeRo
{
    public partial class Program
    {
        
        /// <summary>
        /// Because it is async void, callers cannot await it or observe its exceptions, and it
        /// returns to the caller at its first await; every failure ends in the catch at the bottom,
        /// logged with the value of step.
        /// </summary>
        private static async void PesanMasuk(ResponseMessage message, Account account)
        {
            // step is advanced as parsing goes deeper and is read only by the catch; a logged step
            // of 14, for example, means the outer array was read but decoding the envelope object
            // failed.
            int step = 0;
            try
            {
                step = 1;
                // Frames of exactly "2" or "3" are left out of the verbose log; every other frame
                // is logged whole.
                if (message.Text != "2" && message.Text != "3") Log.Verbose("Message received: {message}", message);
                step = 2;
                var data = message.Text;
                if (!string.IsNullOrEmpty(data))
                {
                    step = 3;
                    if (data == "3")
                    {
                        // countSendPing is static and outlives each call, so it counts "3" frames
                        // across calls: frames one to five only increment it, the sixth resets it
                        // to 0 and sends the heartbeat, then the cycle starts again.
                        countSendPing++;
                        if (countSendPing == 6)
                        {
                            countSendPing = 0;
                            // The heartbeat is a two-element JSON array, event name then payload,
                            // sent with the same "42" prefix that the incoming-message branch
                            // below strips.
                            object[] DataAPI = new string[2] { "heartbeat", "pmminichat|0|0" };
                            string data_content = JsonConvert.SerializeObject(DataAPI);
                            step = 3;
                            // When client is null or not running, the heartbeat is skipped without
                            // throwing.
                            if (client != null)
                            {
                                if (client.IsRunning) client.Send("42" + data_content);
                            }
                        }

                        // The "2" reply is sent only after a ten-second wait; because this method
                        // yields at the await, frames that arrive meanwhile are handled by
                        // separate invocations.
                        await Task.Delay(TimeSpan.FromSeconds(10));
                        if(client!=null)
                        {
                            if (client.IsRunning) client.Send("2");
                        }
                    }
                    step = 4;
                    // A frame of five characters or fewer, including the "3" handled above, is not
                    // parsed further; this check also keeps the three-character Substring calls in
                    // range.
                    if (data.Length > 5)
                    {
                        step = 11;
                        if (data.Substring(0, 3) == "42[")
                        {
                            step = 12;
                            // Only the "42" prefix is stripped, so the same sequence inside
                            // message text stays as it is.
                            var data_convert = data.Substring(2);
                            // The outer layer is a JSON array whose element 1 should hold the
                            // message as a JSON string; an array with a single element makes
                            // shopeemsg[1] throw, which is logged as step 13.
                            var shopeemsg = JsonConvert.DeserializeObject<object[]>(data_convert);
                            if (shopeemsg != null)
                            {
                                step = 13;
                                string m_content = shopeemsg[1]?.ToString();
                                if (m_content != null)
                                {
                                    step = 14;
                                    // Second layer: the envelope object, whose message_content
                                    // field is itself a JSON string decoded just below, so each
                                    // message is unwrapped three times in all.
                                    ShopeeWsMessage message_content = JsonConvert.DeserializeObject<ShopeeWsMessage>(m_content);
                                    if (message_content != null)
                                    {
                                        step = 15;
                                        string pesanRaw = message_content.message_content;
                                        if (pesanRaw != null)
                                        {
                                            step = 16;
                                            ShopeeWsMessageContent pesan = JsonConvert.DeserializeObject<ShopeeWsMessageContent>(pesanRaw);
                                            if (pesan != null)
                                            {
                                                // A message whose sender id equals the session
                                                // user's id counts as sent by this account and takes
                                                // the else branch; any other sender is a contact.
                                                if (pesan.from_id != _ShopeeSession.user.id)
                                                {
                                                    step = 18;
                                                    string jenis = pesan.type;
                                                    switch (jenis)
                                                    {
                                                        // Each handled type is logged with its own detail
                                                        // but forwarded the same way to RabbitContact; any
                                                        // unlisted type is ignored.
                                                        case "text":
                                                            Log.Debug("From : " + pesan.from_user_name + " - " + pesan.content?.text);
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "image":
                                                            Log.Debug("From : " + pesan.from_user_name + " - Image [" + pesan.content?.url + "]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "video":
                                                            Log.Debug("From : " + pesan.from_user_name + " - Video [" + pesan.content?.vid + "]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "product":
                                                            Log.Debug("From : " + pesan.from_user_name + " - Product [" + pesan.content?.product_name + "]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "sticker":
                                                            Log.Debug("From : " + pesan.from_user_name + " - Sticker [https://deo.shopeemobile.com/shopee/shopee-sticker-live-id/packs/" + pesan.content?.sticker_package_id + "/" + pesan.content?.sticker_id + "@1x.png]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        default: break;
                                                    }
                                                }
                                                else
                                                {
                                                    step = 18;
                                                    string jenis = pesan.type;
                                                    switch (jenis)
                                                    {
                                                        case "text":
                                                            Log.Debug("Send To : " + pesan.to_user_name + " - " + JsonConvert.SerializeObject(pesan.content?.text));

                                                            ListRabbit psn;
                                                            lock (ListPsnRbt)
                                                            {
                                                                // A sent text is matched to a queued ListPsnRbt
                                                                // entry by equal content, and the match is removed
                                                                // inside the same lock, so each queued entry is
                                                                // claimed by at most one echoed message; with two
                                                                // queued entries of the same text, two echoes take
                                                                // one each.
                                                                psn = ListPsnRbt.FirstOrDefault(a => a.Pesan == pesan.content?.text);
                                                                if (psn != null) ListPsnRbt.Remove(psn);
                                                            }
                                                            if (psn != null)
                                                            {
                                                                await RabbitAccount(pesan, account, psn.IdAgent, psn.IdPesan, psn.dariCRM);
                                                            }
                                                            else
                                                            {
                                                                // With no match the message is forwarded with agent
                                                                // "0", message id 0 and dariCRM false.
                                                                await RabbitAccount(pesan, account, "0", 0, false);
                                                            }

                                                            break;
                                                        case "image":
                                                            Log.Debug("Send To : " + pesan.to_user_name + " - Image [" + pesan.content?.url + "]");

                                                            ListRabbit img;
                                                            lock (ListPsnRbt)
                                                            {
                                                                // Images are matched on the content url instead of
                                                                // text, with the same claim-and-remove under the
                                                                // lock.
                                                                img = ListPsnRbt.FirstOrDefault(a => a.Pesan == pesan.content?.url);
                                                                if (img != null) ListPsnRbt.Remove(img);
                                                            }
                                                            if (img != null)
                                                            {
                                                                await RabbitAccount(pesan, account, img.IdAgent, img.IdPesan, img.dariCRM);
                                                            }
                                                            else
                                                            {
                                                                await RabbitAccount(pesan, account, "0", 0, false);
                                                            }
                                                            break;
                                                        case "video":
                                                            Log.Debug("Send To : " + pesan.to_user_name + " - Video [" + pesan.content?.vid + "]");
                                                            // Video, product and sticker messages are never
                                                            // looked up in ListPsnRbt and always go out with the
                                                            // default agent "0", id 0 and false.
                                                            await RabbitAccount(pesan, account, "0", 0, false);
                                                            break;
                                                        case "product":
                                                            Log.Debug("Send To : " + pesan.to_user_name + " - Product [" + pesan.content?.product_name + "]");
                                                            await RabbitAccount(pesan, account, "0", 0, false);
                                                            break;
                                                        case "sticker":
                                                            Log.Debug("Send To : " + pesan.to_user_name + " - Sticker [https://deo.shopeemobile.com/shopee/shopee-sticker-live-id/packs/" + pesan.content?.sticker_package_id + "/" + pesan.content?.sticker_id + "@1x.png]");
                                                            await RabbitAccount(pesan, account, "0", 0, false);
                                                            break;
                                                        default: break;
                                                    }
                                                }
                                            }

                                        }
                                    }

                                }
                            }
                        }
                        else if (data.Substring(0, 3) == "430")
                        {
                            var dataconvert = data.Replace("430", "");
                            // Only a one-element array is acted on; any other shape falls through
                            // with no effect.
                            var message_content = JsonConvert.DeserializeObject<object[]>(dataconvert);
                            if (message_content != null)
                            {
                                if (message_content.Length == 1)
                                {
                                    // An empty string as the sole element means the session
                                    // expired; a non-string element becomes null through the
                                    // as-cast and so takes the else branch as a live session.
                                    if (message_content[0] as string == "")
                                    {
                                        Log.Warning("Session Expired");
                                        // The notice goes out on clientAgent, with accountId taken
                                        // from Account.Id and the account parameter serialized
                                        // into data.
                                        MessageAgent Data = new MessageAgent()
                                        {
                                            accountId = Account.Id,
                                            cmd="SessionExpired",
                                            data=new Dictionary<string, object>()
                                            {
                                                { "Account", JsonConvert.SerializeObject(account) }
                                            }
                                        };
                                        clientAgent.Send(JsonConvert.SerializeObject(Data));
                                        // Expiry emails are throttled: the first goes out at once,
                                        // later ones only when more than six hours have passed
                                        // since lastEmail. For example, with lastEmail at 09:00,
                                        // an expiry at 14:00 sends nothing, while one at 15:30
                                        // sends and moves lastEmail to 15:30. emailCount only
                                        // decides whether this is the first email.
                                        if(emailCount==0)
                                        {
                                            emailCount++;
                                            lastEmail = DateTime.Now;
                                            EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, account);
                                            
                                        }else
                                        {
                                            var dateadd = lastEmail.AddHours(6);
                                            if(dateadd < DateTime.Now)
                                            {
                                                emailCount++;
                                                lastEmail = DateTime.Now;
                                                EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, account);
                                                
                                            }
                                        }

                                        // The status is reported as ready but expired whether or
                                        // not an email went out this time.
                                        SendChangeStatus(new ChatM.ObsalinAgent() { IsReady=true, IsExpired = true });
                                        // The five-minute wait (300000 ms) has nothing after it,
                                        // so it only delays when this invocation finishes.
                                        await Task.Delay(300000);
                                    }
                                    else
                                    {
                                        // For a live session a "2" frame is sent straight away and
                                        // the status is reported as ready and not expired.
                                        client.Send("2");

                                        SendChangeStatus(new ChatM.ObsalinAgent() { IsReady = true, IsExpired=false });
                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message and the step reached are logged; the exception goes
                // no further than this.
                Log.Error("PesanMasuk step " + step + ": " + ex.Message);

            }
        }
    }
}
