/*
 * Sends all response output straight into the given stream. Writer is a PipeWriter created once
 * over that stream, start and complete do nothing, and SendFileAsync copies the file into the
 * stream.
 */
using System.IO.Pipelines;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace CalneVia.Infrastructure.YarpIntegration;

public class StepResponseFeature(Stream responseStream) : IHttpResponseBodyFeature
{
    private PipeWriter? _writer;
    public Stream Stream => responseStream;
    public PipeWriter Writer => _writer ??= PipeWriter.Create(responseStream);
    public Task CompleteAsync() => Task.CompletedTask;
    public void DisableBuffering()
    {
    }
    public Task SendFileAsync(string path, long offset, long? count, CancellationToken cancellationToken = new CancellationToken()) => SendFileFallback.SendFileAsync(responseStream, path, offset, count, cancellationToken);
    public Task StartAsync(CancellationToken cancellationToken = new CancellationToken()) => Task.CompletedTask;
}
