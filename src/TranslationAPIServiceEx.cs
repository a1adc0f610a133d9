/*
 * Adds HTML-annotated text translation and file translation to the base translation service. Files
 * can be translated either with one request or as a server-side background job. Text and direct
 * file calls send one POST to "translate". The multipart/mixed content type of the reply is
 * rewritten so HttpClient can parse it. Parts are then matched by their part-name header, or by
 * position when the first part has no name. Background jobs post to "translation/file/translate"
 * for a request id, poll "translation/file/status" until Finished, fetch "translation/file/result"
 * with retries, and post a cancel when the caller's token fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FENRAVO.Common;
using FENRAVO.Common.APIService;
using FENRAVO.SerilogAbstraction;
using FENRAVO.TranslationAPI.Data;

namespace FENRAVO.TranslationAPI.Multipart
{
	/// <summary>
	/// Client, PropertiesClient, CreateRequestMessage, TranslationOptions, Logger,
	/// mServerbaseAdress and mKey are not declared here and come from the base class side.
	/// </summary>
	public class TranslationAPIServiceEx : TranslationAPIService, ITranslationAPIEx
	{
		/// <summary>
		/// Every empty-text or same-language call gets this one shared instance, so a change to it
		/// is seen by all such callers.
		/// </summary>
		private readonly TranslationWithHtmlAnnotatedResult mEmptyResults = new TranslationWithHtmlAnnotatedResult("", "", null);

		#region Constructor
		public TranslationAPIServiceEx(ServerSettings serverSettings)
			: base(serverSettings)
		{
		}
		#endregion

		#region ITranslationAPIEx
		/// <summary>
		/// Files are translated both directly and as a background job.
		/// </summary>
		public bool? CanTranslateFileAsync => true;

		/// <summary>
		/// Fills in for a null options argument of the interface TranslateFileAsync; if this is
		/// null too, null is passed on as the "options" query value.
		/// </summary>
		public string[] DefaultFileTranslationOptions { get; set; }

		/// <summary>
		/// Translates with the service's TranslationOptions.
		/// </summary>
		public Task<TranslationWithHtmlAnnotatedResult> TranslateWithHtmlAnnotationsAsync(string sourceText, CancellationToken ct)
		{
			// Forwards to the overload below with the service-wide TranslationOptions.
			return TranslateWithHtmlAnnotationsAsync(TranslationOptions, sourceText, ct);
		}

		/// <summary>
		/// Translates with the service's TranslationOptions, as a background job when shouldBeAsync;
		/// null options take DefaultFileTranslationOptions.
		/// </summary>
		public Task<FileTranslationResult> TranslateFileAsync(Stream inputStream, string format, CancellationToken ct, bool shouldBeAsync = false, IProgress<AsyncFileTranslationProgression> progressionMonitor = null, int statusRefreshPeriodicity = 1000, string[] options = null)
		{
			// An explicit empty array is kept; only null falls back to the defaults.
			options = options ?? DefaultFileTranslationOptions;
			// The background path polls job status every statusRefreshPeriodicity milliseconds,
			// while the direct path waits on a single request.
			if (shouldBeAsync)
				return TranslateFileAsyncroniouslyAsync(TranslationOptions, inputStream, format, ct, progressionMonitor, statusRefreshPeriodicity, options);
			return TranslateFileAsync(TranslationOptions, inputStream, format, ct, options);
		}
		#endregion

		/// <summary>
		/// HTML-encodes the text and turns CRLF pairs into line breaks, e.g. "a&lt;b\r\nc" becomes
		/// "&lt;html&gt;&lt;body&gt;a&amp;lt;b&lt;br/&gt;c&lt;/body&gt;&lt;/html&gt;"; a lone "\n"
		/// is left as it is.
		/// </summary>
		static string AsHtml(string text)
		{
			return $"<html><body>{WebUtility.HtmlEncode(text).Replace("\r\n", "<br/>")}</body></html>";
		}

		/// <summary>
		/// Rewrites a header such as multipart/mixed; boundary="abc"; into a content type with
		/// boundary=abc, which HttpClient can parse. The pattern needs the trailing semicolon, so
		/// any other form is left unchanged.
		/// </summary>
		void FixContentTypeHeaderMultipartMixed(HttpResponseMessage response)
		{
			//fixing multipart/mixed content type
			if (response.Content.Headers.Contains("Content-Type"))
			{
				// The header is rewritten only when it carries exactly one value.
				List<string> ls = response.Content.Headers.GetValues("Content-Type").ToList();
				if (ls.Count == 1)
				{
					String contentTypeValueOld = ls[0];
					// For the value multipart/mixed; boundary="abc"; the group captures abc, and
					// the header is rebuilt with the quotes and the trailing semicolon dropped.
					var regex = new Regex("multipart/mixed; boundary=\"(?<boundary>.+)\";");
					Match m = regex.Match(contentTypeValueOld);
					if (m.Success)
					{
						string boundary = m.Groups["boundary"].Value;

						// The raw value is removed first, so only the rebuilt typed header
						// remains.
						response.Content.Headers.Remove("Content-Type");
						response.Content.Headers.ContentType = new MediaTypeHeaderValue("multipart/mixed");
						response.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
					}
				}
			}
		}

		/// <summary>
		/// Requests format=html with the source and the annotated output returned in one
		/// multipart/mixed reply. The reply is parsed by InternalTranslateWithHtmlAnnotationsAsync.
		/// </summary>
		public async Task<TranslationWithHtmlAnnotatedResult> TranslateWithHtmlAnnotationsAsync(TranslationOptions translationOptions, string sourceText, CancellationToken ct)
		{
			// Empty or null text and identical source/target languages return the shared empty
			// result without any request.
			if (string.IsNullOrEmpty(sourceText))
				return mEmptyResults;

			if (translationOptions.SourceEqualTarget())
				return mEmptyResults;


			// The text is sent as an HTML document because the query declares format=html.
			var srcTextHtmlEncoded = AsHtml(sourceText);
			// If ct is already cancelled when Task.Run is reached, the lambda never starts and the
			// await throws rather than returning null.
			return await Task.Run(async () =>
			{
				var query = new QueryStringFormatter();

				query.Add("source", translationOptions.SourceLanguage);
				query.Add("target", translationOptions.TargetLanguage);

				query.Add("format", "html");
				query.Add("profile", translationOptions.ProfileId);
				query.Add("rawBody", "true");
				// withSource and withAnnotations ask the server for the "source" and "output"
				// parts read by the parser below.
				query.Add("withSource", "true");
				query.Add("withAnnotations", "true");

				try
				{
					using (var content = new StringContent(srcTextHtmlEncoded))
					using (var request = CreateRequestMessage("translate", HttpMethod.Post, content, $"&{query}"))
					{
						// Only the literal source "auto" tells the positional parser to expect a
						// language-detection part first.
						return await InternalTranslateWithHtmlAnnotationsAsync(request, string.Equals(translationOptions.SourceLanguage, "auto"), ct).ConfigureAwait(false);
					}
				}
				catch (TaskCanceledException) when (ct.IsCancellationRequested)
				{
					// The caller's cancellation ends in a null result rather than an exception, so
					// callers must check for null; a client timeout is thrown.
					return null;
				}

			}, ct);

		}

		/// <summary>
		/// Any outcome that yields no source and output pair falls through to the error at the end:
		/// a failure status, a body that is not multipart/mixed, or missing parts.
		/// </summary>
		private async Task<TranslationWithHtmlAnnotatedResult> InternalTranslateWithHtmlAnnotationsAsync(HttpRequestMessage request, bool detectedLanguageExpected, CancellationToken ct)
		{
			var response = await Client.SendAsync(request, ct)
									   .ConfigureAwait(false);
			FixContentTypeHeaderMultipartMixed(response);


			if (response.IsSuccessStatusCode && response.Content.IsMimeMultipartContent("mixed"))
			{
				var streamProvider = await response.Content.ReadAsMultipartAsync(ct)
														   .ConfigureAwait(false);

				string translation;
				string translationWithHtmlAnnotations;
				LanguageDetection detectedLanguage = null;

				//alternatively we might optionally parse headers "part-name"
				if (streamProvider.Contents.Count >= 0)
				{
					// The first part decides the strategy: if it has a part-name header, every
					// part is matched by name; otherwise parts are taken by position.
					var partName = GetHeadersPartName(streamProvider.Contents[0]);

					if (partName != null)
					{
						translation = null;
						translationWithHtmlAnnotations = null;

						// Each lambda assigns a captured local, so after parsing the locals hold
						// whichever parts were present. Unknown names are skipped, and a repeated
						// name keeps the last part. The "source" part fills translation and the
						// "output" part fills translationWithHtmlAnnotations.
						var actions = new Dictionary<string, Func<HttpContent, CancellationToken, Task>>()
										  {
											  {
												  "detectedLanguage",async (content, innerCt) =>     detectedLanguage      = await APIServiceBase.ReadAsValidJSONWarningErrorAsync<LanguageDetection>(content).ConfigureAwait(false)
											  },
											  {
												  "source",        async (content, innerCt) =>     translation           = await content.ReadAsStringAsync().ConfigureAwait(false)
											  },
											  {
												  "output",       async (content, innerCt) =>     translationWithHtmlAnnotations  = await content.ReadAsStringAsync().ConfigureAwait(false)
											  }
										  };

						await ParseMultiPartAsync(streamProvider, actions, ct).ConfigureAwait(false);
					}
					else
					{
						// Positional layout: with source "auto", detection is part 0, source is
						// part 1 and output is part 2; otherwise source is part 0 and output is
						// part 1.
						int startIndex = 0;

						//1 our api always return detectedLanguage content at index 0
						if (detectedLanguageExpected)
						{
							detectedLanguage = await ReadDetectedLanguageAsync(streamProvider.Contents[0])
										.ConfigureAwait(false);
							startIndex = 1;
						}

						//2 then source & output parts follow
						if (streamProvider.Contents.Count >= startIndex + 2)
						{
							translation = await streamProvider.Contents[startIndex]
															  .ReadAsStringAsync()
															  .ConfigureAwait(false);

							// The pre-increment moves from the source part to the output part that
							// follows it.
							translationWithHtmlAnnotations = await streamProvider.Contents[++startIndex]
																				 .ReadAsStringAsync()
																				 .ConfigureAwait(false);
						}
						else
						{
							// Too few parts leaves both texts null, which leads to the error
							// thrown below.
							translation = null;
							translationWithHtmlAnnotations = null;
						}
					}

					// Both texts are required; the detected language may stay null.
					if (translation != null && translationWithHtmlAnnotations != null)
					{
						return new TranslationWithHtmlAnnotatedResult(translation, translationWithHtmlAnnotations, detectedLanguage);
					}
				}
			}

			// The exception is built from the response and thrown, so a caller never gets a
			// half-filled result from this method.
			throw await APIServiceBase.TryToExtractInfoFromErrorResponse(response).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns the first part-name value, or null when the part has no such header.
		/// </summary>
		static string GetHeadersPartName(HttpContent content)
		{
			if (content.Headers.TryGetValues("part-name", out IEnumerable<string> partNames))
				return partNames.FirstOrDefault();
			return null;
		}

		/// <summary>
		/// Runs the matching action for each part, one after another in the order the parts
		/// arrived.
		/// </summary>
		private async Task<Dictionary<string, object>> ParseMultiPartAsync(MultipartMemoryStreamProvider streamProvider, Dictionary<string, Func<HttpContent, CancellationToken, Task>> actions, CancellationToken ct)
		{
			var ret = new Dictionary<string, object>();
			foreach (var content in streamProvider.Contents)
			{
				var partName = GetHeadersPartName(content);
				if (actions.TryGetValue(partName, out var action))
					await action(content, ct).ConfigureAwait(false);
			}

			return ret;
		}

		/// <summary>
		/// Returns null when the part is named other than detectedLanguage; a part with no name is
		/// read by its position. Read errors are logged and swallowed so the translation can still
		/// be returned.
		/// </summary>
		private static async Task<LanguageDetection> ReadDetectedLanguageAsync(HttpContent content)
		{
			LanguageDetection detectedLanguage = null;

			// The coalesce treats an unnamed part as the detection part, so positional replies are
			// still read.
			if (string.Equals(GetHeadersPartName(content) ?? "detectedLanguage", "detectedLanguage"))
			{
				try
				{
					detectedLanguage = await APIServiceBase.ReadAsValidJSONWarningErrorAsync<LanguageDetection>(content)
														   .ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					// A malformed detection part is logged and yields null, so the translation
					// itself can still be returned.
					Logger.Error(ex, "ReadDetectedLanguageAsync exception raised by ReadAsValidJSONWarningErrorAsync.");
				}
			}
			return detectedLanguage;
		}

		/// <summary>
		/// Returns null when the part is named other than output; a part with no name is read by its
		/// position.
		/// </summary>
		private static async Task<FileTranslationResult> ReadOutputStreamAsync(HttpContent content)
		{
			FileTranslationResult fileTranslationResult = null;
			// An unnamed part counts as the output part, in the same way as in
			// ReadDetectedLanguageAsync.
			if (string.Equals(GetHeadersPartName(content) ?? "output", "output"))
			{
				var outStream = await content.ReadAsStreamAsync()
											 .ConfigureAwait(false);
				// The part's stream is handed to the result without being read into a copy here.
				fileTranslationResult = new FileTranslationResult(outStream);
			}
			return fileTranslationResult;
		}

		public async Task<FileTranslationResult> TranslateFileAsync(TranslationOptions translationOptions,
																	Stream inputStream,
																	string format,
																	CancellationToken ct,
																	string[] options = null)
		{
			// Equal languages, both null included, return the caller's own input stream wrapped as
			// the result, and no request is sent.
			if (string.Equals(translationOptions.SourceLanguage, translationOptions.TargetLanguage))
				return new FileTranslationResult(inputStream);

			return await Task.Run(async () =>
			{
				var query = new QueryStringFormatter();

				// A null source is sent as "auto". The equality check above sees the raw null, so
				// a null source with a set target still goes to the server.
				query.Add("source", translationOptions.SourceLanguage ?? "auto");
				query.Add("target", translationOptions.TargetLanguage);
				query.Add("profile", translationOptions.ProfileId);
				query.Add("format", format);
				query.Add("rawBody", "true");
				query.Add("options", options);

				using (var request = CreateRequestMessage("translate", HttpMethod.Post, new StreamContent(inputStream), $"&{query}"))
				{
					return await InternalFileTranslationResult(request, ct);
				}
			}, ct);
		}

		/// <summary>
		/// Shared by direct file translation and by the background job's result fetch. A multipart
		/// reply is split into detection and document parts; any other successful body is the
		/// document itself.
		/// </summary>
		private async Task<FileTranslationResult> InternalFileTranslationResult(HttpRequestMessage request, CancellationToken ct)
		{
			var response = await Client.SendAsync(request, ct)
									   .ConfigureAwait(false);
			FixContentTypeHeaderMultipartMixed(response);

			if (response.IsSuccessStatusCode)
			{
				// Any multipart subtype is accepted here, while the text path requires "mixed".
				if (response.Content.IsMimeMultipartContent())
				{
					var streamProvider = await response.Content.ReadAsMultipartAsync(ct)
															   .ConfigureAwait(false);

					LanguageDetection detectedLanguage = null;
					FileTranslationResult fileTranslationResult = null;
					//alternatively we might optionally parse headers "part-name"
					if (streamProvider.Contents.Count >= 0)
					{
						var partName = GetHeadersPartName(streamProvider.Contents[0]);
						if (partName != null)
						{
							// Named parts: "detectedLanguage" is read as JSON and "output" becomes
							// the result stream; other names are ignored.
							var actions = new Dictionary<string, Func<HttpContent, CancellationToken, Task>>()
											  {
												  {
													  "detectedLanguage",async (content, innerCt) =>     detectedLanguage = await APIServiceBase.ReadAsValidJSONWarningErrorAsync<LanguageDetection>(content).ConfigureAwait(false)
												  },
												  {
													  "output",      async (content, innerCt) =>      {
																														var stream = await content.ReadAsStreamAsync().ConfigureAwait(false);
																														fileTranslationResult =new FileTranslationResult(stream);
																													}
												  }
											  };

							await ParseMultiPartAsync(streamProvider, actions, ct).ConfigureAwait(false);
						}
						else if (streamProvider.Contents.Count >= 2)
						{
							//1 our api always return detectedLanguage content at index 0 (first part)
							detectedLanguage = await ReadDetectedLanguageAsync(streamProvider.Contents[0])
												   .ConfigureAwait(false);
							//2 then always the part[1] contains document
							fileTranslationResult = await ReadOutputStreamAsync(streamProvider.Contents[1])
														.ConfigureAwait(false);
						}

						// Detection values are copied onto the result only when both the document
						// and the detection were found.
						if (fileTranslationResult != null && detectedLanguage != null)
						{
							fileTranslationResult.DetectedLanguage = detectedLanguage.DetectedLanguage;
							fileTranslationResult.DetectedLanguageConfidence = detectedLanguage.DetectedLanguageConfidence;
						}
						// May be null when no output part was found, for example a named reply
						// without an "output" part.
						return fileTranslationResult;
					}
				}
				else
				{
					// A successful body that is not multipart is taken whole as the translated
					// document.
					var outStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
					return new FileTranslationResult(outStream);
				}
			}

			// Reached when the status code is not a success.
			throw await APIServiceBase.TryToExtractInfoFromErrorResponse(response).ConfigureAwait(false);
		}

		#region TranslateFile 

		/// <summary>
		/// The "error" member may be an object with "message", a plain string, or any other token,
		/// which is used as text. For {"error":{"message":"x"}} an Exception with "x" is thrown. An
		/// error object without "message" gives null, and nothing is thrown.
		/// </summary>
		static void ThrowIfError(JObject contentJObject)
		{
			string errorMessage = null;

			var error = contentJObject["error"];
			if (error != null)
			{
				switch (error.Type)
				{
					case JTokenType.Object:
						errorMessage = (string)error["message"];
						break;

					case JTokenType.String:
						errorMessage = (string)error;
						break;

					default:
						errorMessage = error.ToString();
						break;
				}
			}

			if (errorMessage != null)
				throw new Exception(errorMessage);
		}

		/// <summary>
		/// Errors in the body are checked first. A requestId that is not a JSON string, such as a
		/// number, gives null.
		/// </summary>
		static string GetRequestId(JObject contentJObject)
		{
			ThrowIfError(contentJObject);

			string value = null;

			var token = contentJObject["requestId"];
			if (token != null)
			{
				if (token.Type == JTokenType.String)
					value = (string)token;
			}

			return value;
		}

		/// <summary>
		/// Posts the file with async=true and reads the JSON reply for the job's request id. A
		/// failure status is turned into an exception from the response.
		/// </summary>
		private async Task<string> StartTranslateFileAsyncroniouslyAsync(TranslationOptions translationOptions,
																		 Stream inputStream,
																		 string format,
																		 CancellationToken ct,
																		 string[] options)
		{
			var query = new QueryStringFormatter();

			query.Add("source", translationOptions.SourceLanguage ?? "auto");
			query.Add("target", translationOptions.TargetLanguage);
			query.Add("profile", translationOptions.ProfileId);
			query.Add("format", format);
			query.Add("async", "true");
			query.Add("rawBody", "true");
			query.Add("options", options);

			using (var content = new StreamContent(inputStream))
			using (var request = CreateRequestMessage("translation/file/translate", HttpMethod.Post, content, $"&{query}"))
			using (var response = await Client.SendAsync(request, ct)
											  .ConfigureAwait(false))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
					using (var reader = new JsonTextReader(new StreamReader(stream)))
					{
						var contentJObject = JObject.Load(reader);
						return GetRequestId(contentJObject);
					}
				}

				throw await APIServiceBase.TryToExtractInfoFromErrorResponse(response).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// A server error (status 500 to 599) or a network failure becomes a WaitingForReconnection
		/// progression, so polling continues. Any other APIException propagates.
		/// </summary>
		private async Task<AsyncFileTranslationProgression> TranslateFileStatusAsync(string requestId, IProgress<AsyncFileTranslationProgression> progressionMonitor, CancellationToken ct)
		{
			string url = $"{mServerbaseAdress}translation/file/status?key={mKey}&requestId={requestId}";

			AsyncFileTranslationProgression progression;

			using (var request = new HttpRequestMessage(HttpMethod.Get, url))
			{
				try
				{
					using (var response = await Client.SendAsync(request, ct))
					{
						progression = await APIServiceBase.ReadAsValidJSONWarningErrorAsync<AsyncFileTranslationProgression>(response)
														  .ConfigureAwait(false);
					}
				}
				catch (APIException apiex)
				{
					// The range is inclusive, so exactly 500 and 599 both count as server errors.
					if (500 <= (int)apiex.StatusCode && (int)apiex.StatusCode <= 599)
					{
						progression =
							new AsyncFileTranslationProgression
							{
								Status = AsyncFileTranslationStatus.WaitingForReconnection,
								ErrorDescription = apiex.GetInnerMostSignificantMessage()
							};
					}
					else

						throw;
				}
				catch (HttpRequestException httpRequestEx)
				{
					progression =
						new AsyncFileTranslationProgression
						{
							Status = AsyncFileTranslationStatus.WaitingForReconnection,
							ErrorDescription = httpRequestEx.GetInnerMostSignificantMessage()
						};
				}
			}

			// A null read result is returned as it is and is not reported.
			if (progression != null)
			{
				progression.RequestId = requestId;
				// An exception thrown by the progress monitor is logged and swallowed, so a
				// failing monitor does not stop the job.
				try
				{
					progressionMonitor?.Report(progression);
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "TranslateFileStatusAsync exception raised by IProgress {@requestId})", requestId);
				}
			}

			return progression;
		}

		/// <summary>
		/// Reports only whether the server accepted the cancel. A failure status gives false rather
		/// than an exception.
		/// </summary>
		public async Task<bool> TranslateFileCancelAsync(string requestId, CancellationToken ct)
		{
			string url = $"{mServerbaseAdress}translation/file/cancel?key={mKey}&requestId={requestId}";
			//POST


			using (var request = new HttpRequestMessage(HttpMethod.Post, url))
			using (var response = await PropertiesClient.SendAsync(request, ct))
			{
				return response.IsSuccessStatusCode;
			}
		}

		/// <summary>
		/// Fetches the finished document through the same multipart parsing as direct translation.
		/// </summary>
		private async Task<FileTranslationResult> TranslateFileResultAsync(string requestId, CancellationToken ct)
		{
			string url = $"{mServerbaseAdress}translation/file/result?key={mKey}&requestId={requestId}";

			using (var request = new HttpRequestMessage(HttpMethod.Get, url))
			{
				return await InternalFileTranslationResult(request, ct).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Retries until a result is returned or the token is cancelled. Other exceptions propagate
		/// at once. If the token is already cancelled before an attempt, the loop ends and returns
		/// null.
		/// </summary>
		async Task<FileTranslationResult> TranslateFileResultWithRetryAsync(string requestId, int minimalDelay, IProgress<AsyncFileTranslationProgression> progressionMonitor, CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// Reset each pass, so a server-given delay applies only to the retry right after
				// that error.
				int retryDelay = minimalDelay;

				AsyncFileTranslationProgression progression;
				try
				{
					return await TranslateFileResultAsync(requestId, cancellationToken);
				}
				catch (APIException exRetryable) when (exRetryable.IsRetryable)
				{
					// Example: a MinimalRetryDelay of 250 waits 1000 ms, and 3000 waits 3000 ms.
					// Network errors keep minimalDelay.
					retryDelay = Math.Max(1000, exRetryable.MinimalRetryDelay);

					progression =
						new AsyncFileTranslationProgression
						{
							Status = AsyncFileTranslationStatus.WaitingForReconnection,
							ErrorDescription = exRetryable.GetInnerMostSignificantMessage()
						};
				}
				catch (HttpRequestException httpEx)
				{
					progression =
						new AsyncFileTranslationProgression
						{
							Status = AsyncFileTranslationStatus.WaitingForReconnection,
							ErrorDescription = httpEx.GetInnerMostSignificantMessage()
						};
				}

				// Both catch branches set progression, so it is assigned whenever this point is
				// reached.
				if (progressionMonitor != null)
				{
					progression.RequestId = requestId;
					try
					{
						progressionMonitor.Report(progression);
					}
					catch (Exception ex)
					{
						Logger.Error(ex, "TranslateFileResultAsync exception raised by IProgress {@requestId})", requestId);
					}
				}

				// Cancellation during the wait throws instead of leaving the loop.
				await Task.Delay(retryDelay, cancellationToken);
			}
			return null;
		}

		public async Task<FileTranslationResult> TranslateFileAsyncroniouslyAsync(TranslationOptions translationOptions,
																				  Stream inputStream,
																				  string format,
																				  CancellationToken ct,
																				  IProgress<AsyncFileTranslationProgression> progressionMonitor = null,
																				  int statusRefreshPeriodicity = 1000,
																				  string[] options = null)
		{
			// The same-language shortcut returns the input stream, as direct translation does,
			// without creating a job.
			if (string.Equals(translationOptions.SourceLanguage, translationOptions.TargetLanguage))
				return new FileTranslationResult(inputStream);

			return await Task.Run(async () =>
			{
				/**
				 * 1 call: async translation further parameters identical to language/translate
				 * 
				 * async query will return a request Id immediately, so that we may build at least the stream providers
				 * 
				 */
				string requestId = await StartTranslateFileAsyncroniouslyAsync(translationOptions, inputStream, format, ct, options);

				// A null or empty request id ends with a null result and no polling.
				if (!string.IsNullOrEmpty(requestId))
				{
					try
					{
						/**
						 * 2 call: query the status, then while not finished, wait and query it again
						 * 
						 *     2A while registered, importing, started, pending or exporting
						 *        wait statusRefreshPeriodicity
						 * 
						 *     2B if progression.Status == WaitingForReconnection
						 *        give the server some more time to recover from error
						 *     
						 *     2C if progression.Status == Error
						 *        throw
						 *        	
						 */
						AsyncFileTranslationProgression progression = await TranslateFileStatusAsync(requestId, progressionMonitor, ct);

						// A status that has no case below gets no delay, so the next poll follows
						// right away.
						while (progression.Status != AsyncFileTranslationStatus.Finished)
						{
							switch (progression.Status)
							{
								case AsyncFileTranslationStatus.Registered:
								case AsyncFileTranslationStatus.Import:
								case AsyncFileTranslationStatus.Started:
								case AsyncFileTranslationStatus.Pending:
								case AsyncFileTranslationStatus.Export:
									await Task.Delay(TimeSpan.FromMilliseconds(statusRefreshPeriodicity), ct);
									break;

								case AsyncFileTranslationStatus.WaitingForReconnection:
									// Example: with the default 1000 ms, a reconnecting server is
									// given 3000 ms before the next poll.
									await Task.Delay(TimeSpan.FromMilliseconds(statusRefreshPeriodicity * 3), ct);
									break;

								case AsyncFileTranslationStatus.Error:
									// This is not an OperationCanceledException, so it skips the
									// cancel request below and reaches the caller.
									throw new APIException($"{progression.ErrorDescription} (error received for requestId:{requestId})");
							}

							/*
							 * this query might throw/raise an exception if one of the underlying progression (export, import & translate is in error)
							 * 
							 * NB. 
							 * We don't test anymore if export/import has been successfull even partially since we don't cancel anymore on user's demand but
							 * instead upon cancelToken event
							 */
							progression = await TranslateFileStatusAsync(requestId, progressionMonitor, ct);
						}

						/**
						 * 3 call: retrieve the translated file
						 */
						return await TranslateFileResultWithRetryAsync(requestId, 1000, progressionMonitor, ct);
					}
					catch (OperationCanceledException)
					{
						// ct is already cancelled here, so the cancel request gets its own
						// five-second token. Its result is ignored, and the original cancellation
						// is rethrown.
						await TranslateFileCancelAsync(requestId, new CancellationTokenSource(5000).Token);
						throw;
					}
				}

				// Reached only when no request id was obtained.
				return null;

			}, ct);
		}
		#endregion
	}
}
