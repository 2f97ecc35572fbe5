/*
 * Wraps PNG screenshot bytes as an input-image content part for the OpenAI Responses API.
 */
using OpenAI.Responses;

namespace Syravel.Modern.Application.Ai;

public static class OpenAiPngContentPartFactory
{
    public static ResponseContentPart Create(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        return ResponseContentPart.CreateInputImagePart(BinaryData.FromBytes(png, "image/png"));
    }
}
