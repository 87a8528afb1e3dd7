/*
 * Drives DownloadRequest and LoginServerRequest on their own, calling Update until their callback
 * fires.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The requests' own rules, with no server.
public class RequestTests
{
    /// <summary>
    /// Fails after 2000 rounds, each sleeping 5 ms.
    /// </summary>
    private static void Wait(System.Func<bool> done, System.Action update)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 2000, "timed out");
            update();
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void DownloadRequestDecryptsAndHashesAPreloadedStream()
    {
        byte[] file = Encoding.UTF8.GetBytes("A preloaded file.");
        byte[] key;
        // Encrypt derives the key and IV from the data, so this blob is the one the server would
        // send.
        byte[] blob = LoginServer.Encrypt(file, out key);
        bool? ok = null;
        byte[] data = null;
        byte[] hash = null;
        DownloadRequest request = new DownloadRequest(new MemoryStream(blob), key, (o, d, h) => { ok = o; data = d; hash = h; });
        Wait(() => ok != null, request.Update);
        Assert.True(ok);
        Assert.Equal(file, data);
        Assert.Equal(SHA256.HashData(file), hash);

        ok = null;
        // Ten bytes are fewer than the 16-byte IV that leads the blob, so the request is expected
        // to report failure.
        request = new DownloadRequest(new MemoryStream(blob, 0, 10), key, (o, d, h) => ok = o);
        Wait(() => ok != null, request.Update);
        Assert.False(ok);
    }

    [Fact]
    public void LoginServerRequestHandsResultFalseWhenNothingListens()
    {
        // The port is freed before the request, so nothing answers there.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        LoginServerRequest.url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        SimpleJSON.JSONNode response = null;
        LoginServerRequest request = new LoginServerRequest("version", null, null, r => response = r);
        Wait(() => response != null, request.Update);
        Assert.False(response["result"].AsBool);
        Assert.NotEqual("", response["message"].Value);
    }
}
