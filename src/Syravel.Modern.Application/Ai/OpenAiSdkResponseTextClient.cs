/*
 * Sends one structured-output request to the OpenAI Responses API and returns the reply text,
 * which a strict JSON schema constrains. The request record supplies the model, instructions,
 * input, schema, output token cap and an optional PNG screenshot. The API key is passed in on each
 * call, and the class holds no state between calls.
 */
using System;
using System.ClientModel;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Responses;

namespace Syravel.Modern.Application.Ai;

public sealed class OpenAiSdkResponseTextClient : IOpenAiResponseTextClient
{
    private readonly Uri? _endpoint;

    /// <summary>
    /// A null endpoint uses the SDK's default service; any other points the client at that
    /// service, such as a stand-in on this machine.
    /// </summary>
    public OpenAiSdkResponseTextClient(Uri? endpoint = null)
    {
        _endpoint = endpoint;
    }

    public async Task<string> CreateAsync(
        OpenAiResponseTextRequest request,
        string apiKey,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException(
                "OpenAI API key is required.",
                nameof(apiKey)
            );
        }

        try
        {
            // The client is built on every call from the key that was passed in, so calls made
            // with different keys never share a client.
            var client = _endpoint is null
                ? new ResponsesClient(apiKey)
                : new ResponsesClient(new ApiKeyCredential(apiKey), new ResponsesClientOptions { Endpoint = _endpoint });
            var options = new CreateResponseOptions
            {
                Model = request.Model,
                Instructions = request.Instructions,
                StoredOutputEnabled = false,
                MaxOutputTokenCount = request.MaxOutputTokens,
                TextOptions = new ResponseTextOptions
                {
                    TextFormat =
                        ResponseTextFormat.CreateJsonSchemaFormat(
                            request.SchemaName,
                            BinaryData.FromString(request.JsonSchema),
                            jsonSchemaIsStrict: true
                        ),
                },
            };

            // A null or zero-length screenshot falls back to a text-only message, so callers can
            // leave it out. A non-empty screenshot is sent as a second content part after the
            // text.
            if (request.ScreenshotPng is { Length: > 0 })
            {
                options.InputItems.Add(
                    ResponseItem.CreateUserMessageItem(
                        [
                            ResponseContentPart.CreateInputTextPart(request.Input),
                            OpenAiPngContentPartFactory.Create(request.ScreenshotPng),
                        ]
                    )
                );
            }
            else
            {
                options.InputItems.Add(
                    ResponseItem.CreateUserMessageItem(request.Input)
                );
            }

            var response = await client.CreateResponseAsync(options, cancellationToken);
            var outputText = response.Value.GetOutputText();
            // Output that is empty or only whitespace counts as missing and becomes an
            // InvalidOperationException, the same as a service error.
            if (!string.IsNullOrWhiteSpace(outputText))
            {
                return outputText;
            }

            throw new InvalidOperationException(
                "OpenAI Responses API response did not include output text."
            );
        }
        catch (ClientResultException ex)
        {
            // Service errors are rethrown as InvalidOperationException, with the HTTP status in
            // the message and the original exception kept as the inner exception. Callers
            // therefore see one exception type for service failures and for missing output.
            throw new InvalidOperationException(
                $"OpenAI Responses API failed ({ex.Status}): {ex.Message}",
                ex
            );
        }
    }
}
