/*
 * Plain data classes that Newtonsoft.Json maps to and from chat JSON: login and session with user,
 * incoming websocket frames and payloads, outgoing text and image messages, and replies to sending
 * text, uploading an image and sending an image. They hold no logic and only reference one
 * another, so each payload is a tree. Property names are snake_case and serialize under those
 * exact keys; keys missing on read leave value-type properties at 0 or false.
 */
using static System.Console;

using System;
using System.Net;
using System.Net.Http;
using System.Dynamic;

using Websocket.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using PrepareResponse;

namespace PelmeRo {
public class ShopeeChatLogin {
    public string token { get; set; }
    public string account_id { get; set; }
    public string app_id { get; set; }
}

/// <summary>
/// DeviceID and Cookie break the snake_case pattern, so under default Newtonsoft settings they are
/// written with these PascalCase keys, while reading matches names case-insensitively.
/// </summary>
public class ShopeeSession {
    public string token { get; set; }
    public string p_token { get; set; }
    public ShopeeSessionUser user { get; set; }
    public int version { get; set; }
    public bool is_ccu_grey { get; set; }
    public string DeviceID { get; set; }
    public string Cookie { get; set; }
}

public class ShopeeSessionUser {
    public long id { get; set; }
    public string uid { get; set; }
    public string name { get; set; }
    public string type { get; set; }
    public string avatar { get; set; }
    public string avatar_Hash { get; set; }
    public string locale { get; set; }
    public long shop_Id { get; set; }
    public string country { get; set; }
    public string status { get; set; }
    public bool is_seller { get; set; }
}

/// <summary>
/// message_content is typed string, so any structured payload inside it stays raw text here and
/// needs a second deserialization to fill a class like ShopeeWsMessageContent.
/// </summary>
public class ShopeeWsMessage {
    public bool ack { get; set; }
    public string message_content { get; set; }
    public string message_id { get; set; }
    public string message_type { get; set; }
    public string request_id { get; set; }
}

/// <summary>
/// Ids, shop and user ids and timestamps are long so 64-bit values fit; chat_type_int,
/// message_option, entry_point and biz_id are int, and Newtonsoft fails the read when a number
/// there exceeds the int range.
/// </summary>
public class ShopeeWsMessageContent {
    public string id { get; set; }
    public long shop_id { get; set; }
    public string request_id { get; set; }
    public long from_id { get; set; }
    public long to_id { get; set; }
    public long from_shop_id { get; set; }
    public long to_shop_id { get; set; }
    public string from_user_name { get; set; }
    public string to_user_name { get; set; }
    public long seller_uid { get; set; }
    public string type { get; set; }
    public int chat_type_int { get; set; }
    public ShopeeWsMsgContent content { get; set; }
    public string conversation_id { get; set; }
    public string source_type { get; set; }
    public long created_timestamp { get; set; }
    public string country { get; set; }
    public string created_at { get; set; }
    public int message_option { get; set; }
    public string crm_activity_id { get; set; }
    public long stored_time { get; set; }
    public bool send_by_yourself { get; set; }
    public bool warning { get; set; }
    public string business_tag { get; set; }
    public int entry_point { get; set; }
    public string faq_session_id { get; set; }
    /// <summary>
    /// quoted_msg reuses this class, so a quoted message nests with the same shape; it stays null
    /// when the key is absent or null.
    /// </summary>
    public ShopeeWsMessageContent quoted_msg { get; set; }
    public int biz_id { get; set; }
    public ShopeeWsMessageBotInfo chat_bot_info { get; set; }
    public string raw_content { get; set; }
    public ShopeeWsMessageLabelInfo label_info { get; set; }
}

/// <summary>
/// Text, image, video, product and sticker fields share one class; fields a given message kind does
/// not send stay null or 0.
/// </summary>
public class ShopeeWsMsgContent {
    public string text { get; set; }
    public string url { get; set; }
    public string thumb_url { get; set; }
    public long thumb_height { get; set; }
    public long thumb_width { get; set; }
    public long file_server_id { get; set; }
    public bool unknown_qr_code { get; set; }
    public string vid { get; set; }
    public string video_url { get; set; }
    public long duration_seconds { get; set; }
    public long product_id { get; set; }
    public long shop_id { get; set; }
    public string product_name { get; set; }
    public string sticker_id { get; set; }
    public string sticker_name { get; set; }
    public string sticker_package_id { get; set; }
}

public class ShopeeWsMessageBotInfo {
    public bool triggerd_by_server { get; set; }
}

public class ShopeeWsMessageLabelInfo {
    public int label_type { get; set; }
}

/// <summary>
/// Only content.quoted_msg_id is marked to be dropped when null; any other null string here, such
/// as source, is written as a JSON null.
/// </summary>
public class ShopeeMsgText {
    public string request_id { get; set; }
    public long to_id { get; set; }
    public string type { get; set; }
    public ShopeeMsgContentText content { get; set; }
    public long shop_id { get; set; }
    public ShopeeMsgSendOption chat_send_option { get; set; }
    /// <summary>
    /// entry_point is a string here but an int in ShopeeWsMessageContent, so copying it across
    /// needs a conversion.
    /// </summary>
    public string entry_point { get; set; }
    public string device_id { get; set; }
	public string source { get; set; }
    public ShopeeMsgPolicy re_policy { get; set; }
}

public class ShopeeMsgContentText {
    public string text { get; set; }
    /// <summary>
    /// Ignoring null omits the quoted_msg_id key entirely, so a message that is not a reply
    /// serializes with only text.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string quoted_msg_id { get; set; }
}

public class ShopeeMsgImage{
    public string request_id { get; set; } 
    public long to_id { get; set; } 
    public string type { get; set; } 
    public ShopeeMsgContentImage content { get; set; }
    public long shop_id { get; set; } 
    public ShopeeMsgSendOption chat_send_option { get; set; }
    public string entry_point { get; set; } 
    public string device_id { get; set; }
	public string source { get; set; }
    public ShopeeMsgPolicy re_policy { get; set; }
}

/// <summary>
/// file_server_id is int, as in ShopeeRsUploadImage, but that class names its thumbnail url
/// thumbnail rather than thumb_url, so the values must be copied field by field.
/// </summary>
public class ShopeeMsgContentImage {
    public int width { get; set; }
    public int height { get; set; }
    public string url_hash { get; set; } 
    public string url { get; set; }
    public string thumb_url { get; set; } 
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string quoted_msg_id { get; set; }
    public int thumb_width { get; set; }
    public int thumb_height { get; set; }
    public int file_server_id { get; set; }
}

public class ShopeeMsgSendOption {
    public bool force_send_cancel_order_warning { get; set; } 
    public bool comply_cancel_order_warning { get; set; } 
}

public class ShopeeMsgPolicy {
    public string dfp_access_f { get; set; } 
}

/// <summary>
/// ShopeeRsSendText and ShopeeRsSendImage share every field except content; source_content is
/// object, so Newtonsoft fills it with a JObject, JArray or primitive depending on the JSON token.
/// </summary>
public class ShopeeRsSendText {
    public string id { get; set; }
    public string request_id { get; set; }
    public long to_id { get; set; }
    public string type { get; set; }
    public ShopeeRsSendTextContent content { get; set; }
    public string conversation_id { get; set; }
    public long created_timestamp { get; set; }
    public string created_at { get; set; }
    public object source_content { get; set; }
    public string source_type { get; set; }
    public int message_option { get; set; }
    public int to_id_status { get; set; }
}

public class ShopeeRsSendTextContent {
    public string text { get; set; }
    /// <summary>
    /// vid is object, so any token type, or null, is read without a type error.
    /// </summary>
    public object vid { get; set; }
}

public class ShopeeRsUploadImage {
    public string url { get; set; }
    public string thumbnail { get; set; }
    public string thumbnail_hash { get; set; }
    public int file_server_id { get; set; }
    public int thumb_height { get; set; }
    public int thumb_width { get; set; }
    public string url_hash { get; set; }
}

public class ShopeeRsSendImage {
    public string id { get; set; }
    public string request_id { get; set; }
    public long to_id { get; set; }
    public string type { get; set; }
    public ShopeeRsSendImageContent content { get; set; }
    public string conversation_id { get; set; }
    public long created_timestamp { get; set; }
    public string created_at { get; set; }
    public object source_content { get; set; }
    public string source_type { get; set; }
    public int message_option { get; set; }
    public int to_id_status { get; set; }
}

/// <summary>
/// The thumb sizes are int here, unlike the long thumb sizes in ShopeeWsMsgContent.
/// </summary>
public class ShopeeRsSendImageContent {
    public string url { get; set; }
    public string thumb_url { get; set; }
    public int thumb_width { get; set; }
    public int thumb_height { get; set; }
    public object vid { get; set; }
}
}
