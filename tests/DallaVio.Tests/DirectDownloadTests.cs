/*
 * Tests DownloadWithMirror with a fake HTTP handler that records each requested URI and answers
 * through a supplied function, covering mirror fallback and hash checking.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace DallaVio.Launcher;

public sealed class DirectDownloadTests
{
    private static readonly byte[] Package = "архив компонентов"u8.ToArray();

    /// <summary>
    /// Answers every request from the callback without using the network, recording request URIs in
    /// order.
    /// </summary>
    private sealed class Hosts(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request.RequestUri!));
        }
    }

    private static Task Download(Hosts hosts, Stream archive, string hash)
        => DirectDownload.DownloadWithMirror(new HttpClient(hosts), archive, hash, "files/DallaVio-1.0.0.zip", _ => { }, CancellationToken.None);

    [Fact]
    public async Task MirrorServesWhenTheFirstHostFails()
    {
        // Hosts whose name starts with "mirror" serve the package and the rest return 502. The
        // test expects two requests, the package bytes in the stream, and the stream rewound to
        // position 0.
        var hosts = new Hosts(uri => uri.Host.StartsWith("mirror")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) }
            : new HttpResponseMessage(HttpStatusCode.BadGateway));
        using var archive = new MemoryStream();

        await Download(hosts, archive, Convert.ToHexString(SHA256.HashData(Package)));

        Assert.Equal(2, hosts.Asked.Count);
        Assert.Equal(Package, archive.ToArray());
        Assert.Equal(0, archive.Position);
    }

    [Fact]
    public async Task WrongHashOnBothHostsFails()
    {
        var hosts = new Hosts(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) });
        using var archive = new MemoryStream();

        // Both hosts serve the package, yet with this expected hash the test requires both to be
        // asked before HttpRequestException surfaces.
        await Assert.ThrowsAsync<HttpRequestException>(() => Download(hosts, archive, new string('0', 64)));
        Assert.Equal(2, hosts.Asked.Count);
    }
}
