// Stand-in for the translation web service, which can't be had here: an HttpListener that answers
// the calls the library makes, computing each answer from the request. It is not the real server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TranslationServerStub
{
    public class TranslationServer
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly ConcurrentDictionary<string, Job> mJobs = new ConcurrentDictionary<string, Job>();
        private string mBasePath;

        /// <summary>
        /// Whether each part of a multipart answer carries its part-name header; without it the
        /// parts are read by position.
        /// </summary>
        public bool NamesParts = true;

        /// <summary>
        /// A document translated in the background, moved on one stage by each status poll.
        /// </summary>
        private class Job
        {
            public NameValueCollection Query;
            public string Document;
            public string BatchId = Guid.NewGuid().ToString("N");
            public long CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            public long? FinishedAt;
            public bool Cancelled;
            public string Status = "registered";
            public int FinishedSteps;
            public int TotalSteps;
            public string Description;
        }

        /// <summary>
        /// Listens on the prefix, e.g. http://127.0.0.1:5000/, and serves in the background.
        /// </summary>
        public void Start(string prefix)
        {
            mBasePath = new Uri(prefix).AbsolutePath;
            mListener.Prefixes.Add(prefix);
            mListener.Start();
            Task.Run(ServeAsync);
        }

        public void Stop()
        {
            mListener.Close();
        }

        private async Task ServeAsync()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await mListener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var query = request.QueryString;
            var path = request.Url.AbsolutePath.Substring(mBasePath.Length);
            var document = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            try
            {
                if (string.IsNullOrEmpty(query["key"]))
                {
                    WriteError(response, 401, "A key is required.");
                    return;
                }

                Job job = null;
                if (path.StartsWith("translation/file/") && path != "translation/file/translate" && !mJobs.TryGetValue(query["requestId"] ?? "", out job))
                {
                    WriteError(response, 404, $"No job has the requestId '{query["requestId"]}'.");
                    return;
                }

                string error;
                switch (request.HttpMethod + " " + path)
                {
                    case "POST translate":
                        error = UnsupportedLanguage(query) ?? UnreadableFormat(query["format"]);
                        if (error != null)
                            WriteError(response, 400, error);
                        else
                            WriteTranslation(response, query, document);
                        break;

                    case "POST translation/file/translate":
                        error = UnsupportedLanguage(query);
                        if (error != null)
                        {
                            WriteError(response, 400, error);
                            break;
                        }
                        var requestId = Guid.NewGuid().ToString("N");
                        mJobs[requestId] = new Job { Query = query, Document = document, TotalSteps = document.TrimEnd('\n').Split('\n').Length };
                        Write(response, 200, "application/json", JsonSerializer.Serialize(new { requestId }));
                        break;

                    case "GET translation/file/status":
                        lock (job)
                        {
                            WriteStatus(response, job);
                            if (!job.Cancelled)
                                Advance(job);
                        }
                        break;

                    case "GET translation/file/result":
                        if (job.Status != "finished" || job.Cancelled)
                            WriteError(response, 400, $"The job is {(job.Cancelled ? "cancelled" : job.Status)}, not finished.");
                        else
                            WriteTranslation(response, job.Query, job.Document);
                        break;

                    case "POST translation/file/cancel":
                        job.Cancelled = true;
                        Write(response, 200, "application/json", "{}");
                        break;

                    default:
                        WriteError(response, 404, $"No call {request.HttpMethod} {path}.");
                        break;
                }
            }
            finally
            {
                response.Close();
            }
        }

        private static string UnsupportedLanguage(NameValueCollection query)
        {
            if (query["source"] != "auto" && !Translator.CommonWords.ContainsKey(query["source"] ?? ""))
                return $"The source language '{query["source"]}' is not supported.";
            if (!Translator.CommonWords.ContainsKey(query["target"] ?? ""))
                return $"The target language '{query["target"]}' is not supported.";
            return null;
        }

        /// <summary>
        /// Null for the formats the stand-in reads, html and text; else the error that says so.
        /// </summary>
        private static string UnreadableFormat(string format)
        {
            return format == "html" || format == "text" ? null : $"The format '{format}' can't be read; html and text can.";
        }

        /// <summary>
        /// Registered, import, started with one step a poll for each line, export, finished; an
        /// unreadable format ends in error after import.
        /// </summary>
        private static void Advance(Job job)
        {
            switch (job.Status)
            {
                case "registered":
                    job.Status = "import";
                    break;
                case "import":
                    job.Description = UnreadableFormat(job.Query["format"]);
                    job.Status = job.Description == null ? "started" : "error";
                    break;
                case "started":
                    if (job.FinishedSteps < job.TotalSteps)
                        job.FinishedSteps++;
                    else
                        job.Status = "export";
                    break;
                case "export":
                    job.Status = "finished";
                    job.FinishedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    break;
            }
        }

        private static void WriteStatus(HttpListenerResponse response, Job job)
        {
            var fields = new Dictionary<string, object>
            {
                ["batchId"] = job.BatchId,
                ["createdAt"] = job.CreatedAt,
                ["expireAt"] = job.CreatedAt + (long)TimeSpan.FromDays(1).TotalMilliseconds,
                ["cancelled"] = job.Cancelled,
                ["status"] = job.Status,
                ["finishedSteps"] = job.FinishedSteps,
                ["totalSteps"] = job.TotalSteps,
            };
            if (job.FinishedAt.HasValue)
                fields["finishedAt"] = job.FinishedAt.Value;
            if (job.Description != null)
                fields["description"] = job.Description;
            Write(response, 200, "application/json", JsonSerializer.Serialize(fields));
        }

        /// <summary>
        /// The multipart answer of a translation: the detected language when the source is auto, the
        /// source when asked for, and the output.
        /// </summary>
        private void WriteTranslation(HttpListenerResponse response, NameValueCollection query, string document)
        {
            var html = query["format"] == "html";
            var type = html ? "text/html; charset=utf-8" : "text/plain; charset=utf-8";
            var parts = new List<(string Name, string Type, string Body)>();
            if (query["source"] == "auto")
            {
                var detected = Translator.Detect(document);
                parts.Add(("detectedLanguage", "application/json", JsonSerializer.Serialize(new { detectedLanguage = detected.Key, detectedLanguageConfidence = detected.Value })));
            }
            if (query["withSource"] == "true")
                parts.Add(("source", type, document));
            // The output is only the document upper-cased, with markup kept and words wrapped in
            // spans when annotations are asked for. Unlike the translation service it imitates,
            // nothing is put into the target language, which only has to be one of the four keys
            // of CommonWords.
            parts.Add(("output", type, Translator.Translate(document, html, query["withAnnotations"] == "true")));

            var boundary = Guid.NewGuid().ToString("N");
            var body = new StringBuilder();
            foreach (var part in parts)
                body.Append($"--{boundary}\r\nContent-Type: {part.Type}\r\n{(NamesParts ? $"part-name: {part.Name}\r\n" : "")}\r\n{part.Body}\r\n");
            body.Append($"--{boundary}--\r\n");
            Write(response, 200, $"multipart/mixed; boundary=\"{boundary}\";", body.ToString());
        }

        private static void WriteError(HttpListenerResponse response, int statusCode, string message)
        {
            Write(response, statusCode, "application/json", JsonSerializer.Serialize(new { error = new { message } }));
        }

        private static void Write(HttpListenerResponse response, int statusCode, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = statusCode;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
