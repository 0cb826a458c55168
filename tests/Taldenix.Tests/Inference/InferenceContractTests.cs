/*
 * Contract tests for shared inference pieces. Continuation state replays only for the connection,
 * model and tool calls it was encoded with. Structured output picks the strongest enforcement on
 * offer, attachments become data URLs, and setup choices page with a continuation. Setup
 * identities check their version, account usage keeps the latest quota, and realtime metadata is
 * never null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Xunit;

namespace Taldenix.Tests.Inference;

public sealed class InferenceContractTests
{
    /// <summary>
    /// Only the credential varies, so a test can show that continuation state is bound to the
    /// credential as well as the model.
    /// </summary>
    private static LlmConnection Connection(string credential = "key-a") => new()
    {
        Version = "1",
        Transport = LlmTransport.OpenAiResponses,
        Endpoint = "http://127.0.0.1:9/v1",
        Credential = credential,
    };

    /// <summary>
    /// A fresh codec whose replay rules project the base set of response item fields.
    /// </summary>
    private static ResponsesContinuationCodec Codec() => new(new ResponsesReplayRules(ResponsesReplayRules.ProjectedBase));

    [Fact]
    public void ContinuationStateReplaysOnlyToTheConnectionAndModelItWasWrittenFor()
    {
        // The "planted" field is outside the projected fields, so it must not come back after a
        // round trip.
        var output = new JsonArray(
            new JsonObject { ["type"] = "message", ["id"] = "m1", ["role"] = "assistant", ["status"] = "completed", ["content"] = new JsonArray(), ["planted"] = "dropped" },
            new JsonObject { ["type"] = "function_call", ["id"] = "f1", ["call_id"] = "call-1", ["name"] = "read", ["arguments"] = "{}" });
        var codec = Codec();
        // The encoded state records which connection and model produced it.
        var state = ProviderContinuationStateCodec.Encode(Connection(), "model-a", output, codec);
        var message = new LlmChatMessage("assistant", "") { ContinuationState = state, ToolCalls = [new LlmToolCall("call-1", "read", "{}")] };

        var decoded = ProviderContinuationStateCodec.DecodeMessage(message, Connection(), "model-a", codec);
        // Decoding keeps only projected fields, so the planted one reads back as null while
        // call_id survives.
        Assert.Null(decoded[0]!["planted"]);
        Assert.Equal("call-1", (string?)decoded[1]!["call_id"]);

        Assert.True(ProviderContinuationStateCodec.IsReplayable(message, Connection(), "model-a", codec));
        // The same state is not replayable for another model, nor for the same endpoint with
        // another credential.
        Assert.False(ProviderContinuationStateCodec.IsReplayable(message, Connection(), "model-b", codec));
        Assert.False(ProviderContinuationStateCodec.IsReplayable(message, Connection("key-b"), "model-a", codec));
        // Decoding under a mismatch throws instead of quietly returning state meant for someone
        // else.
        Assert.Throws<ArgumentException>(() => ProviderContinuationStateCodec.DecodeMessage(message, Connection(), "model-b", codec));
        // The message's tool calls must match the call ids in the stored output; changing "call-1"
        // to "call-2" makes decoding fail.
        var otherCalls = message with { ToolCalls = [new LlmToolCall("call-2", "read", "{}")] };
        Assert.Throws<ArgumentException>(() => ProviderContinuationStateCodec.DecodeMessage(otherCalls, Connection(), "model-a", codec));
    }

    [Theory]
    [InlineData("""{"type":"object"}""", InferenceSupport.Supported, InferenceSupport.Supported, LlmStructuredOutputEnforcement.ProviderJsonSchema)]
    [InlineData("""{"type":"object"}""", InferenceSupport.Unsupported, InferenceSupport.Supported, LlmStructuredOutputEnforcement.ProviderJsonObject)]
    [InlineData("""{"type":"object"}""", InferenceSupport.Unsupported, InferenceSupport.Unsupported, LlmStructuredOutputEnforcement.LocalValidationOnly)]
    [InlineData("""{"type":"array"}""", InferenceSupport.Supported, InferenceSupport.Supported, LlmStructuredOutputEnforcement.LocalValidationOnly)]
    public void StructuredOutputUsesTheStrongestEnforcementTheProviderOffers(
        string schema, InferenceSupport jsonSchema, InferenceSupport jsonObject, LlmStructuredOutputEnforcement expected)
    {
        var request = new LlmStructuredOutputRequest { Name = "answer", Schema = JsonDocument.Parse(schema).RootElement };
        var capabilities = new LlmProviderCapabilities { SupportsJsonSchema = jsonSchema, SupportsJsonObject = jsonObject };
        Assert.Equal(expected, StructuredOutput.ResolveEnforcement(request, capabilities));
    }

    [Fact]
    public void AttachmentsBecomeDataUrlsOnlyWithAKnownMediaType()
    {
        var png = new LlmAttachment { Kind = LlmBinaryKind.Image, FileName = "shot.PNG", Data = new byte[] { 1, 2, 3 } };
        // The file extension matches case-insensitively: ".PNG" gives image/png. The bytes 1, 2, 3
        // encode to "AQID".
        Assert.Equal("data:image/png;base64,AQID", LlmAttachments.ToDataUrl(png));
        // An explicit media type wins over the one inferred from the file name.
        Assert.Equal("data:text/plain;base64,AQID", LlmAttachments.ToDataUrl(png with { MediaType = "text/plain" }));
        // With no media type and an unknown extension, no data URL is made.
        Assert.Throws<NotSupportedException>(() => LlmAttachments.ToDataUrl(png with { FileName = "blob.bin" }));
        // Validation rejects an image attachment when images are not allowed.
        Assert.Throws<NotSupportedException>(() => LlmAttachments.Validate([png], allowImages: false));
    }

    [Fact]
    public void ChoicePagesFilterByValueOrNameAndContinueWhereTheLastPageEnded()
    {
        SetupChoice[] choices = [new("gpt-a", "Alpha"), new("gpt-b", "Beta"), new("other", "Gamma gpt"), new("x", "Delta")];
        // "GPT" matches case-insensitively against value or name, giving gpt-a, gpt-b and "other"
        // (named "Gamma gpt"). A page size of 2 returns the first two, with continuation "2", the
        // offset of the next match.
        var first = InferenceSettings.Page(new SetupChoiceQuery("GPT", null, 2), choices);
        Assert.Equal(["gpt-a", "gpt-b"], first.Choices.Select(choice => choice.Value));
        Assert.Equal("2", first.Continuation);
        // Resuming at offset 2 yields the last match, and the null continuation marks the end.
        var second = InferenceSettings.Page(new SetupChoiceQuery("GPT", first.Continuation, 2), choices);
        Assert.Equal(["other"], second.Choices.Select(choice => choice.Value));
        Assert.Null(second.Continuation);
        // A negative continuation is reported as a failed page, not thrown.
        Assert.Equal(SetupChoiceState.Failed, InferenceSettings.Page(new SetupChoiceQuery("", "-1"), choices).State);
    }

    [Fact]
    public void SetupIdentityRequiresAVersionToEditAndNoneToCreate()
    {
        // Create needs no version, and Edit needs one.
        new SetupConfigurationIdentity(SetupChangeIntent.Create, "c1", null).Validate();
        new SetupConfigurationIdentity(SetupChangeIntent.Edit, "c1", "v3").Validate();
        // A version on Create, or a blank version on Edit, throws.
        Assert.Throws<ArgumentException>(() => new SetupConfigurationIdentity(SetupChangeIntent.Create, "c1", "v3").Validate());
        Assert.Throws<ArgumentException>(() => new SetupConfigurationIdentity(SetupChangeIntent.Edit, "c1", " ").Validate());
    }

    /// <summary>Account usage observed on a connection reads back with its plan and with the latest reading of a quota.</summary>
    [Fact]
    public void ObservedAccountUsageKeepsItsPlanAndItsLatestQuota()
    {
        using var observations = new LlmAccountUsageObservations();
        // The reservation is bound to a connection, and reading through the same connection
        // returns the recorded snapshots.
        var reservation = observations.Reserve("c1");
        var binding = reservation.Bind(Connection());
        binding.Record(new LlmAccountUsageSnapshot { RetrievedAt = DateTimeOffset.UnixEpoch, Plan = "pro", Quotas = [new LlmQuotaWindow { Id = "day", RemainingFraction = 0.9 }] });
        binding.Record(new LlmAccountUsageSnapshot { RetrievedAt = DateTimeOffset.UnixEpoch.AddMinutes(1), Plan = "pro", Quotas = [new LlmQuotaWindow { Id = "day", RemainingFraction = 0.5 }] });

        var read = reservation.Get(Connection())!;
        Assert.Equal("pro", read.Plan);
        // The later reading replaces the earlier one for quota "day", leaving a single window at
        // 0.5.
        Assert.Equal(0.5, Assert.Single(read.Quotas).RemainingFraction);
    }

    /// <summary>Realtime metadata left out reads back as an empty map, never null, however it is set.</summary>
    [Fact]
    public void RealtimeMetadataLeftOutIsEmpty()
    {
        var response = new Taldenix.Inference.Common.Realtime.RealtimeResponseEvent(new(), "done", null, null, null);
        Assert.Empty(response.Metadata);
        // Setting Metadata to null through a with-expression still reads back as an empty map.
        Assert.Empty((response with { Metadata = null! }).Metadata);
        Assert.Empty(new Taldenix.Inference.Common.Realtime.RealtimeResponseOptions().Metadata);
    }
}
