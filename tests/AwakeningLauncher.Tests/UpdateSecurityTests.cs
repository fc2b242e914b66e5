/*
 * Tests the update-signature helpers. Verify must reject every malformed or unmatched signature
 * string. FetchSig is driven through a stub message handler that records the requested address and
 * returns a scripted response, so no network is touched.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AwakeningLauncher.Tests;

public class UpdateSecurityTests
{
    private static readonly byte[] Data = { 1, 2, 3 };

    [Fact]
    public void Verify_RefusesEmptyNonBase64WrongLengthAndWrongSignatures()
    {
        Assert.False(UpdateSecurity.Verify(Data, ""));
        Assert.False(UpdateSecurity.Verify(Data, "not base64!"));
        Assert.False(UpdateSecurity.Verify(Data, Convert.ToBase64String(new byte[10])));
        // 64 bytes: the shape of an Ed25519 signature, but not one made by the publisher's key.
        Assert.False(UpdateSecurity.Verify(Data, Convert.ToBase64String(new byte[64])));
    }

    /// <summary>
    /// Stub transport: each send stores the requested URI in Asked, then builds its response by
    /// calling Answer, which may also throw to simulate a failed connection.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        public string? Asked;
        public Func<HttpResponseMessage> Answer = () => new HttpResponseMessage(HttpStatusCode.OK);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked = request.RequestUri!.ToString();
            return Task.FromResult(Answer());
        }
    }

    [Fact]
    public async Task FetchSig_AsksSigUrlAndTrimsAnswer()
    {
        // The body has leading spaces and a trailing CRLF, so the expected "c2ln" proves FetchSig
        // trims both ends.
        var h = new Handler { Answer = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("  c2ln\r\n") } };
        var sig = await UpdateSecurity.FetchSig(new HttpClient(h), "http://localhost/Build.zip");
        Assert.Equal("http://localhost/Build.zip.sig", h.Asked);
        Assert.Equal("c2ln", sig);
    }

    [Fact]
    public async Task FetchSig_GivesNullOnErrorStatusAndOnThrow()
    {
        // A 404 with a readable body must still yield null, so the status is checked and not just
        // the content.
        var missing = new Handler { Answer = () => new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("c2ln") } };
        Assert.Null(await UpdateSecurity.FetchSig(new HttpClient(missing), "http://localhost/f"));
        var broken = new Handler { Answer = () => throw new HttpRequestException("down") };
        Assert.Null(await UpdateSecurity.FetchSig(new HttpClient(broken), "http://localhost/f"));
    }
}
