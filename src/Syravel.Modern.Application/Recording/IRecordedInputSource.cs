/*
 * Passes recorded input events to an async callback once started, and is disposed asynchronously.
 */
using System;

namespace Syravel.Modern.Application.Recording;

public interface IRecordedInputSource : IAsyncDisposable
{
    Task StartAsync(
        Func<RecordedInputEvent, CancellationToken, Task> onInput,
        CancellationToken cancellationToken
    );
}
