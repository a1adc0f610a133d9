/*
 * Unit tests, run without a server, of the job progression type and of error parsing. They check
 * the message and percentage each status gives, and how a progression fills its unset fields from
 * an earlier one. They check that Unix-millisecond dates read and write back unchanged when the
 * local zone is not UTC. They also check the retry flag, delay and message an error response
 * yields.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using FENRAVO.Common.APIService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FENRAVO.TranslationAPI.Multipart.Tests
{
    public class ProgressionTests
    {
        [Fact]
        public void ProgressionMessageAndPercentFollowTheStatus()
        {
            var error = new AsyncFileTranslationProgression { Status = AsyncFileTranslationStatus.Error, ErrorDescription = "bad input" };
            var started = new AsyncFileTranslationProgression { Status = AsyncFileTranslationStatus.Started, FinishedSteps = 3, TotalSteps = 8 };
            var startedWithoutTotal = new AsyncFileTranslationProgression { Status = AsyncFileTranslationStatus.Started, FinishedSteps = 0, TotalSteps = 0 };
            var export = new AsyncFileTranslationProgression { Status = AsyncFileTranslationStatus.Export };

            Assert.Equal("Error: bad input", error.ProgressionMessage);
            // 3 of 8 steps is 37.5 percent; the expected 37 shows that the fraction is cut off,
            // not rounded to 38.
            Assert.Equal(37, started.ProgressionInPercent);
            Assert.Equal("Translating: 37%", started.ProgressionMessage);
            // With no total there is nothing to divide by: the percentage is null and the message
            // drops the figure.
            Assert.Null(startedWithoutTotal.ProgressionInPercent);
            Assert.Equal("Translating", startedWithoutTotal.ProgressionMessage);
            Assert.Equal("Writing the translated document", export.ProgressionMessage);
        }

        [Fact]
        public void RetrieveMissingKeepsSetValuesAndFillsUnsetOnes()
        {
            var progression = new AsyncFileTranslationProgression { BatchId = "kept", Status = AsyncFileTranslationStatus.Started, FinishedSteps = 2 };
            var previous = new AsyncFileTranslationProgression { RequestId = "request", BatchId = "old", Status = AsyncFileTranslationStatus.Import, FinishedSteps = 1, TotalSteps = 4 };

            // Only fields left unset on the newer progression come from the older one. RequestId
            // and TotalSteps are taken, while BatchId, Status and FinishedSteps keep their own
            // values.
            progression.RetrieveMissing(previous);

            Assert.Equal("request", progression.RequestId);
            Assert.Equal("kept", progression.BatchId);
            Assert.Equal(AsyncFileTranslationStatus.Started, progression.Status);
            Assert.Equal(2, progression.FinishedSteps);
            Assert.Equal(4, progression.TotalSteps);
        }

        [Fact]
        public void UnixMillisecondDatesRoundTripOutsideUtc()
        {
            // TZ is switched and the cache cleared so that TimeZoneInfo.Local reads the zone
            // again; the finally block restores both for other tests.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Paris");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.NotEqual(TimeSpan.Zero, TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));
                var json = "{\"status\":\"started\",\"createdAt\":1719835200123,\"expireAt\":1735689600000}";

                var progression = JsonConvert.DeserializeObject<AsyncFileTranslationProgression>(json);
                var written = JObject.Parse(JsonConvert.SerializeObject(progression));

                // 1719835200123 ms after the epoch is 2024-07-01 12:00:00.123 UTC; converting to
                // universal time compares the instant whatever kind the read value has.
                Assert.Equal(new DateTime(2024, 7, 1, 12, 0, 0, 123, DateTimeKind.Utc), progression.CreatedAt.Value.ToUniversalTime());
                // Writing back gives the same millisecond counts, so no local offset is added in
                // either direction.
                Assert.Equal(1719835200123, (long)written["createdAt"]);
                Assert.Equal(1735689600000, (long)written["expireAt"]);
                Assert.Equal("started", (string)written["status"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public async Task ErrorResponsesTellWhetherAndWhenToRetry()
        {
            var unavailable = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{\"error\":{\"message\":\"busy\"}}") };
            unavailable.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(3));
            var notFound = new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("not json") };

            // The 503 gives the body's message, is retryable as a 5xx, and turns the 3-second
            // Retry-After into 3000 ms. The 404 body is not JSON, so the JsonException is
            // swallowed and the message falls back to the status code and reason phrase.
            var retryable = await APIServiceBase.TryToExtractInfoFromErrorResponse(unavailable);
            var final = await APIServiceBase.TryToExtractInfoFromErrorResponse(notFound);

            Assert.Equal("busy", retryable.Message);
            Assert.True(retryable.IsRetryable);
            Assert.Equal(3000, retryable.MinimalRetryDelay);
            Assert.Equal("404 Not Found", final.Message);
            Assert.False(final.IsRetryable);
        }
    }
}
