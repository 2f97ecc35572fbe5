/*
 * Carries one structured text request. Output defaults to 4096 tokens, and the screenshot is
 * optional.
 */
namespace Syravel.Modern.Application.Ai;

public sealed record OpenAiResponseTextRequest(
    string Model,
    string Instructions,
    string Input,
    string SchemaName,
    string JsonSchema,
    int MaxOutputTokens = 4096,
    byte[]? ScreenshotPng = null
);
