/*
 * End-to-end tests of the translation client against an in-process TranslationServer. A fixture
 * starts the server on a free loopback port and shares it across the class, and each test builds a
 * fresh service pointed at it. The assertions follow what that server computes: upper-cased text,
 * a language guessed from common words, and a job that moves one stage per status poll. The tests
 * cover annotated text, direct and background file translation, cancellation, the interface
 * overloads and errors reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FENRAVO.Common.APIService;
using FENRAVO.TranslationAPI;
using FENRAVO.TranslationAPI.Multipart;
using TranslationServerStub;
using Xunit;

namespace FENRAVO.TranslationAPI.Multipart.Tests
{
    /// <summary>
    /// The stand-in translation server, on a free loopback port for the tests' process.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly string Address;
        public readonly TranslationServer Server = new TranslationServer();

        public ServerFixture()
        {
            // Port 0 lets the system pick a free port; the probe is stopped at once so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Server.Start(Address);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// Reports on the calling thread, so that the tests see each progression in order.
    /// </summary>
    public class SyncProgress : IProgress<AsyncFileTranslationProgression>
    {
        public readonly List<AsyncFileTranslationProgression> Reported = new List<AsyncFileTranslationProgression>();
        /// <summary>
        /// Does nothing by default; a test sets it to react to a given progression as it is
        /// reported.
        /// </summary>
        public Action<AsyncFileTranslationProgression> OnReport = p => { };

        public void Report(AsyncFileTranslationProgression value)
        {
            Reported.Add(value);
            OnReport(value);
        }
    }

    /// <summary>
    /// One fixture means one server for every test of this class. xUnit runs those tests one after
    /// another, which lets a test change NamesParts and then put it back.
    /// </summary>
    public class TranslationServiceTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture mServer;

        public TranslationServiceTests(ServerFixture server)
        {
            mServer = server;
        }

        private TranslationAPIServiceEx Service(string source, string target, string key = "test-key")
        {
            return new TranslationAPIServiceEx(new ServerSettings { ServerBaseAddress = mServer.Address, Key = key })
            {
                TranslationOptions = new TranslationOptions { SourceLanguage = source, TargetLanguage = target }
            };
        }

        private static Stream Document(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private static string Read(FileTranslationResult result)
        {
            return new StreamReader(result.OutputStream).ReadToEnd();
        }

        [Fact]
        public async Task TranslatesTextWithHtmlAnnotations()
        {
            var service = Service("auto", "fr");

            // The client sends the text as HTML with CRLF turned into <br/>, as the expected
            // Source shows. Four of the six words (the, is, on, the) are English common words,
            // hence en at 4/6. The server upper-cases the text outside tags and wraps each word in
            // a span.
            var result = await service.TranslateWithHtmlAnnotationsAsync(service.TranslationOptions, "the cat\r\nis on the table", CancellationToken.None);

            Assert.Equal("<html><body>the cat<br/>is on the table</body></html>", result.Source);
            Assert.Equal("<html><body><span>THE</span> <span>CAT</span><br/><span>IS</span> <span>ON</span> <span>THE</span> <span>TABLE</span></body></html>", result.Target);
            Assert.Equal("en", result.SourceDetectedLanguage.DetectedLanguage);
            Assert.Equal(4.0 / 6, result.SourceDetectedLanguage.DetectedLanguageConfidence, 3);

            // An empty key would be refused, so getting the empty result shows no request was sent.
            var empty = await Service("en", "fr", "").TranslateWithHtmlAnnotationsAsync(service.TranslationOptions, "", CancellationToken.None);
            Assert.Equal("", empty.Source);
            Assert.Equal("", empty.Target);
        }

        [Fact]
        public async Task TranslatesFileDirectly()
        {
            var service = Service("auto", "fr");

            // The source is auto, so the answer carries a detectedLanguage part; five of the seven
            // words are German common words, so de wins.
            var result = await service.TranslateFileAsync(service.TranslationOptions, Document("das ist nicht gut\nund die Katze"), "text", CancellationToken.None);

            Assert.Equal("DAS IST NICHT GUT\nUND DIE KATZE", Read(result));
            Assert.Equal("de", result.DetectedLanguage);

            // Parts without a part-name header are read by position: the detected language, then
            // the document.
            mServer.Server.NamesParts = false;
            try
            {
                var positional = await service.TranslateFileAsync(service.TranslationOptions, Document("das ist nicht gut"), "text", CancellationToken.None);
                Assert.Equal("DAS IST NICHT GUT", Read(positional));
                Assert.Equal("de", positional.DetectedLanguage);
            }
            finally
            {
                // This is restored in finally because the shared server would otherwise leave
                // parts unnamed for later tests.
                mServer.Server.NamesParts = true;
            }

            var input = Document("same");
            // Source and target are equal, and getting back the very same input stream shows the
            // call returns it untouched.
            var same = await service.TranslateFileAsync(new TranslationOptions { SourceLanguage = "fr", TargetLanguage = "fr" }, input, "text", CancellationToken.None);
            Assert.Same(input, same.OutputStream);
        }

        [Fact]
        public async Task TranslatesFileAsBackgroundJobWithProgressions()
        {
            var service = Service("en", "fr");
            var progress = new SyncProgress();

            // Two lines give TotalSteps 2, and each poll reports the status before advancing it.
            // The stages are registered, import, started at 0, 1 and 2 steps, export, and
            // finished, hence seven messages.
            var result = await service.TranslateFileAsyncroniouslyAsync(service.TranslationOptions, Document("<p>first line</p>\n<p>second</p>"), "html", CancellationToken.None, progress, 10);

            Assert.Equal("<p>FIRST LINE</p>\n<p>SECOND</p>", Read(result));
            Assert.Equal(
                new[] { "Registered", "Reading the document", "Translating: 0%", "Translating: 50%", "Translating: 100%", "Writing the translated document", "Finished" },
                progress.Reported.Select(p => p.ProgressionMessage));
            Assert.All(progress.Reported, p => Assert.False(string.IsNullOrEmpty(p.RequestId)));
            Assert.NotNull(progress.Reported.Last().FinishedAt);

            // Registration does not check the format, so the docx job is accepted. Its import
            // stage then ends in error, with the format message as description, which the call
            // throws as an APIException.
            var error = await Assert.ThrowsAsync<APIException>(() => service.TranslateFileAsyncroniouslyAsync(service.TranslationOptions, Document("binary"), "docx", CancellationToken.None, null, 10));
            Assert.Contains("'docx' can't be read", error.Message);
        }

        [Fact]
        public async Task CancelsBackgroundJob()
        {
            var service = Service("en", "fr");
            var cancellation = new CancellationTokenSource();
            var progress = new SyncProgress();
            // Cancelling on the first Started report stops the client's polling, while the job
            // itself stays on the server.
            progress.OnReport = p =>
            {
                if (p.Status == AsyncFileTranslationStatus.Started)
                    cancellation.Cancel();
            };

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.TranslateFileAsyncroniouslyAsync(service.TranslationOptions, Document("one\ntwo\nthree"), "text", cancellation.Token, progress, 10));

            Assert.Equal(AsyncFileTranslationStatus.Started, progress.Reported.Last().Status);
            // The job left behind can still be cancelled by its RequestId. The server answers 404
            // for an unknown id, which the call returns as false.
            Assert.True(await service.TranslateFileCancelAsync(progress.Reported.Last().RequestId, CancellationToken.None));
            Assert.False(await service.TranslateFileCancelAsync("unknown", CancellationToken.None));
        }

        [Fact]
        public async Task TranslatesThroughTheInterface()
        {
            // These overloads take no options and translate with the TranslationOptions set on the
            // service, here en to es.
            ITranslationAPIEx api = Service("en", "es");

            var text = await api.TranslateWithHtmlAnnotationsAsync("a cat", CancellationToken.None);
            var direct = await api.TranslateFileAsync(Document("a dog"), "text", CancellationToken.None);
            var job = await api.TranslateFileAsync(Document("a bird"), "text", CancellationToken.None, true, null, 10);

            Assert.Equal("<html><body><span>A</span> <span>CAT</span></body></html>", text.Target);
            Assert.Equal("A DOG", Read(direct));
            Assert.Equal("A BIRD", Read(job));
        }

        [Fact]
        public async Task ServerErrorsReachTheCallerAsApiException()
        {
            // xx is not one of the server's languages, so it answers 400; a 4xx other than 429 is
            // not retryable.
            var service = Service("xx", "fr");
            var language = await Assert.ThrowsAsync<APIException>(() => service.TranslateWithHtmlAnnotationsAsync(service.TranslationOptions, "a cat", CancellationToken.None));
            Assert.Equal(HttpStatusCode.BadRequest, language.StatusCode);
            Assert.Equal("The source language 'xx' is not supported.", language.Message);
            Assert.False(language.IsRetryable);

            // The server checks the key before anything else, so an empty key is refused with 401
            // before any job is registered.
            var noKey = Service("en", "fr", "");
            var key = await Assert.ThrowsAsync<APIException>(() => noKey.TranslateFileAsyncroniouslyAsync(noKey.TranslationOptions, Document("a cat"), "text", CancellationToken.None));
            Assert.Equal(HttpStatusCode.Unauthorized, key.StatusCode);
            Assert.Equal("A key is required.", key.Message);
        }
    }
}
