/*
 * Carries one screenshot-based action request. Output is capped at 1024 tokens unless the caller
 * sets another limit.
 */
namespace Syravel.Modern.Application.Ai;

public sealed record OpenAiVisualActionRequest(
    string Model,
    string Instructions,
    string Input,
    byte[] ScreenshotPng,
    string SchemaName,
    string JsonSchema,
    int MaxOutputTokens = 1024
);
