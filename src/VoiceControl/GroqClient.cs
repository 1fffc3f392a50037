/*
 * Talks to Groq's OpenAI-compatible HTTP API for three jobs: speech transcription through a
 * multipart upload of audio bytes, a connection test, and chat completions sent as JSON. Every
 * request goes through Send, which delegates to WebClientHelper.TrySendWithFallback. Each public
 * method reports failure through an out error string and a null or zero result, and DescribeError
 * turns non-200 replies into readable text. The nested data-contract classes map the JSON request
 * and reply fields.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using TextResources;

namespace VoiceControl
{
    internal static class GroqClient
    {
        private const string BaseUrl = "https://api.groq.com/openai/v1/";
        internal const string TurboModel = "whisper-large-v3-turbo";
        internal const string WhisperModel = "whisper-large-v3";
        internal const string ChannelRequestPrompt = "A TV channel request, like ESPN, Food Network, or channel 206.";
        private const int TimeoutSeconds = 15;

        /// <summary>
        /// The transcription prompt depends on whether the current route is a Shield device.
        /// </summary>
        internal static string GetTranscriptionPrompt()
        {
            return StringTable.GetString475() + (VoiceRouteBridge.CurrentIsShield() ? StringTable.GetString477() : StringTable.GetString476()) + StringTable.GetString478();
        }

        internal static string TranscribeAudio(byte[] audio, string apiKey, out string error)
        {
            // This overload takes the model from the string table and the route-dependent prompt
            // from GetTranscriptionPrompt.
            return TranscribeAudio(audio, apiKey, StringTable.GetString479(), GetTranscriptionPrompt(), out error);
        }

        internal static string TranscribeAudio(byte[] audio, string apiKey, string model, string prompt, out string error)
        {
            // A fresh GUID in the boundary makes it unlikely that the delimiter also appears
            // inside the audio bytes.
            string boundary = StringTable.GetString480() + Guid.NewGuid().ToString(StringTable.GetString481());
            int status;
            string body;
            // A false return from Send means nothing usable came back and error is already set; a
            // non-200 status is turned into a message below.
            if (!Send(StringTable.GetString482(), StringTable.GetString483(), apiKey, StringTable.GetString484() + boundary, BuildMultipartBody(audio, boundary, model, prompt), TimeoutSeconds, out status, out body, out error))
                return null;
            if (status != 200)
            {
                error = DescribeError(status, body);
                return null;
            }
            TranscriptionReply transcriptionReply = WebClientHelper.DeserializeJson<TranscriptionReply>(body);
            // Success needs a parsable body with a text field, and the transcript is trimmed; a
            // reply without that field becomes an error that quotes the shortened body.
            if (transcriptionReply != null && transcriptionReply.Text != null)
                return transcriptionReply.Text.Trim();
            error = StringTable.GetString485() + Shorten(body);
            return null;
        }

        internal static int TestConnection(string apiKey, out string message)
        {
            int status;
            string body;
            if (!Send(StringTable.GetString174(), StringTable.GetString486(), apiKey, null, null, TimeoutSeconds, out status, out body, out message))
                return 0;
            // The success message names the transport that WebClientHelper reports as having won,
            // and the raw status is returned so callers can test for 200.
            message = status == 200 ? StringTable.GetString487() + WebClientHelper.GetWinningTransport() + StringTable.GetString20() : DescribeError(status, body);
            return status;
        }

        internal static string SendChat(string model, string systemPrompt, string userPrompt, bool useTools, int timeoutSeconds, string apiKey, out bool usedTools, out string error)
        {
            usedTools = false;
            ChatRequest request = new ChatRequest();
            request.Model = model;
            request.Messages = new ChatMessage[] { new ChatMessage()
            {
                Role = StringTable.GetString488(),
                Content = systemPrompt
            }, new ChatMessage()
            {
                Role = StringTable.GetString489(),
                Content = userPrompt
            } };
            request.ReasoningEffort = StringTable.GetString490();
            // Tool mode raises the token cap from 512 to 2048 and adds one tool plus tool_choice;
            // plain mode instead pins temperature to 0.
            request.MaxCompletionTokens = useTools ? 2048 : 512;
            // Temperature is a nullable double with EmitDefaultValue false, so it is left out of
            // the JSON in tool mode, where it stays null, but is sent as 0 in plain mode; null
            // Tools and ToolChoice are likewise omitted in plain mode.
            if (useTools)
            {
                request.Tools = new ChatTool[] { new ChatTool()
                {
                    Type = StringTable.GetString491()
                } };
                request.ToolChoice = StringTable.GetString492();
            }
            else
                request.Temperature = 0;
            byte[] json;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The serializer writes members by their Order values, so the JSON lists model,
                // messages, reasoning_effort and max_completion_tokens first, then any optional
                // fields.
                new DataContractJsonSerializer(typeof(ChatRequest)).WriteObject(memoryStream, request);
                json = memoryStream.ToArray();
            }
            int status;
            string text;
            if (!Send(StringTable.GetString482(), StringTable.GetString493(), apiKey, StringTable.GetString494(), json, timeoutSeconds, out status, out text, out error))
                return null;
            if (status == 200)
            {
                ChatReply chatReply = WebClientHelper.DeserializeJson<ChatReply>(text);
                // Only the first choice is read; a missing level anywhere in the reply gives null
                // content, which is reported as an unexpected body.
                string content = chatReply != null && chatReply.Choices != null && chatReply.Choices.Length != 0 && chatReply.Choices[0].Message != null
                    ? chatReply.Choices[0].Message.Content
                    : null;
                if (content != null)
                {
                    // usedTools is true only when tools were requested and a normal reply came
                    // back.
                    usedTools = useTools;
                    return content;
                }
                error = StringTable.GetString485() + Shorten(text);
                return null;
            }
            ErrorReply errorReply = WebClientHelper.DeserializeJson<ErrorReply>(text);
            // An HTTP 400 with one specific error code and non-empty failed_generation text is
            // treated as an answer: that text is returned as the content, with usedTools left
            // false.
            if (status == 400 && errorReply != null && errorReply.Error != null
                && errorReply.Error.Code == StringTable.GetString495() && !string.IsNullOrEmpty(errorReply.Error.FailedGeneration))
                return errorReply.Error.FailedGeneration;
            error = DescribeError(status, text);
            return null;
        }

        private static bool Send(string method, string path, string apiKey, string contentType, byte[] body, int timeoutSeconds, out int status, out string responseBody, out string error)
        {
            // All calls target the same host from the string table and pass the key appended to a
            // fixed table prefix.
            return WebClientHelper.TrySendWithFallback(method, path, StringTable.GetString496(), StringTable.GetString497() + apiKey, contentType, body, timeoutSeconds, false, out status, out responseBody, out error);
        }

        /// <summary>
        /// Writes the form parts in a fixed order: model, one fixed field, the prompt only when it
        /// is non-empty, two more fixed fields, then the file part header, the raw audio bytes and
        /// the closing delimiter; audio must not be null.
        /// </summary>
        private static byte[] BuildMultipartBody(byte[] audio, string boundary, string model, string prompt)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                WriteFormField(memoryStream, boundary, StringTable.GetString498(), model);
                WriteFormField(memoryStream, boundary, StringTable.GetString499(), StringTable.GetString500());
                if (!string.IsNullOrEmpty(prompt))
                    WriteFormField(memoryStream, boundary, StringTable.GetString501(), prompt);
                WriteFormField(memoryStream, boundary, StringTable.GetString502(), StringTable.GetString503());
                WriteFormField(memoryStream, boundary, StringTable.GetString504(), StringTable.GetString505());
                WriteText(memoryStream, StringTable.GetString506() + boundary + StringTable.GetString507());
                memoryStream.Write(audio, 0, audio.Length);
                WriteText(memoryStream, StringTable.GetString508() + boundary + StringTable.GetString509());
                return memoryStream.ToArray();
            }
        }

        private static void WriteFormField(Stream output, string boundary, string name, string value)
        {
            // Each field is written as delimiter, boundary, a part header with the field name,
            // then the value and a terminator, all encoded as UTF-8.
            WriteText(output, StringTable.GetString506() + boundary + StringTable.GetString510() + name + StringTable.GetString511() + value + StringTable.GetString512());
        }

        private static void WriteText(Stream output, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        private static string DescribeError(int status, string body)
        {
            ErrorReply errorReply = WebClientHelper.DeserializeJson<ErrorReply>(body);
            // Prefers the message field of a JSON error body and falls back to the shortened raw
            // body.
            string text = errorReply != null && errorReply.Error != null && !string.IsNullOrEmpty(errorReply.Error.Message)
                ? errorReply.Error.Message
                : Shorten(body);
            // Statuses 401 and 429 get their own wording; any other status is quoted by number in
            // front of the text.
            switch (status)
            {
                case 401:
                    return StringTable.GetString513() + text + StringTable.GetString20();
                case 429:
                    return StringTable.GetString514() + text + StringTable.GetString20();
                default:
                    return StringTable.GetString515() + status.ToString() + StringTable.GetString4() + text;
            }
        }

        private static string Shorten(string text)
        {
            // Two table strings are replaced by a third and the result is trimmed; text over 200
            // characters keeps its first 197 characters plus a table suffix, so a 250-character
            // body comes back as 197 characters and that suffix.
            text = (text ?? string.Empty).Replace(StringTable.GetString132(), StringTable.GetString53()).Replace(StringTable.GetString89(), StringTable.GetString53()).Trim();
            if (text.Length > 200)
                return text.Substring(0, 197) + StringTable.GetString516();
            return text;
        }

        [DataContract]
        internal sealed class TranscriptionReply
        {
            [DataMember(Name = "text")]
            public string Text { get; set; }
        }

        [DataContract]
        internal sealed class ErrorReply
        {
            [DataMember(Name = "error")]
            public ErrorDetail Error { get; set; }
        }

        [DataContract]
        internal sealed class ErrorDetail
        {
            [DataMember(Name = "message")]
            public string Message { get; set; }

            [DataMember(Name = "code")]
            public string Code { get; set; }

            [DataMember(Name = "failed_generation")]
            public string FailedGeneration { get; set; }
        }

        [DataContract]
        internal sealed class ChatRequest
        {
            [DataMember(Name = "model", Order = 1)]
            public string Model { get; set; }

            [DataMember(Name = "messages", Order = 2)]
            public ChatMessage[] Messages { get; set; }

            [DataMember(Name = "reasoning_effort", Order = 3)]
            public string ReasoningEffort { get; set; }

            [DataMember(Name = "max_completion_tokens", Order = 4)]
            public int MaxCompletionTokens { get; set; }

            [DataMember(Name = "tools", Order = 5, EmitDefaultValue = false)]
            public ChatTool[] Tools { get; set; }

            [DataMember(Name = "tool_choice", Order = 6, EmitDefaultValue = false)]
            public string ToolChoice { get; set; }

            [DataMember(Name = "temperature", Order = 7, EmitDefaultValue = false)]
            public double? Temperature { get; set; }
        }

        [DataContract]
        internal sealed class ChatMessage
        {
            [DataMember(Name = "role")]
            public string Role { get; set; }

            [DataMember(Name = "content")]
            public string Content { get; set; }
        }

        [DataContract]
        internal sealed class ChatTool
        {
            [DataMember(Name = "type")]
            public string Type { get; set; }
        }

        [DataContract]
        internal sealed class ChatReply
        {
            [DataMember(Name = "choices")]
            public ChatChoice[] Choices { get; set; }
        }

        [DataContract]
        internal sealed class ChatChoice
        {
            [DataMember(Name = "message")]
            public ChatMessage Message { get; set; }
        }
    }
}
