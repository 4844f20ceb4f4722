/*
 * Handles one queued message by branching on its Source value. Campaign messages go to the outbox
 * and are recorded. Bot webhook payloads are turned into text or image sends. Any other source is
 * recorded and then sent directly, first as text and then as attachment images. msg.Data supplies
 * the campaign id, the attachment list and, for bot messages, the raw JSON body, while msg.Detail
 * supplies the body text, the result id and the sending account. Records are appended to the
 * shared ListPsnRbt list under a lock on that list, and any exception is logged with the last Step
 * value reached.
 */
using System;
using System.Collections.Generic;
using ChatManagerShared;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO;
using Serilog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Linq;

namespace PelmeRo
{
    public partial class Program
    {
        /// <summary>
        /// The method contains no await, so all of its work runs synchronously on the caller's
        /// thread before the returned task completes.
        /// </summary>
        public static async Task ProcessMessage(RabbitMsg msg)
        {
            // Step is only read by the catch block to show how far processing got. It is never set
            // inside the bot branch, so errors there are reported as step 8.
            int Step = 0;
            try
            {
                Step = 3;
                Campaign campaign = msg.Data;
                CampaignResult campaignResult = msg.Detail;

                Step = 5;
                // Both lists hold exactly one element, so the outbox call receives a single
                // recipient and a single body.
                var Messages = new List<string>() { campaignResult.Body };
                var Kontak = new List<IdNama>() { new IdNama(msg.ToId, msg.ToName) };
                var LstFiles = new List<ObsalinFile>();

                Step = 6;
                List<string> oriName = new();
                // Attachment holds a JSON array of UploadFile. A null or empty value skips
                // parsing, which leaves LstFiles and oriName empty.
                if (!string.IsNullOrEmpty(campaign.Attachment))
                {
                    Step = 7;
                    var LstUpload = JsonConvert.DeserializeObject<UploadFile[]>(campaign.Attachment);
                    foreach (var upload in LstUpload)
                    {
                        // Each upload becomes a URL made of the configured base URL, "file/" and
                        // the stored filename. For example, base B and "a.jpg" give B +
                        // "file/a.jpg".
                        LstFiles.Add(new ObsalinFile() { Filename = ChatM.Cfg.BaseUrl + "file/" + upload.Filename, Caption = "" });
                        // oriName gets one fixed marker per upload, so its count matches LstFiles.
                        // The marker, not the filename, is what gets recorded as the text for an
                        // attachment.
                        oriName.Add("[-|<=shopee=>|-]");
                    }
                }

                Step = 8;
                // Source is compared exactly and case-sensitively against each branch value.
                if (msg.Source == "Campaign")
                {
                    // In this branch the message is not sent here; it is handed to the outbox, and
                    // the recording follows right after.
                    Outbox.AddMessage(Kontak, Messages, LstFiles, false, campaign.Id, campaignResult.Id, campaignResult.ProcessBy);
                    // Because Source is "Campaign" here, dariCRM is always false. IdAgent falls
                    // back to "0" when Note is null.
                    lock (ListPsnRbt) ListPsnRbt.Add(new ListRabbit()
                    {
                        IdTo = msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                        IdPesan = campaign.Id,
                        Pesan = campaignResult.Body,
                        dariCRM = msg.Source == "OutboxCRM"
                    });
                    // Each attachment marker adds one more record after the body record, so two
                    // attachments produce three entries in total.
                    if (oriName.Count() > 0)
                    {
                        foreach (var file in oriName)
                        {
                            lock (ListPsnRbt) ListPsnRbt.Add(new ListRabbit()
                            {
                                IdTo = msg.ToId,
                                IdFrom = msg.Detail.ProcessBy.ToString(),
                                IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                                IdPesan = campaign.Id,
                                Pesan = file,
                                dariCRM = msg.Source == "OutboxCRM"
                            });
                        }
                    }
                }
                else if (msg.Source == "BotpressCloud")
                {
                    // Here msg.Data.Body carries the webhook JSON. A null result or a null payload
                    // drops the message without logging anything.
                    ChatM.BotCloudWebhook resBot = JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(msg.Data.Body);
                    if (resBot != null)
                    {
                        if (resBot.payload != null)
                        {
                            // The sending account is found by matching its Id to ProcessBy. Its
                            // BotName prefixes every text reply below.
                            Account akunBot = ChatM.Accounts.Where(x => x.Id == campaignResult.ProcessBy).FirstOrDefault();
                            switch (resBot.type)
                            {
                                case "text":
                                    if (resBot.payload.text != null)
                                    {
                                        // Bot replies pass 0 for the campaign and result ids,
                                        // unlike the agent branch below. ToId must parse as a
                                        // long. Otherwise a FormatException is caught and logged.
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + resBot.payload.text.ToString(), 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                // Image replies are sent as media with an empty caption and no
                                // bot-name prefix; card replies below do the same.
                                case "image":
                                    if (resBot.payload.imageUrl != null)
                                    {
                                        SendMessageImage(long.Parse(msg.ToId), resBot.payload.imageUrl.ToString(), "", 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                // Audio, video and file replies are not sent as media. Their URL
                                // goes out as text under a labelled line.
                                case "audio":
                                    if (resBot.payload.audioUrl != null)
                                    {
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": Audio \n" + resBot.payload.audioUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                case "video":
                                    if (resBot.payload.videoUrl != null)
                                    {
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": Video \n" + resBot.payload.videoUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                case "file":
                                    // A file reply needs a non-null title, but only the URL is
                                    // sent.
                                    if (resBot.payload.fileUrl != null && resBot.payload.title != null)
                                    {
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": File \n" + resBot.payload.fileUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                // Items are joined into one text block, each as "- title",
                                // subtitle and image URL lines, with a blank line between items.
                                // For example, two items give "- A\nsa\nua\n\n- B\nsb\nub\n". An
                                // empty items list yields an empty string, so nothing is sent.
                                case "carousel":
                                    if (resBot.payload.items != null)
                                    {
                                        string CarouselStr = "";
                                        foreach (var item in resBot.payload.items)
                                        {
                                            string DetailCarouselStr = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n";
                                            CarouselStr += CarouselStr == "" ? DetailCarouselStr : "\n" + DetailCarouselStr;
                                        }
                                        if (CarouselStr != "")
                                        {
                                            SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": \n" + CarouselStr, 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                        }
                                    }
                                    break;
                                case "card":
                                    if (resBot.payload.imageUrl != null)
                                    {
                                        SendMessageImage(long.Parse(msg.ToId), resBot.payload.imageUrl.ToString(), "", 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                case "location":
                                    if (resBot.payload.address != null && resBot.payload.latitude != null && resBot.payload.longitude != null)
                                    {
                                        // Latitude and longitude fill the two placeholders of a
                                        // map query URL. The address is required but is not
                                        // included in the sent text.
                                        string map_url = @"https://maps.google.com/maps?q={0},{1}&z=20";
                                        string loc = string.Format(map_url, resBot.payload.latitude.ToString(), resBot.payload.longitude.ToString());
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + loc, 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                // Each option is shown as its label plus an indented line telling
                                // the user to type its value, and the list follows the payload
                                // text. For example, options (Yes,y) and (No,n) give "- Yes\n
                                // ketik \"y\"\n- No\n    ketik \"n\"".
                                case "choice":
                                    if (resBot.payload.options != null)
                                    {
                                        string ChoiceStr = "";
                                        foreach (var item in resBot.payload.options)
                                        {
                                            string DetailChoiceStr = "- " + item.label.ToString() + "\n" + string.Format(@"    ketik ""{0}""", item.value.ToString());
                                            ChoiceStr += ChoiceStr == "" ? DetailChoiceStr : "\n" + DetailChoiceStr;
                                        }
                                        if (ChoiceStr != "")
                                        {
                                            SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + resBot.payload.text.ToString() + "\n" + ChoiceStr, 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                        }
                                    }
                                    break;
                                // Dropdown replies are rendered and sent exactly like choice
                                // replies.
                                case "dropdown":
                                    if (resBot.payload.options != null)
                                    {
                                        string ChoiceStr = "";
                                        foreach (var item in resBot.payload.options)
                                        {
                                            string DetailChoiceStr = "- " + item.label.ToString() + "\n" + string.Format(@"    ketik ""{0}""", item.value.ToString());
                                            ChoiceStr += ChoiceStr == "" ? DetailChoiceStr : "\n" + DetailChoiceStr;
                                        }
                                        if (ChoiceStr != "")
                                        {
                                            SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + resBot.payload.text.ToString() + "\n" + ChoiceStr, 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                        }
                                    }
                                    break;
                                default:
                                    // Unknown payload types are logged as warnings, and nothing is
                                    // sent.
                                    Log.Warning("ProcessMessage -> BotpressCloud -> " + resBot.type + " not found in case");
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // Any other source is recorded before sending. An empty body is recorded as
                    // the first attachment marker instead, which is null when there are no
                    // attachments.
                    lock (ListPsnRbt) ListPsnRbt.Add(new ListRabbit()
                    {
                        IdTo = msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                        IdPesan = campaign.Id,
                        Pesan = campaignResult.Body == "" ? oriName.FirstOrDefault() : campaignResult.Body,
                        dariCRM = msg.Source == "OutboxCRM"
                    });

                    if (oriName.Count > 0)
                    {
                        oriName.Remove(oriName.FirstOrDefault());
                    }

                    // The body is sent first and then cleared, so the check below passes. Text
                    // therefore always goes out before the images, and images go out whether or
                    // not a body was sent.
                    if (campaignResult.Body != "")
                    {
                        // Unlike bot replies, this direct send carries the real campaign and
                        // result ids. If ToId fails to parse, nothing is sent, including the
                        // images.
                        SendMessageText(long.Parse(msg.ToId), campaignResult.Body, campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Data.Name);
                        campaignResult.Body = "";
                    }

                    if (LstFiles.Count() > 0 && campaignResult.Body == "")
                    {
                        Step = 13;
                        // Each file is sent as its own image message with an empty caption, in
                        // attachment order. An exception on one skips the rest through the catch
                        // block.
                        foreach (var file in LstFiles)
                        {
                            Step = 16;
                            SendMessageImage(long.Parse(msg.ToId), file.Filename, "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Data.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The same text, with the step number, is written to both the console and the
                // Serilog error log.
                Console.WriteLine($"OnTimerSendMessage step {Step} : {ex.Message}", "Error");
                Log.Error($"OnTimerSendMessage step {Step} : {ex.Message}");
            }
        }
    }
}
