/*
 * Asks the OpenAI Responses API to decide one action from a screenshot and returns the reply text,
 * which a strict JSON schema constrains. Unlike the general text client, this one requires the
 * screenshot and always sends it together with the text input in a single user message.
 */
using System;
using System.ClientModel;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Responses;

namespace Syravel.Modern.Application.Ai;

public sealed class OpenAiSdkVisualActionClient : IOpenAiVisualActionClient
{
    private readonly Uri? _endpoint;

    /// <summary>
    /// A null endpoint uses the SDK's default service; any other points the client at that
    /// service, such as a stand-in on this machine.
    /// </summary>
    public OpenAiSdkVisualActionClient(Uri? endpoint = null)
    {
        _endpoint = endpoint;
    }

    public async Task<string> CreateAsync(
        OpenAiVisualActionRequest request,
        string apiKey,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null or zero-length PNG matches this pattern and is rejected before any network call.
        if (request.ScreenshotPng is not { Length: > 0 })
        {
            throw new ArgumentException(
                "A PNG screenshot is required.",
                nameof(request)
            );
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException(
                "OpenAI API key is required.",
                nameof(apiKey)
            );
        }

        try
        {
            // The client is built on every call from the key that was passed in, so no client is
            // shared between calls.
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
            // The text part comes first and the image second, both inside one user message.
            options.InputItems.Add(
                ResponseItem.CreateUserMessageItem(
                    [
                        ResponseContentPart.CreateInputTextPart(request.Input),
                        OpenAiPngContentPartFactory.Create(request.ScreenshotPng),
                    ]
                )
            );

            var response = await client.CreateResponseAsync(options, cancellationToken);
            var outputText = response.Value.GetOutputText();
            // Output that is empty or only whitespace counts as no action and becomes an
            // InvalidOperationException.
            if (!string.IsNullOrWhiteSpace(outputText))
            {
                return outputText;
            }

            throw new InvalidOperationException(
                "OpenAI Responses API response did not include an action."
            );
        }
        catch (ClientResultException ex)
        {
            // Service errors are rethrown as InvalidOperationException, with the HTTP status in
            // the message and the original exception kept as the inner exception.
            throw new InvalidOperationException(
                $"OpenAI Responses API failed ({ex.Status}): {ex.Message}",
                ex
            );
        }
    }
}
